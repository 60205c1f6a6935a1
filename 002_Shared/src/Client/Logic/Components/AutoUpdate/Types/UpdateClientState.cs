using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate.Types
{
    // ReSharper disable once InconsistentNaming
    public enum UpdateClientState
    {
        /// <summary>
        /// Update progress states.
        /// </summary>
        Error,
        Downloading,
        Complete
    }

    // ReSharper disable once InconsistentNaming
    public delegate bool StartUpdatingDelegate(out ErrorMessage errorMessage);
}
