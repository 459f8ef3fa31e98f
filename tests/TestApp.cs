using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Akavache;
using Splat;
using MinoTec.Models.ApplicationState;
using MinoTec.Services;
using MinoTec.Services.impl;
using MinoTec.Stubs.ApiServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MinoTec.Tests
{
    /// <summary>
    /// Builds the application state the way App.OnStartup does, against the web API stand-in
    /// started once on a free loopback port with the sample data file.
    /// </summary>
    public static class TestApp
    {
        private static readonly Lazy<string> LazyApiAddress = new Lazy<string>(() => StartApiServer(DataFile));

        public static string ApiAddress => LazyApiAddress.Value;

        public static string DataFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.json");

        /// <summary>
        /// Starts an API stand-in on a free loopback port with the given data file; gives its address.
        /// </summary>
        public static string StartApiServer(string dataFile)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            new ApiServer(port, dataFile).Start();
            return "http://127.0.0.1:" + port;
        }

        /// <summary>
        /// A fresh state, over an emptied store unless asked to keep it, with the services registered
        /// in the locator as App.OnStartup registers them, against the given API (the sample one).
        /// </summary>
        public static ApplicationState Start(bool isStoreEmptied = true, string apiAddress = null)
        {
            // Nothing pumps a WinForms message loop here, so awaits must not be posted to one.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            BlobCache.ApplicationName = "Solnemex";
            Locator.CurrentMutable.RegisterConstant(new DebugLogger { Level = LogLevel.Debug }, typeof(ILogger));
            IFileService fileService = new WindowsFileService();
            Locator.CurrentMutable.RegisterConstant(fileService, typeof(IFileService));
            IPersistenceService persistenceService = new PersistenceService("Solnemex", fileService);
            if (isStoreEmptied)
            {
                persistenceService.DeleteAll();
            }
            Locator.CurrentMutable.RegisterConstant(persistenceService, typeof(IPersistenceService));
            ISipUriCoder sipUriCoder = new SipUriCoder();
            Locator.CurrentMutable.RegisterConstant(sipUriCoder, typeof(ISipUriCoder));
            IHttpService httpService = new HttpService(apiAddress ?? ApiAddress);
            Locator.CurrentMutable.RegisterConstant(httpService, typeof(IHttpService));
            IAccountService accountService = new AccountServiceImpl();
            Locator.CurrentMutable.RegisterConstant(accountService, typeof(IAccountService));
            IMessageService messageService = new MessageService(httpService);
            Locator.CurrentMutable.RegisterConstant(messageService, typeof(IMessageService));

            var notifyIcon = new NotifyIcon { ContextMenuStrip = new ContextMenuStrip() };
            return new ApplicationState(notifyIcon.ContextMenuStrip.Items, persistenceService, sipUriCoder,
                accountService, null, fileService, notifyIcon);
        }

        /// <summary>
        /// Waits up to five seconds for a condition that the app reaches on other threads.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
            {
                System.Threading.Thread.Sleep(50);
            }
            return condition();
        }
    }
}
