namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Reserved to be used by the compiler for tracking metadata.
    /// This class should not be used by developers in source code.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Struct, Inherited = false)]
    internal sealed class IsReadOnlyAttribute : System.Attribute
    {
        /// <summary>
        /// Local copy for .NET Standard 2.0, which does not ship this attribute; readonly struct
        /// members need it to be present.
        /// </summary>
        public IsReadOnlyAttribute()
        {
        }
    }
}
