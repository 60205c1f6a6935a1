using System;
using Shared.Client.Spa;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public class ControllerUrl
    {
        public readonly Uri Url;
        public readonly SpaConfig Spa;

        public ControllerUrl(Uri url, SpaConfig spa = null)
        {
            Url = url;
            Spa = spa;
        }

        public override string ToString()
        {
            return Url.ToString();
        }

        /// <summary>
        /// Uses a stable hash of the URL text, so equal URLs hash alike across runs. Equals is not
        /// overridden, so equality stays by reference.
        /// </summary>
        public override int GetHashCode()
        {
            return Url == null
                ? 0
                : Url.ToString().GetStableHashCode();
        }
    }
}
