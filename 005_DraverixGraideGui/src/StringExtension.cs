/*
 * Supplies the localized string for Key, or Key itself when no string exists. For dependency
 * properties it hands off to a StringBinding. For plain CLR properties it returns the value now
 * and records a weak binding in a static set, so that UpdateClrBindings can later push fresh
 * values and drop bindings whose targets have been collected.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

namespace Draverix.Graide.Gui
{
	/// <summary>
	/// This markup extension may be used as an alternative to StringBinding.
	/// </summary>
	public class StringExtension : MarkupExtension
	{
		/// <summary>
		/// Constructs a string extension markup instance.
		/// </summary>
		public StringExtension(string key)
		{
			Key = key;
		}

		/// <inheritdoc/>
		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			var value = Strings.GetObject(Key);
			if (value == null)
				value = Key;

			if (serviceProvider != null)
			{
				if (serviceProvider.GetService(typeof(IProvideValueTarget)) is IProvideValueTarget service)
				{
					if (service.TargetProperty is DependencyProperty)
					{
						var target = service.TargetObject as DependencyObject;
						// Returning the extension itself when there is no DependencyObject target
						// defers evaluation, as WPF does inside templates.
						if (target == null)
							return this;

						var binding = new StringBinding(Key);
						return binding.ProvideValue(serviceProvider);
					}
					else
					{
						// Any target property that is not a dependency property is treated as a
						// CLR PropertyInfo.
						var targetProperty = (PropertyInfo)service.TargetProperty;
						var binding = new ClrStringBinding(service.TargetObject, targetProperty, Key);
						// Equality ignores the key, so removing first replaces an older entry for
						// the same target and property with the new key; a plain Add would keep
						// the old one.
						clrBindings.Remove(binding);
						clrBindings.Add(binding);
					}
				}
			}

			return value;
		}

		/// <summary>
		/// Updates any CLR bindings.
		/// </summary>
		public static void UpdateClrBindings()
		{
			// Dead bindings are removed after the loop, because changing a HashSet while
			// enumerating it throws.
			var deadBindings = new List<ClrStringBinding>();
			foreach (var binding in clrBindings)
			{
				var target = binding.targetObject.Target;
				if (target != null)
				{
					var value = Strings.GetObject(binding.key);
					if (value == null)
						value = binding.key;

					binding.targetProperty.SetValue(target, value, null);
				}
				else
				{
					deadBindings.Add(binding);
				}
			}

			foreach (var binding in deadBindings)
				clrBindings.Remove(binding);
		}

		/// <summary/>
		[ConstructorArgument("key")]
		public string Key { get; set; }

		/// <summary>
		/// Shared by every instance; the weak references do not keep targets alive.
		/// </summary>
		private static readonly HashSet<ClrStringBinding> clrBindings = new HashSet<ClrStringBinding>();

		/// <summary>
		/// The hash uses only the property, while Equals also compares the target object.
		/// </summary>
		struct ClrStringBinding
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

			/// <inheritdoc/>
			public override int GetHashCode() => targetProperty.GetHashCode();
			/// <inheritdoc/>
			public override bool Equals(object other)
			{
				if (!(other is ClrStringBinding))
					return false;

				var b = (ClrStringBinding)other;
				// The same target and property are one binding, whichever weak reference holds them.
				return targetObject.Target == b.targetObject.Target && targetProperty.Equals(b.targetProperty);
			}
		}
	}
}
