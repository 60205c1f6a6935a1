using System;
using System.Runtime.Serialization;

namespace Shared.Client.App
{
    /// <summary>
    /// Values are serialized by name, so renaming one breaks stored or sent data.
    /// </summary>
    [Serializable]
    [DataContract()]
    public enum Toggle
    {
        [EnumMember()]
        Show,
        [EnumMember()]
        Enabled,
        [EnumMember()]
        Disabled
    }

    public enum ShowOrHide
    {
        Show,
        Hide
    }

}
