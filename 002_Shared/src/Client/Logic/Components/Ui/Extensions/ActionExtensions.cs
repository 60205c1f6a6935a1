using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Logic.Components.Ui.Extensions
{
    public static class ActionExtensions
    {
        /// <summary>
        /// Returns the first login action in enumeration order, or null if there is none.
        /// </summary>
        public static ProviderActions.ILoginAction FindFirstLoginAction(this IEnumerable<IAction> actions)
        {
            foreach (var action in actions)
            {
                if (action is ProviderActions.ILoginAction loginAction)
                    return loginAction;
            }

            return null;
        }

        public static ProviderActions.Types.IViewAction FindFirstViewAction(this IEnumerable<IAction> actions)
        {
            return actions.OfType<ProviderActions.Types.IViewAction>().FirstOrDefault();
        }

        /// <summary>
        /// Keeps the input order and returns an empty list, never null, when nothing matches.
        /// </summary>
        public static List<ProviderActions.IUserAction> GetUserActions(this IEnumerable<IAction> actions)
        {
            var result = new List<ProviderActions.IUserAction>();
            foreach (var action in actions)
            {
                if (action is ProviderActions.IUserAction userAction)
                    result.Add(userAction);
            }

            return result;
        }
    }
}
