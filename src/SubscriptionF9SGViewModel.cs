using Five9CommonLib;

namespace BribeRia.Supervisor.Model.F9SG
{
    /// <summary>
    /// One statistic subscription; the view model keeps one per type and, after a reconnect,
    /// activates each again on the new gateway.
    /// </summary>
    public class SubscriptionF9SGViewModel
    {
        private Five9ServicesGateway.StatisticType _statType;
        private string _columnNames;

        public SubscriptionF9SGViewModel(Five9ServicesGateway gateway, Five9ServicesGateway.StatisticType statType, string columnNames)
        {
            _statType = statType;
            _columnNames = columnNames;
            activate(gateway);
        }

        public void activate(Five9ServicesGateway gateway)
        {
            gateway.Subscribe(_statType, _columnNames);
        }
    }
}
