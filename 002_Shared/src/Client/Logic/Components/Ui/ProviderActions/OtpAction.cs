using System.Collections.Generic;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// One-time code prompt; Type picks the user interface form from its flags.
    /// </summary>
    public class OtpAction : UserAction
    {
        public RemedyProperties RemedyProperties { get; }

        public string OriginalMessage { get; }

        public string InputType { get; set; }

        public string Secret { get; set; }

        public string Barcode { get; set; }

        public string OtpUrl { get; set; }

        public string RadiusState { get; set; }

        public int Timeout { get; set; }

        public bool Push { get; set; }

        public bool FIDO2 { get; set; }

        public bool FIDO2PinRequired { get; set; }

        public bool SendPassword { get; set; }

        public PushOtpTask PushTask { get; set; }

        public ErrorMessage ExtraErrorMessage { get; set; }

        public FIDO2OtpTask FIDO2Task { get; set; }

        public string Fido2Pin { get; set; }

        public string Otp { get; set; }

        public OtpAction(string id, string message, RemedyProperties remedyProperties, string groupId) : base(id, message, remedyProperties.DisplayName, groupId)
        {
            RemedyProperties = remedyProperties;
            OriginalMessage = message;
            // Starts in the initializing state until the prompt is ready.
            Initializing = true;
        }

        public override string ToString()
        {
            return $"Message: {Message}, RemedyProperties: {RemedyProperties}, RadiusState: {RadiusState}";
        }

        /// <summary>
        /// Reports only the base error; ExtraErrorMessage is not part of this list.
        /// </summary>
        public override List<ErrorMessage> GetErrorMessages()
        {
            return ErrorMessage.CreateErrorMessagesList(ErrorMessage);
        }

        public override void RemoveErrorMessages()
        {
            base.RemoveErrorMessages();
            ExtraErrorMessage = null;
        }

        /// <summary>
        /// Only flags the tasks as canceled; the tasks themselves must check the flag to stop.
        /// </summary>
        public void StopTask()
        {
            if (PushTask != null)
                PushTask.Canceled = true;
            if (FIDO2Task != null)
                FIDO2Task.Canceled = true;
        }

        public override string Type
        {
            get
            {
                // FIDO2 wins over Push; if neither is set the prompt is a plain code.
                if (FIDO2)
                {
                    if (FIDO2PinRequired)
                        return "mfaFido2Pin";
                    return "mfaFido2";
                }
                if (Push)
                    return "mfaPush";
                return "mfaCode";
            }
        }
    }
}
