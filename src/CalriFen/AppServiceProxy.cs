/*
 * Bridges the packaged app and a local ServiceServer. It opens an app service connection to
 * CommunicationService in its own package and answers each request by passing its command string
 * to server.Respond. When the connection closes, it exits the process. Start opens the channel and
 * then blocks its thread on a semaphore that only the close handler releases.
 */
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppService;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Networking.Sockets;
using Windows.UI.Core;
using Windows.UI.Popups;

namespace CalriFen
{
    public sealed class AppServiceProxy
    {
        private AppServiceConnection connection = null;
        private ServiceServer server = new ServiceServer();

        /// <summary>
        /// It starts at zero with a maximum of one, so Wait blocks until OnAppServiceStopped calls
        /// Release.
        /// </summary>
        private SemaphoreSlim semaphore = new SemaphoreSlim(0, 1);
        public async Task Start()
        {
            Program.EventLogger.WriteEntry("Starting AppServiceProxy");
            await InitializeAppServiceConnection();
            Program.EventLogger.WriteEntry("Started AppServiceProxy");
            semaphore.Wait();
        }

        public async void OnAppServiceRequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            // A value under command that is not a string becomes null through the as cast before
            // it reaches Respond.
            string command = args.Request.Message["command"] as string;
            string response = server.Respond(command);
            var responseMessage = new ValueSet() { { "Response", response } };
            await args.Request.SendResponseAsync(responseMessage);
        }

        private void OnAppServiceStopped(AppServiceConnection sender, AppServiceClosedEventArgs args)
        {
            Program.EventLogger.WriteEntry("UWP finished. AppService shutting down");
            semaphore.Release();
            // Exiting with code 0 ends the whole process, including the thread blocked in Start.
            Environment.Exit(0);
        }

        private async Task InitializeAppServiceConnection()
        {
            connection = new AppServiceConnection();
            connection.AppServiceName = "CommunicationService";
            connection.PackageFamilyName = Package.Current.Id.FamilyName;
            connection.RequestReceived += OnAppServiceRequestReceived;
            connection.ServiceClosed += OnAppServiceStopped;
            Program.EventLogger.WriteEntry("Opening AppService channel...");
            IAsyncOperation<AppServiceConnectionStatus> openOperation = connection.OpenAsync();
            // Checks every 50 ms until the open operation leaves the Started state, blocking the
            // calling thread, so the await below only reads a finished result.
            while (openOperation.Status == AsyncStatus.Started) { Thread.Sleep(50); }
            AppServiceConnectionStatus status = await openOperation;
            if (status != AppServiceConnectionStatus.Success)
            {
                Program.EventLogger.WriteEntry("Cannot initialize appservice: " + status.ToString());
                // A failed open throws, so Start never reaches its semaphore wait.
                throw new Exception("Cannot initialize appservice: " + status.ToString());
            } else
            {
                // Awaiting the finished operation again only fetches its status for the log.
                Program.EventLogger.WriteEntry("AppService channel was initialized. AppService status: " + await openOperation);
            }
        }
    }
}
