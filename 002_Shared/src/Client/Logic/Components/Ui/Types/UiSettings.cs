using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Ui.Types
{
    [DataContract]
    public class UiSettingsChanged
    {
        [DataMember(Name = "type", EmitDefaultValue = true)]
        public int Type;

        [DataMember(Name = "value", EmitDefaultValue = true)]
        public bool Value;
    }

    public class UiSettings
    {
    }
}
