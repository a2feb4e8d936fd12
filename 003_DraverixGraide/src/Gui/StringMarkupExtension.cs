/*
 * Two markup extensions that look up localised text by key through Strings.GetObject. For a
 * dependency property on a dependency object, StringExtension returns a one-way StringBinding so
 * the text follows Strings.BindingSource. For a CLR property it returns the current text and
 * records the target weakly, so that UpdateClrBindings can later write the new text into each
 * target still alive and drop those that were collected. A missing key falls back to the key
 * itself. StaticStringExtension does one lookup with no fallback.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Markup;
using System.Reflection;

namespace Draverix.Graide.Gui
{
	public class StringExtension : MarkupExtension
	{
		/// <summary>
		/// Shared by all instances, with one entry per target object and property.
		/// </summary>
		private static HashSet<ClrStringBinding> clrBindings = new HashSet<ClrStringBinding>();

		public StringExtension() { }

		public StringExtension(string key)
		{
			Key = key;
		}

		[ConstructorArgument("key")]
		public string Key { get; set; }

		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			var targetString = Strings.GetObject(Key);
			if (targetString == null)
				targetString = Key;

			if (serviceProvider == null)
				return targetString;

			var provider = (IProvideValueTarget)serviceProvider.GetService(typeof(IProvideValueTarget));
			if (provider == null)
				return targetString;

			if (provider.TargetProperty is DependencyProperty)
			{
				// Returning the extension itself leaves it in place to be provided again for the
				// real target.
				if (provider.TargetObject is DependencyObject)
					return new StringBinding(Key).ProvideValue(serviceProvider);

				// Not a dependency object; assume we're trying to set a WPF
				// control property in a data template.
				return this;
			}

			// Not a dependency property; assume we're trying for a straight CLR binding.
			var targetProperty = (PropertyInfo)provider.TargetProperty;
			var newBinding = new ClrStringBinding(provider.TargetObject, targetProperty, Key);
			// Remove then Add replaces an equal entry, so the newest key wins; Add alone would
			// keep the old entry.
			clrBindings.Remove(newBinding);
			clrBindings.Add(newBinding);
			return targetString;
		}

		public static void UpdateClrBindings()
		{
			// Collected first and removed after the loop, because the set cannot change while it
			// is being enumerated.
			var deadBindings = new List<ClrStringBinding>();
			foreach (var binding in clrBindings)
			{
				var target = binding.targetObject.Target;
				if (target != null)
				{
					var res = Strings.GetObject(binding.key);
					if (res == null)
						res = binding.key;
					// A null index means a plain property, not an indexer.
					binding.targetProperty.SetValue(target, res, null);
				}
				else
					deadBindings.Add(binding);
			}
			// Removal uses Equals, which compares targets that are now null; the set finds the
			// entry because the hash depends only on the property.
			foreach (var binding in deadBindings)
				clrBindings.Remove(binding);
		}

		private struct ClrStringBinding
		{
			public WeakReference targetObject;
			public PropertyInfo targetProperty;
			public string key;

			public ClrStringBinding(object targetObject, PropertyInfo targetProperty, string key)
			{
				this.targetObject = new WeakReference(targetObject);
				this.targetProperty = targetProperty;
				this.key = key;
			}

			public override int GetHashCode()
			{
				// Hashes on the property only, so all targets of one property share a bucket and
				// Equals tells them apart.
				return targetProperty.GetHashCode();
			}

			public override bool Equals(object other)
			{
				if (!(other is ClrStringBinding))
					return false;
				var o = (ClrStringBinding)other;
				// The same target and property are one binding, whichever weak reference holds them.
				return targetObject.Target == o.targetObject.Target && targetProperty.Equals(o.targetProperty);
			}
		}
	}

	public class StaticStringExtension : MarkupExtension
	{
		public StaticStringExtension(string key)
		{
			Key = key;
		}

		[ConstructorArgument("key")]
		public string Key { get; set; }

		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			// Returns whatever the lookup gives, without falling back to the key.
			return Strings.GetObject(Key);
		}
	}
}
