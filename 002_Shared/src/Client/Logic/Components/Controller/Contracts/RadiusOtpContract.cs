using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    [DataContract]
    public class RadiusOtpContract : OtpContract
    {
        public RadiusOtpContract()
        {
            // Overrides the base default set in OtpContract's constructor, which runs first.
            Type = "Radius";
        }

        [DataMember(Name = "state")]
        public string State;

        public override string ToString()
        {
            // Shows only State, hiding the base fields and the OTP value.
            return "State: " + State;
        }
    }
}
