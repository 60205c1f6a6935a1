using System;
using Shared.Http.Header;

namespace Shared.Communication.Rest.Server.Factory.Interfaces
{
    /// <summary>
    /// Maps REST paths to contract types and runs the matching handler.
    /// </summary>
    public interface IRestServerService
    {
        // Get the type 
        Type PathToType(HttpUri path);
        // Execute the function
        object Execute(string methodName, object contract, HttpHeaderDictionary headers);
    }
}
