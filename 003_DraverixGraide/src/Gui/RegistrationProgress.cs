namespace Draverix.Graide.Gui
{
    /// <summary>
    /// Values of IRegistration.GetRegistrationProgress that end the polling; any other value means
    /// the registration is still running.
    /// </summary>
    internal static class RegistrationProgress
    {
        public const int Success = 1;
        public const int Failure = 2;
    }
}
