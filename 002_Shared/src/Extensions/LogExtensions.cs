namespace Shared.Extensions
{
    /// <summary>
    /// Prefixes log lines with the name of the component that writes them.
    /// </summary>
    public static class LogExtensions
    {
        public static string CreateCallerLog(this string debugName, string message)
        {
            return $"[{debugName}] {message}";
        }

        public static string CreateCallerLog(this object caller, string debugName, string message)
        {
            return $"[{caller.PrintClassName()} {debugName}] {message}";
        }

        public static string PrintClassName(this object value)
        {
            return value?.GetType().Name ?? "null";
        }
    }
}
