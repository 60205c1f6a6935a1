using System.Collections.Generic;
using System.Linq;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Provider;
using Xunit;

namespace Security.Tests
{
    public class UserActionTests
    {
        private class SiteSources : IClientAppSourcesProvider
        {
            public readonly ClientAppSource Site = new ClientAppSource("site");
            private bool _reported;

            public bool AppSourceProvidersChanged(out IEnumerable<IClientAppSourceProvider> sources)
            {
                sources = new[] { Site };
                var changed = !_reported;
                _reported = true;
                return changed;
            }
        }

        private readonly ActionCenter _actionCenter = new ActionCenter(new DummyShortcutHandler());
        private readonly TokenProvider _tokenProvider = new TokenProvider();
        private readonly UserActionLifeCycleLogic _logic;
        private readonly SiteSources _sources = new SiteSources();
        private readonly ClientAppLogic _clientAppLogic;
        private readonly List<string> _launched = new List<string>();

        public UserActionTests()
        {
            _logic = new UserActionLifeCycleLogic(null, _actionCenter, new StatusProvider(ClientType.Lite), null, null, null, null, _tokenProvider);
            _clientAppLogic = new ClientAppLogic(_sources, _logic, _actionCenter, _tokenProvider);
            _actionCenter.OnAppShortcutLaunched += (uri, source, succeeded) => _launched.Add($"{source} {uri}");
        }

        private static ClientApp App(string id, ClientAppStatus status, bool remedyActive) => new ClientApp
        {
            Id = id,
            DisplayName = "Wiki",
            Data = { Uri = "https://wiki.example" },
            Status = status,
            Remedies =
            {
                new ClientAppRemedy { Name = "Policy", Type = "display-message", Active = remedyActive, Consumable = new RemedyDisplayMessage("Accept the policy", "policy") }
            }
        };

        [Fact]
        public void ConsumedPromptIsShownInTheActionCenterAndTheUiAnswerCompletesIt()
        {
            _logic.Consume(new MotdConsumable("Maintenance tonight"));

            var action = Assert.Single(_actionCenter.GetPendingConsumerActions().OfType<MessageOfTheDayAction>());
            Assert.Equal("Maintenance tonight", action.Message);

            _actionCenter.GetUserActionFromId(action.Id).Submit();
            _logic.Process();

            Assert.Equal(ActionState.Done, action.State);
            Assert.Empty(_actionCenter.GetPendingConsumerActions());
        }

        [Fact]
        public void AnsweringOneRemedyOfAGroupWithdrawsItsAlternatives()
        {
            _logic.Consume(new RemedyDisplayMessage("Call the help desk", "call", "group"));
            _logic.Consume(new RemedyDisplayMessage("Read the policy", "read", "group"));
            Assert.Equal(2, _actionCenter.GetPendingConsumerActions().Count);

            _actionCenter.GetUserActionFromId("read").Submit();
            _logic.Process();

            Assert.Empty(_actionCenter.GetPendingConsumerActions());
        }

        [Fact]
        public void PressedAppWithAnActiveRemedyPromptsItAndOpensOnceTheRemedyIsCleared()
        {
            _sources.Site.ClientApps = new List<ClientApp> { App("wiki", ClientAppStatus.Remedy, true) };
            _clientAppLogic.Process();
            Assert.Equal("wiki", Assert.Single(_actionCenter.AppShortcutStore.GetShortcuts()).Id);

            _actionCenter.AppTriggered("wiki");
            _clientAppLogic.Process();
            var prompt = Assert.IsType<DisplayMessageAction>(_actionCenter.GetUserActionFromId("policy"));
            Assert.Equal("Wiki", prompt.Source);
            Assert.Empty(_launched);

            prompt.Submit();
            _logic.Process();
            _sources.Site.ClientApps = new List<ClientApp> { App("wiki", ClientAppStatus.Available, false) };
            _clientAppLogic.Process();

            Assert.Equal(new[] { "Wiki https://wiki.example" }, _launched);
        }

        [Fact]
        public void PressedAppWithoutRemediesOpensItsUri()
        {
            _sources.Site.ClientApps = new List<ClientApp> { App("wiki", ClientAppStatus.Available, false) };
            _clientAppLogic.Process();

            _actionCenter.AppTriggered("wiki");
            _clientAppLogic.Process();

            Assert.Equal(new[] { "Wiki https://wiki.example" }, _launched);
            Assert.Empty(_actionCenter.GetPendingConsumerActions());
        }

        [Fact]
        public void AppStillBlockedAfterItsRemediesStaysClosed()
        {
            _sources.Site.ClientApps = new List<ClientApp> { App("wiki", ClientAppStatus.Remedy, true) };
            _clientAppLogic.Process();
            _actionCenter.AppTriggered("wiki");
            _clientAppLogic.Process();

            _actionCenter.GetUserActionFromId("policy").Submit();
            _logic.Process();
            _clientAppLogic.Process();

            Assert.Empty(_launched);
        }
    }
}
