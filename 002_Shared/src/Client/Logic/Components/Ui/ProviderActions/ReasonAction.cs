namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Asks the user for a reason; ClaimsSuffix identifies the claim it answers.
    /// </summary>
    public class ReasonAction : UserAction
    {
        public string ClaimsSuffix { get; }
        public string Reason { get; set; }

        public ReasonAction(string id, string claimsSuffix, string message, string source, string groupId) : base(id,
            message, source, groupId)
        {
            ClaimsSuffix = claimsSuffix;
        }

        public override string ToString()
        {
            return "ClaimsSuffix: " + ClaimsSuffix + ", Message: " + Message + ", Reason: " + Reason;
        }

        public override string Type => "reason";
    }
}
