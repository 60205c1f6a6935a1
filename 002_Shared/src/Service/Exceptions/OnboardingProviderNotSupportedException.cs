namespace Shared.Service.Exceptions
{
    /// <summary>
    /// A subtype of ProviderNotSupportedException, so the handler's catch of the base type catches
    /// it as well.
    /// </summary>
    public class OnboardingProviderNotSupportedException : ProviderNotSupportedException
    {
        public OnboardingProviderNotSupportedException(string message) : base(message) { }
    }
}
