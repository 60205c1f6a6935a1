using System;
using Shared.Client.Logic.Components.UserAction.Types;
using Controller = Shared.Client.Logic.Components.Controller;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Asks for a certificate PIN; the function turns the entered PIN into signed data.
    /// </summary>
    public class EnterPasswordCertificateAction : UserAction
    {
        public RemedyProperties RemedyProperties { get; }
        
        public Func<string, Controller.Contracts.SignedData> CreateSignedDataFunction { get; }

        public string Pin { get; set; }

        /// <summary>
        /// Throws if remedyProperties is null, since its display name is read while calling the
        /// base constructor.
        /// </summary>
        public EnterPasswordCertificateAction(string id, string message, RemedyProperties remedyProperties, string storedPin,
            Func<string, Controller.Contracts.SignedData> createSignedDataFunction, string groupId) : base(id, message, remedyProperties.DisplayName, groupId)
        {
            RemedyProperties = remedyProperties;
            CreateSignedDataFunction = createSignedDataFunction;
            Pin = storedPin;
        }

        public override string Type => "enterPasswordCertificate";
    }
}
