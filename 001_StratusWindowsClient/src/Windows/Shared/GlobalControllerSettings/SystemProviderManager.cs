namespace Windows.Shared.GlobalControllerSettings
{
    /// <summary>
    /// The installer hides the controller URL and default profiles with a secret of its own. That
    /// secret is not part of this build, so it is null here and Crypto.DecryptNoSalt refuses to
    /// decrypt: the settings keep their plain values.
    /// </summary>
    public static class SystemProviderManager
    {
        public static readonly string SharedSecret = null;
    }
}
