using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// Top-level model message. ViewData is an object, so its JSON shape depends on which view
    /// contract the parser returned.
    /// </summary>
    [DataContract]
    public class SetModelContract
    {
        [DataMember(Name = "view")]
        public string View;

        [DataMember(Name = "viewData")]
        public object ViewData;

        [DataMember(Name = "appSettings")]
        public AppSettingsDataContract AppSettings;

        [DataMember(Name = "controllerSettings")]
        public UiControllerSettingsContract ControllerSettings;

        [DataMember(Name = "sessionDetails")]
        public SessionDetailsContract SessionDetails;
    }
}
