using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions.Types
{
    /// <summary>
    /// An action that exposes one error message to its view.
    /// </summary>
    public interface IViewAction
    {
        ErrorMessage GetErrorMessage();
        void RemoveErrorMessage();
    }
}
