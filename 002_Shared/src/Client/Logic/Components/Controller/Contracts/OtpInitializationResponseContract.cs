using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    [DataContract]
    public class OtpInitializationResponseContract
    {
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "inputType")]
        public string InputType { get; set; }

        [DataMember(Name = "secret")]
        public string Secret { get; set; }

        [DataMember(Name = "barcode")]
        public string Barcode { get; set; }

        /// <summary>
        /// Barcode, Secret and OtpAuthUrl carry enrolment material and are deliberately absent from
        /// ToString.
        /// </summary>
        [DataMember(Name = "otpAuthUrl")]
        public string OtpAuthUrl { get; set; }

        [DataMember(Name = "responseMessage")]
        public string ResponseMessage { get; set; }

        [DataMember(Name = "state")]
        public string State { get; set; }

        /// <summary>
        /// Zero when the server omits the field, since int defaults to 0 on deserialization.
        /// </summary>
        [DataMember(Name = "timeout")]
        public int Timeout { get; set; }

        [DataMember(Name = "sendPassword")]
        public bool SendPassword { get; set; }

        [DataMember(Name = "challenge")]
        public string Challenge { get; set; }

        [DataMember(Name = "registrationFlow")]
        public bool IsRegistrationFlow { get; set; }

        public override string ToString()
        {
            // Logs only non-secret state; secret, barcode and auth URL stay out of the output.
            return $"Type: {Type}, ResponseMessage: {ResponseMessage}, State: {State}, Timeout: {Timeout}, SendPassword: {SendPassword}, Challenge: {Challenge}, IsRegistrationFlow: {IsRegistrationFlow}";
        }
    }
}
