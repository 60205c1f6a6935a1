namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Fixed id, so at most one update notice; every text field starts null.
    /// </summary>
    public class NewClientUpdateAction : UserAction
    {
        public string UpdateLink { get; set; }

        public bool IsDownloading { get; set; }

        public bool IsInformed { get; set; }

        private const string FixedId = "new-client-update";

        public override string Type => "clientNewUpdate";

        public NewClientUpdateAction() : base(FixedId, null, null, null, false)
        {

        }
    }
}
