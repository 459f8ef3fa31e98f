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
        private static readonly Lazy<string> LazyApiAddress = new Lazy<string>(() =>
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            new ApiServer(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.json")).Start();
            return "http://127.0.0.1:" + port;
        });

        public static string ApiAddress => LazyApiAddress.Value;

        /// <summary>
        /// A fresh state, over an emptied store unless asked to keep it, with the services registered
        /// in the locator as App.OnStartup registers them.
        /// </summary>
        public static ApplicationState Start(bool isStoreEmptied = true)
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
            IHttpService httpService = new HttpService(ApiAddress);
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
