using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Marked as a collection contract but not a collection type, so DataContractSerializer may reject
/// it; other serializers go by Data.
/// </summary>
[CollectionDataContract]
public class DeviceScriptFilesContract
{
    [DataMember(Name = "data")]
    public List<DeviceScriptFileContract> Data { get; set; }

    public override string ToString()
    {
        return "Data: " + Data.ToArrayString();
    }
}
