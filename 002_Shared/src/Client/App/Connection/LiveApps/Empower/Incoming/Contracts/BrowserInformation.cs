using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// The browser a web UI runs in, as the UI sends it; it also goes out again as a device claim.
    /// </summary>
    [DataContract]
    public class BrowserInformation
    {
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "engine")] public string Engine;
        [DataMember(Name = "timeZone")] public string TimeZone;
        [DataMember(Name = "deviceType")] public string DeviceType;
        [DataMember(Name = "cpuArch")] public string CpuArch;
        [DataMember(Name = "isJavaEnabled")] public bool IsJavaEnabled;
        [DataMember(Name = "screenWidth")] public int ScreenWidth;
        [DataMember(Name = "screenHeight")] public int ScreenHeight;
        [DataMember(Name = "plugins")] public string[] Plugins;
    }
}
