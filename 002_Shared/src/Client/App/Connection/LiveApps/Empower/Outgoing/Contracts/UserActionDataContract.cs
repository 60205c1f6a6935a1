using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// A pending user action (prompt) as the UI shows it. The UI picks the form by type and
    /// answers with the id; the fields after groupIds are sent only by the types that have them.
    /// </summary>
    [DataContract]
    public class UserActionDataContract
    {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "type")] public string Type;
        [DataMember(Name = "message")] public string Message;
        [DataMember(Name = "source")] public string Source;
        [DataMember(Name = "error")] public string Error;
        [DataMember(Name = "processing")] public bool Processing;
        [DataMember(Name = "initializing")] public bool Initializing;
        [DataMember(Name = "showSuccessfulCheck")] public bool ShowSuccessfulCheck;
        [DataMember(Name = "showFullscreen")] public bool ShowFullscreen;
        [DataMember(Name = "notSupported")] public bool NotSupported;
        [DataMember(Name = "dismissable")] public bool Dismissable;
        [DataMember(Name = "prioritized")] public bool Prioritized;
        [DataMember(Name = "groupIds")] public List<string> GroupIds;

        [DataMember(Name = "name", EmitDefaultValue = false)] public string Name;
        [DataMember(Name = "extraError", EmitDefaultValue = false)] public string ExtraError;
        [DataMember(Name = "inputType", EmitDefaultValue = false)] public string InputType;
        [DataMember(Name = "secret", EmitDefaultValue = false)] public string Secret;
        [DataMember(Name = "barcode", EmitDefaultValue = false)] public string Barcode;
        [DataMember(Name = "otpUrl", EmitDefaultValue = false)] public string OtpUrl;
        [DataMember(Name = "timeout", EmitDefaultValue = false)] public int Timeout;
        [DataMember(Name = "updateLink", EmitDefaultValue = false)] public string UpdateLink;
        [DataMember(Name = "isDownloading", EmitDefaultValue = false)] public bool IsDownloading;
        [DataMember(Name = "expirationTimestamp", EmitDefaultValue = false)] public string ExpirationTimestamp;
    }
}
