using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Base for actions shown to the user. Type names the concrete kind.
    /// </summary>
    public abstract class UserAction : ProcessingAction,
                                       IUserAction
    {
        #region Implement IUserAction

        public abstract string Type
        {
            get;
        }

        public string Id
        {
            get;
            set;
        }

        public string Message
        {
            get;
            set;
        }

        public string Source
        {
            get;
            set;
        }

        public bool Initializing
        {
            get;
            set;
        }

        public bool ShowSuccessfulCheck
        {
            get;
            set;
        }

        public bool ShowFullscreen
        {
            get;
            set;
        }

        public bool Dismissable
        {
            get;
            set;
        }

        public bool Prioritized
        {
            get;
            set;
        }

        public bool NotSupported
        {
            get;
            set;
        }
        #endregion

        protected UserAction(string id, string message, string source, string groupId = null, bool prioritized = false)
        {
            Id = id;
            Message = message;
            Source = source;
            // Actions are not prioritized unless the caller asks.
            Prioritized = prioritized;
            // GroupIds is never null after construction. It is empty without a group, otherwise it
            // holds exactly the one given.
            GroupIds = groupId == null ? new List<string>() : new List<string> {groupId};
        }
    }
}
