namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Declared locally because the target framework lacks it; internal so it stays out of the
    /// public surface.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Struct)]
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
