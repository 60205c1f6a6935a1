using System.Runtime.InteropServices;
namespace Shared.Openssl
{
	/// <summary>
	/// Pack 1 and a fixed 256-char ANSI buffer make the layout match the native struct byte for
	/// byte.
	/// </summary>
	[StructLayout(LayoutKind.Sequential,CharSet=CharSet.Ansi, Pack=1)]
	public struct OpenSslError
	{
		public SslErrorCode error_code;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=256)]
		public string error_text;
	}
}
