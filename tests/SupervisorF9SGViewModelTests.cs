/*
 * Tests the view model and subscriptions against the in-memory gateway. xUnit builds a new class
 * instance per test, so each test starts from a fresh view model in the field.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BribeRia.Supervisor.Model.F9SG;
using Five9CommonLib;
using Xunit;

namespace BribeRia.Supervisor.Tests
{
    // No test here makes a gateway that a view model listens to raise Registered, Unregistered or
    // VersionReceived: those handlers go through WPF's Application, which exists only on Windows.
    public class SupervisorF9SGViewModelTests
    {
        private readonly SupervisorF9SGViewModel _viewModel = new SupervisorF9SGViewModel(new Uri("http://localhost:8080/"));

        [Fact]
        public void SynchronousVersionCommandSetsVersionAndRaisesPropertyChanged()
        {
            List<string> changed = new List<string>();
            _viewModel.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            _viewModel.VersionCommand.Execute(false);

            Assert.Equal(_viewModel.ServiceGateway.Version(), _viewModel.Version);
            Assert.Equal(new[] { "Version" }, changed);
        }

        [Fact]
        public void CloseRaisesRequestCloseOnlyWhenSubscribed()
        {
            // The first Close has no RequestClose handler and must not throw; only the later call,
            // made after a handler is added, records the sender.
            _viewModel.Close();

            object closedBy = null;
            _viewModel.RequestClose += (sender, e) => closedBy = sender;
            _viewModel.Close();

            Assert.Same(_viewModel, closedBy);
        }

        [Fact]
        public void SubscriptionsAreKeptOnePerStatisticType()
        {
            SubscriptionF9SGViewModel created = _viewModel.CreateSubscription(Five9ServicesGateway.StatisticType.ACD_STATUS, "Skill Name,Calls In Queue");

            // The second request returns the first subscription, not one built with "Other".
            Assert.Same(created, _viewModel.CreateSubscription(Five9ServicesGateway.StatisticType.ACD_STATUS, "Other"));
            Assert.Same(created, _viewModel.ACDStatus);
            Assert.Null(_viewModel.GetSubscription(Five9ServicesGateway.StatisticType.AGENT_STATE, false));

            _viewModel.RemoveSubscription(Five9ServicesGateway.StatisticType.ACD_STATUS);

            Assert.Null(_viewModel.GetSubscription(Five9ServicesGateway.StatisticType.ACD_STATUS, false));
        }

        [Fact]
        public async Task SubscriptionIsActivatedOnTheGateway()
        {
            Five9ServicesGateway gateway = new Five9ServicesGateway(new Uri("http://localhost:8080/"));
            // Without an open session the poll would answer the unknown-session exception instead
            // of the queued text.
            gateway.Register("domain", "supervisor", "secret");
            TaskCompletionSource<string> reply = new TaskCompletionSource<string>();
            gateway.EventReceived += (sender, e) => reply.TrySetResult((string)e.Data);

            // The constructor subscribes on the gateway, which queues one text naming the type and
            // columns for the next poll to dequeue.
            new SubscriptionF9SGViewModel(gateway, Five9ServicesGateway.StatisticType.AGENT_STATE, "Username,State");
            gateway.GetEventsAsync();

            // The reply arrives on a thread-pool thread; the ten-second limit makes a missing
            // reply fail the test instead of hanging it.
            string data = await reply.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Contains("AGENT_STATE", data);
            Assert.Contains("Username,State", data);
        }
    }
}
