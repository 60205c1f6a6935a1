using System;
using System.Collections.Generic;
using Shared.Utility;

namespace Stratus.WindowsClient.Utility
{
    /// <summary>
    /// Convert RDP URI into MSTSC arguments[https://msdn.microsoft.com/en-us/library/windows/desktop/expand/remote-desktop-connection-client-command-line-syntax#examples]
    /// </summary>
    public static class RdpUriParser
    {
        /// <summary>
        /// List of known RDP URI paramters 
        /// http://msdn.microsoft.com/en-us/library/windows/desktop/aa382911.aspx
        /// </summary>
        private static readonly IDictionary<string, MstscParameter> Parameters = new Dictionary<string, MstscParameter>
        {
            {"full%20address", new MstscParameter { Value = "/v:", Type = TypeCode.String }},
            {"use%20multimon", new MstscParameter { Value = "/multimon", MinValue = 0, MaxValue = 1, Always = false }},            
            {"gatewayhostname", new MstscParameter { Value = "/g:", Type = TypeCode.String }},

            {"screen%20mode%20id", new MstscParameter { Value = "/f", MinValue = 1, MaxValue = 2, Always = false }},
            {"desktopheight", new MstscParameter { Value = "/h:", MinValue = 200, MaxValue = 2048, Always = true }},
            {"desktopwidth", new MstscParameter { Value = "/w:", MinValue = 200, MaxValue = 2048, Always = true }},
            {"prompt%20for%20credentials%20on%20client", new MstscParameter { Value = "/prompt", MinValue = 0, MaxValue = 1, Always = false }}
        };

        private const string StringParameter = "=s:";

        private const string IntegerParameter = "=i:";
        
        /// <summary>
        /// Converts the RDP-URI to MSTSC-parameters
        /// </summary>
        /// <param name="uri">rdp://[parameters]</param>
        /// <returns>MSTSC-parameters</returns>
        public static string Parser(string uri)
        {
            // This is the length of the scheme prefix, which is skipped without checking it.
            const int length = 6; //"rdp://"
            
            if (uri.Length < length)
            {
                Console.WriteLine(@"URI is too short.");
                return string.Empty;
            }

            // Split all uri parameters by &
            var arguments = uri.Substring(length).TrimEnd('/').Split('&');
            var list = new List<string>();
            foreach (var argument in arguments)
            {
                var ok = false;
                var value = string.Empty;
                // An argument holding more than one '=' gives more than two parts and is dropped.
                // This includes every argument carrying "=s:" or "=i:".
                var param = argument.Split('=');
                // exactly two argument sections and in parameter list
                if (param.Length == 2 && Parameters.ContainsKey(param[0]))
                {
                    // RDP:""
                    if (argument.Contains(StringParameter))
                    {
                        // The value is whatever follows the first "=s:". It is kept only for
                        // entries whose Always is true.
                        value = argument.Substring(argument.IndexOf(StringParameter) + StringParameter.Length, argument.Length - (argument.IndexOf(StringParameter) + StringParameter.Length));
                        ok = Parameters[param[0]].Always;
                    }
                    // RDP:?
                    else if (argument.Contains(IntegerParameter))
                    {
                        value = argument.Substring(argument.IndexOf(IntegerParameter) + IntegerParameter.Length, argument.Length - (argument.IndexOf(IntegerParameter) + IntegerParameter.Length));
                        // A non-numeric value throws FormatException and aborts the whole parse.
                        var v = int.Parse(value);
                        // The switch is emitted when the value differs from MinValue or when Always
                        // is set. For example, "screen mode id=i:1" is dropped and 2 gives "/f".
                        // MaxValue is not checked.
                        ok = Parameters[param[0]].MinValue != v || Parameters[param[0]].Always;
                    }
                    // append mstsc argument; a switch without ':' takes no value
                    if (ok)
                    {
                        list.Add(Parameters[param[0]].Value + (Parameters[param[0]].Value.EndsWith(":") ? value : ""));
                    }
                }
            }
            return string.Join(" ", list);
        }

        /// <summary>
        /// Value is the mstsc switch. The parsed value is appended directly after a switch that ends
        /// with ':', such as "/w:"; a plain switch such as "/f" stands alone.
        /// </summary>
        private class MstscParameter
        {
            public string Value { get; set; }
            public TypeCode Type { get; set; } = TypeCode.Int32;
            public int MinValue { get; set; } = -1;
            public int MaxValue { get; set; } = -1;
            public bool Always { get; set; } = true;
        }
    }
}
