// Stand-in for the registration part of the native Graide effects (IRegistration on the effect's
// own object): a licence check that always refuses. There is no registered name or key, a
// registration never begins and always fails, and the trial counts as expired; no key, setting or
// date makes it pass.
using System;
using System.Text;
using Draverix.Graide.Gui;

namespace Draverix.Graide.Effects
{
    abstract class EffectRegistration : IRegistration
    {
        readonly string productName;

        protected EffectRegistration(string productName)
        {
            this.productName = productName;
        }

        public bool BeginRegister(string name, string key) => false;

        public int GetCopyright(StringBuilder buffer, int bufferSize) => Copy("(c) stand-in effect", buffer, bufferSize);

        /// <summary>
        /// No date (a yyyyMMdd number would be one).
        /// </summary>
        public uint GetExpirationDate() => 0;

        public int GetProductName(StringBuilder buffer, int bufferSize) => Copy(productName, buffer, bufferSize);

        public int GetRegisteredKey(StringBuilder buffer, int bufferSize) => Copy("", buffer, bufferSize);

        public int GetRegisteredName(StringBuilder buffer, int bufferSize) => Copy("", buffer, bufferSize);

        public int GetRegistrationProgress() => RegistrationProgress.Failure;

        public int GetVersionString(StringBuilder buffer, int bufferSize) => Copy("1.0", buffer, bufferSize);

        public bool IsExpired() => true;

        /// <summary>
        /// Fills the caller's buffer as the native effect does (at most bufferSize - 1 characters)
        /// and returns the text's length.
        /// </summary>
        static int Copy(string text, StringBuilder buffer, int bufferSize)
        {
            if (buffer != null && bufferSize > 0)
                buffer.Clear().Append(text, 0, Math.Min(text.Length, bufferSize - 1));
            return text.Length;
        }
    }
}
