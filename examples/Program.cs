/*
 * Does the host's part that the supervisor window would do: signs in asynchronously, prints every
 * bound property as it changes, and on Enter signs out and closes. WPF runs only on Windows.
 * Usage: SupervisorHost <gateway uri> <domain> <username> <password>
 */
using System;
using System.Threading;
using System.Windows;
using BribeRia.Supervisor.Model.F9SG;
using log4net.Config;

namespace BribeRia.Supervisor.Example
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            BasicConfigurator.Configure();
            Application application = new Application();
            SupervisorF9SGViewModel viewModel = new SupervisorF9SGViewModel(new Uri(args[0]));
            viewModel.PropertyChanged += (sender, e) =>
                Console.WriteLine(e.PropertyName + " = " + sender.GetType().GetProperty(e.PropertyName).GetValue(sender, null));
            viewModel.RequestClose += (sender, e) => application.Shutdown();
            viewModel.Domain = args[1];
            viewModel.Username = args[2];
            viewModel.Password = args[3];
            // Reading the property creates and activates one subscription.
            SubscriptionF9SGViewModel acdStatus = viewModel.ACDStatus;

            application.Startup += (sender, e) => viewModel.RegisterCommand.Execute(true);
            Thread input = new Thread(() =>
            {
                Console.ReadLine();
                application.Dispatcher.Invoke(new Action(() =>
                {
                    viewModel.UnregisterCommand.Execute(false);
                    viewModel.Close();
                }));
            });
            input.IsBackground = true;
            input.Start();
            application.Run();
        }
    }
}
