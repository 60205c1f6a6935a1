namespace Shared.Client.Logic.Components.UserAction.Types
{
    /// <summary>
    /// Display options applied to an action when it is requested or refreshed.
    /// </summary>
    public class ConsumableProperties
    {
        public bool ShowFullscreen { get; set; }
        public string DisplayName { get; set; }
        
        public bool Dismissible { get; set; }
    }
}
