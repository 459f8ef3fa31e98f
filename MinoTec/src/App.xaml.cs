/*
 * Runs the desktop app's startup and shutdown as the WPF App class. A named mutex lets only the
 * first process build the app. Later processes write their first argument, or "start", into
 * shared.txt and quit, while the first process runs a SharedFilesWatcher on that folder. The first
 * process configures the updater, registers services, applies the saved language, builds the tray
 * icon and ApplicationState, and makes sure an account exists. It then builds the main window with
 * its shortcuts and menus, a hidden device window and the watcher. Closing the main window only
 * hides it; ExitApplication sets _isExit, saves, flushes and ends the process.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reactive.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Akavache;
using AutoUpdaterDotNET;
using Newtonsoft.Json;
using ReactiveUI;
using Splat;
using MinoTec.Models;
using MinoTec.Models.ApplicationState;
using MinoTec.Services;
using MinoTec.Services.impl;
using MinoTec.Views;
using MinoTec.Views.ApplicationSettings;
using MinoTec.util;
using MinoTec.util.Localization;
using MinoTec.util.MsgOnlyWindow;
using MinoTec.util.SystemNotify;
using Application = System.Windows.Application;
using Forms = System.Windows.Forms;

namespace MinoTec
{
    public partial class App
    {
        /// <summary>
        /// Holds the placeholder text until OnStartup replaces it with the assembly version, which
        /// also appears in the tray icon tooltip.
        /// </summary>
        public string AppVersion { get; private set; } = "In development";

        /// <summary>
        /// Tray icon that owns the context menu and balloon tips; it is disposed and set to null on
        /// every exit path so the icon leaves the tray.
        /// </summary>
        private Forms.NotifyIcon _notifyIcon;
        /// <summary>
        /// Once true, MainWindow_Closing lets the window really close instead of cancelling and
        /// hiding it.
        /// </summary>
        private bool _isExit;

        /// <summary>
        /// Second instances write their request to this file, inside the folder the watcher is
        /// given.
        /// </summary>
        private readonly string _sharedFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solnemex\\shared.txt");

        private readonly string _sharedFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solnemex");

        private IApplicationState _applicationState;
        private ApplicationSettingsWindow _settingsWindow;
        private CultureInfo _chosenCulture;
        private DeviceHandlerWindow _deviceHandler;
        private SharedFilesWatcher _watcher;
        /// <summary>
        /// Name of the mutex that every instance opens; all builds must use the same string or they
        /// will not detect each other.
        /// </summary>
        private const string ApplicationGuid = "SOLNEMEX-4E34BA57-DC2F-4C17-9F3F-B92396940F12";

        private static readonly bool IsFirstInstance;
        /// <summary>
        /// With initiallyOwned true, IsFirstInstance receives the createdNew flag. It is true only
        /// in the process that created the named mutex. The static field is set while MainMutex is
        /// built, before OnStartup runs.
        /// </summary>
        private static readonly Mutex MainMutex = new Mutex(true, ApplicationGuid, out IsFirstInstance);

        protected override void OnStartup(StartupEventArgs e)
        {
            // When IsFirstInstance is false, another instance already holds the mutex name. This
            // process hands its request over through shared.txt and quits without building any UI.
            if (!IsFirstInstance)
            {
                if (e.Args.Length > 0)
                {
                    // Only the first argument is forwarded, and the rest are ignored. WriteAllText
                    // does not create folders, so the Solnemex folder under AppData must already
                    // exist.
                    File.WriteAllText(_sharedFilePath, e.Args[0]);
                }
                else
                {
                    // With no arguments, the fixed token "start" is written instead, so the
                    // running instance still sees a file change.
                    File.WriteAllText(_sharedFilePath, "start");
                }

                // _isExit is set and the method returns early, so none of the services, windows or
                // tray icon below are created in this process.
                this._isExit = true;
                Application.Current.Shutdown();
                return;
            }
            // Ownership is released at once, but the static field keeps the handle open, so the
            // name stays taken and later processes still get createdNew false.
            MainMutex.ReleaseMutex();
            // When the updater asks to exit, the state-saving path is used if ApplicationState
            // exists; before that point the process is simply shut down.
            AutoUpdater.ApplicationExitEvent += () =>
            {
                if (_applicationState != null)
                {
                    this.ExitApplication();
                }
                else
                {
                    _isExit = true;
                    Application.Current.Shutdown();
                    Environment.Exit(0);
                }
            };
            AutoUpdater.AppTitle = "Solnemex";
            // Update checks run asynchronously; "remind later" postpones the prompt by one day.
            AutoUpdater.Synchronous = false;
            AutoUpdater.RemindLaterTimeSpan = RemindLaterFormat.Days;
            AutoUpdater.RemindLaterAt = 1;
            base.OnStartup(e);
            // Set after base.OnStartup: closing the account dialog or hiding the main window will
            // not end the process, so only explicit Shutdown calls stop it.
            this.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            // The returned splash screen is not kept; autoClose hides it once the app has finished
            // loading.
            ShowSplash();

            // Akavache uses this name for its cache location, so it has to be set before
            // BlobCache.UserAccount or BlobCache.Secure is touched in ExitApplication.
            BlobCache.ApplicationName = "Solnemex";

            var logger = new DebugLogger {Level = LogLevel.Debug};

            // Each service is registered as a single constant instance, so anything that resolves
            // it from the Splat locator shares these objects. The file service is created before
            // the persistence service, and the HTTP service before the message service, because
            // each is passed into the next.
            Locator.CurrentMutable.RegisterConstant(logger, typeof(ILogger));
            IFileService fileService = new WindowsFileService();
            Locator.CurrentMutable.RegisterConstant(fileService, typeof(IFileService));
            IPersistenceService persistenceService = new PersistenceService("Solnemex", fileService);
            Locator.CurrentMutable.RegisterConstant(persistenceService, typeof(IPersistenceService));
            ISipUriCoder sipUriCoder = new SipUriCoder();
            Locator.CurrentMutable.RegisterConstant(sipUriCoder, typeof(ISipUriCoder));

            // The base address comes from the ApiBaseAddress app setting, with a built-in fallback
            // when the key is missing.
            IHttpService httpService = new HttpService(System.Configuration.ConfigurationManager.AppSettings["ApiBaseAddress"] ?? "https://api.solnemex.example");
            Locator.CurrentMutable.RegisterConstant(httpService, typeof(IHttpService));
            IAccountService accountService = new AccountServiceImpl();
            Locator.CurrentMutable.RegisterConstant(accountService, typeof(IAccountService));
            IMessageService messageService = new MessageService(httpService);
            Locator.CurrentMutable.RegisterConstant(messageService, typeof(IMessageService));

            
            // Runs before any window or menu is built, so those are created under the restored
            // culture; _chosenCulture is later passed to the history restore.
            SetLanguageSetting(persistenceService);
            
            _notifyIcon = new Forms.NotifyIcon();
            _notifyIcon.DoubleClick += (s, args) => this.ShowMainWindow();
            _notifyIcon.Icon = MinoTec.Properties.Resources.solnemex;
            _notifyIcon.Text = "Solnemex for Windows (" + AppVersion + ")";
            _notifyIcon.Visible = true;

            // The check margin is what lets the always-on-top item show its checked state.
            _notifyIcon.ContextMenuStrip = new Forms.ContextMenuStrip
            {
                ShowImageMargin = false,
                ShowCheckMargin = true
            };

            // A balloon click brings the main window forward, then opens the view that matches the
            // last balloon type. Setting Topmost to true and back to false lifts the window above
            // others without leaving it pinned on top.
            _notifyIcon.BalloonTipClicked += (sender, args) =>
            {
                if (MainWindow is MainWindow window)
                {
                    MainWindowViewModel model = window.ViewModel;

                    if (!window.IsVisible)
                    {
                        window.Show();
                    }
                    if (window.WindowState == WindowState.Minimized)
                    {
                        window.WindowState = WindowState.Normal;
                    }
                    if (!window.IsActive)
                    {
                        window.Activate();
                    }
                    window.Topmost = true;
                    window.Topmost = false;
                    window.Focus();

                    switch (_applicationState.LastBalloonTipType)
                    {
                        case BalloonTipType.Message:
                            // Subscribing is what runs the command; the subscription is disposed
                            // straight away.
                            model?.SetChatsViewCommand.Execute().Subscribe().Dispose();
                            break;
                        case BalloonTipType.Call:
                            model?.SetHistoryViewCommand.Execute().Subscribe().Dispose();
                            break;
                        case BalloonTipType.DeviceLack:
                            this.ShowSettings();
                            break;
                        default:
                            break;
                    }
                }
            };

            // The tray menu's item collection is handed over before CreateContextMenu adds the
            // fixed items, so ApplicationState can add its own entries to the same menu.
            _applicationState = new ApplicationState(_notifyIcon.ContextMenuStrip.Items,
                persistenceService,
                sipUriCoder,
                accountService,
                null,
                fileService,
                _notifyIcon);

            var exist = _applicationState.AccountManager.RestoreAccountsAndCheckIfAccountPresent();

            if (!exist)
            {
                // Traced through the check below, the process exits only when the dialog returns
                // false. For false, !result is true. For true, it is false. For null, !result is
                // null and ?? yields false, so startup continues.
                var result = new AccountCreationWindow(_applicationState).ShowDialog();
                if (!result ?? false)
                {
                    // The icon is disposed so it leaves the tray; Environment.Exit is needed
                    // because ShutdownMode is OnExplicitShutdown and other foreground work may
                    // remain.
                    this._isExit = true;
                    _notifyIcon.Dispose();
                    _notifyIcon = null;
                    this._applicationState.StopConnection();
                    Application.Current.Shutdown();
                    Environment.Exit(0);
                    return;
                }
            }
            else
            {
                _applicationState.RestoreToolbarAccounts();
            }
            
            // History, contacts and settings restores start concurrently and are not awaited, so
            // the main window can appear before they finish. The continuations only report a
            // fault, showing the exception message in a box.
            _applicationState.HistoryManager.RestoreHistory(_chosenCulture).ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    string message = task.Exception?.Message ?? "No message";
                    MessageBox.Show(message, "History load error");
                }
            });

            _applicationState.ContactManager.RestoreContacts().ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    string message = task.Exception?.Message ?? "No message";
                    MessageBox.Show(message, "Contacts load error");
                }
            });

            _applicationState.RestoreSettings().ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    string message = task.Exception?.Message ?? "No message";
                    MessageBox.Show(message, "Settings load error");
                }
            });

            try
            {
                // The window's view model is stored on ApplicationState, and Closing is hooked so
                // that closing hides the window rather than ending it.
                MainWindow = new MainWindow(_applicationState);
                if (MainWindow == null)
                {
                    MessageBox.Show("Main window is null!");
                }
                _applicationState.MainWindowViewModel = (MainWindow as MainWindow).ViewModel;
                MainWindow.Closing += MainWindow_Closing;
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.StackTrace + " " + exc.Message + " " + exc.Source + " " + exc.GetType());
            }

            CreateContextMenu();

            // Routed commands are bound to keys on the main window, so these shortcuts work only
            // while that window has keyboard focus.
            var exitCommand = new RoutedCommand();
            var showAccountsCommand = new RoutedCommand();
            var showSettingsCommand = new RoutedCommand();
            var refreshCommand = new RoutedCommand();
            var makeScreenshotCommand = new RoutedCommand();

            // Ctrl+Q exits, Ctrl+M opens accounts, Ctrl+S opens settings, Ctrl+R refreshes
            // accounts. These match the shortcut keys shown in the tray menu.
            this.MainWindow.InputBindings.Add(new KeyBinding(exitCommand, Key.Q, ModifierKeys.Control));
            this.MainWindow.InputBindings.Add(new KeyBinding(showAccountsCommand, Key.M, ModifierKeys.Control));
            this.MainWindow.InputBindings.Add(new KeyBinding(showSettingsCommand, Key.S, ModifierKeys.Control));
            this.MainWindow.InputBindings.Add(new KeyBinding(refreshCommand, Key.R, ModifierKeys.Control));
            this.MainWindow.InputBindings.Add(new KeyBinding(makeScreenshotCommand, Key.PrintScreen, ModifierKeys.None));

            // Sets the command to execute
            this.MainWindow.CommandBindings.Add(new CommandBinding(exitCommand, (sender, args) => this.ExitApplication()));
            this.MainWindow.CommandBindings.Add(new CommandBinding(showAccountsCommand, (sender, args) =>
            {
                if (MainWindow is MainWindow window)
                {
                    MainWindowViewModel model = window.ViewModel;
                    model?.SetAccountsViewCommand.Execute().Subscribe();
                }
            }));
            this.MainWindow.CommandBindings.Add(new CommandBinding(showSettingsCommand, (sender, args) => this.ShowSettings()));
            this.MainWindow.CommandBindings.Add(new CommandBinding(refreshCommand, (sender, args) =>
            {
                _applicationState.AccountManager.RefreshAllAccountRemoteDetails();
            }));
            this.MainWindow.CommandBindings.Add(new CommandBinding(makeScreenshotCommand, (sender, args) => this.MakeScreenshot()));

            // Main window menu items reuse the same helpers as the tray menu, so both menus behave
            // alike.
            if (MainWindow is MainWindow mainWindow)
            {
                mainWindow.ModifyAccount.Click += (sender, args) =>
                {
                    mainWindow.ViewModel.SetAccountsViewCommand.Execute().Subscribe().Dispose();
                };

                mainWindow.CreateAccount.Click += (sender, args) =>
                {
                    var newAccountWindow = new AccountCreationWindow(_applicationState);
                    newAccountWindow.Show();
                };

                mainWindow.Settings.Click += (sender, args) =>
                {
                    this.ShowSettings();
                };

                // Here the sender is a WPF menu item, not a ToolStripMenuItem, so only Topmost
                // toggles and no tray check mark changes.
                mainWindow.AlwaysOnTop.Click += (sender, args) =>
                {
                    ChangeAlwaysTopOption(sender, mainWindow);
                };

                mainWindow.LogFile.Click += (sender, args) =>
                {
                    try
                    {
                        // The log is looked for under LocalApplicationData. Process.Start opens it
                        // with the program associated with .txt, and a missing file ends in the
                        // message below.
                        var logFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "solnemex_log.txt");
                        Process.Start(logFilePath);
                    }
                    catch (Exception)
                    {
                        MessageBox.Show(
                            "Cannot open log file. Is log enabled? Make sure you have enabled it in Settings window.",
                            "File not found");
                    }
                };

                mainWindow.VisitWebsite.Click += (sender, args) =>
                {
                    Process.Start(@"https://solnemex.example");
                };

                mainWindow.CheckUpdates.Click += (sender, args) =>
                {
                    _applicationState.CheckAndInstallUpdates();
                };

                mainWindow.ExitApp.Click += (sender, args) =>
                {
                    this.ExitApplication();
                };
            }
            // Message-only window
            _deviceHandler = new DeviceHandlerWindow(_applicationState)
            {
                Visibility = Visibility.Hidden,
                Width = 0,
                Height = 0,
                WindowStyle = WindowStyle.None,
                ShowInTaskbar = false,
                ShowActivated = false
            };
            _deviceHandler.Show();

            // Watches the same folder that second instances write shared.txt into at the top of
            // OnStartup, and is given ApplicationState to act on what arrives.
            _watcher = new SharedFilesWatcher(_applicationState);
            _watcher.Run(_sharedFolder);

            MainWindow?.Show();
            
            // A number passed on the first launch is handled the same way as one forwarded later.
            // Characters that are invalid in a number are filtered out before it becomes the
            // outgoing number.
            if (e.Args.Length != 0)
            {
                var number = TextFilter.FilterNonValidCharsInNumber(e.Args[0]);
                _applicationState.OutgoingNumber = number;
            }
        }

        private void Current_PreProcessInput(object sender, PreProcessInputEventArgs args)
        {
        }

        private void MakeScreenshot()
        {
        }

        /// <summary>
        /// The splash image is loaded from a resource path. If it cannot be shown, a message box
        /// appears and null is returned; the caller ignores the result either way.
        /// </summary>
        private SplashScreen ShowSplash()
        {
            try
            {
                var mySplash = new SplashScreen("Resources\\solnemex-logo.ico");
                mySplash.Show(autoClose: true);
                return mySplash;
            }
            catch (Exception)
            {
                MessageBox.Show("Cant show splash");
                return null;
            }
        }

        private void SetLanguageSetting(IPersistenceService persistenceService)
        {

            try
            {
                // The restore runs on the thread pool and is waited on with .Result, so the UI
                // thread blocks without the await trying to resume on the UI thread it is holding.
                var language = Task.Run(async () => await persistenceService.RestoreLanguageSetting()).Result;
                CultureInfo newCulture = null;

                // Maps the stored language to a culture. For a value with no case, newCulture
                // stays null; the assignment to CurrentUICulture then throws, the catch swallows
                // it, and _chosenCulture stays null.
                switch (language)
                {
                    case Language.English:
                        newCulture = CultureInfo.GetCultureInfo("en-US");
                        break;
                    case Language.Spanish:
                        newCulture = CultureInfo.GetCultureInfo("es-ES");
                        break;
                    case Language.Russian:
                        newCulture = CultureInfo.GetCultureInfo("ru-RU");
                        break;
                    case Language.Ukrainian:
                        newCulture = CultureInfo.GetCultureInfo("uk-UA");
                        break;
                    case Language.Polish:
                        newCulture = CultureInfo.GetCultureInfo("pl-PL");
                        break;

                    case Language.French:
                        newCulture = CultureInfo.GetCultureInfo("fr-FR");
                        break;

                    case Language.German:
                        newCulture = CultureInfo.GetCultureInfo("de-DE");
                        break;
                    default:
                        break;
                }

                Thread.CurrentThread.CurrentUICulture = newCulture;
                Thread.CurrentThread.CurrentCulture = newCulture;
                // The default thread cultures make threads created later, not just this one, use
                // the chosen culture.
                CultureInfo.DefaultThreadCurrentCulture = newCulture;
                CultureInfo.DefaultThreadCurrentUICulture = newCulture;
                _chosenCulture = newCulture;
            }
            catch
            {
            }



        }

        /// <summary>
        /// Each call opens a new settings window; the field keeps only the most recent one.
        /// </summary>
        private void ShowSettings()
        {
            _settingsWindow = new ApplicationSettingsWindow(_applicationState);
            _settingsWindow.Show();
        }

        /// <summary>
        /// Appends the fixed tray items after whatever ApplicationState has already placed in the
        /// menu. Items.Add with a string returns a ToolStripItem, so the pattern checks below are
        /// needed to set ShortcutKeys, which label Ctrl+M, Ctrl+R, Ctrl+S and Ctrl+Q in the menu.
        /// </summary>
        private void CreateContextMenu()
        {
            _notifyIcon.ContextMenuStrip.Items.Add(new Forms.ToolStripSeparator());
            _notifyIcon.ContextMenuStrip.Items
                .Add(Localization.Localization.AddAccountText)
                .Click += (sender, args) =>
                {
                    var newAccountWindow = new AccountCreationWindow(_applicationState);
                    newAccountWindow.Show();
                };

           var modifyAccountItem = _notifyIcon.ContextMenuStrip.Items.Add(Localization.Localization.EditAccountText);
            if (modifyAccountItem is Forms.ToolStripMenuItem modifyAccountItemT)
            {
                modifyAccountItemT.ShortcutKeys = Forms.Keys.Control | Forms.Keys.M;
            }
            modifyAccountItem
                .Click += ShowModifyWindow;

            var refreshAccountItem = _notifyIcon.ContextMenuStrip.Items.Add(Localization.Localization.RefreshAccount);
            if (refreshAccountItem is Forms.ToolStripMenuItem refreshAccountItemT)
            {
                refreshAccountItemT.ShortcutKeys = Forms.Keys.Control | Forms.Keys.R;
            }
            refreshAccountItem
                .Click += (sender, args) =>
                {
                    _applicationState.AccountManager.RefreshAllAccountRemoteDetails();
                };

            _notifyIcon.ContextMenuStrip.Items
                .Add(Localization.Localization.CheckSmsText)
                .Click += (sender, args) =>
                {
                    _applicationState.AccountManager.PullMessages();
                };

            _notifyIcon.ContextMenuStrip.Items.Add(new Forms.ToolStripSeparator());

            var openSettingsItem = _notifyIcon.ContextMenuStrip.Items.Add(Localization.Localization.SettingsName);
            if (openSettingsItem is Forms.ToolStripMenuItem openSettingsItemT)
            {
                openSettingsItemT.ShortcutKeys = Forms.Keys.Control | Forms.Keys.S;
            }
            openSettingsItem
                .Click += (s, e) => this.ShowSettings();

            _notifyIcon.ContextMenuStrip.Items.Add(new Forms.ToolStripSeparator());

            _notifyIcon.ContextMenuStrip.Items
                .Add(Localization.Localization.AlwaysOnTopText)
                .Click += (sender, args) =>
                {
                    ChangeAlwaysTopOption(sender, MainWindow);
                };

                _notifyIcon.ContextMenuStrip.Items
                    .Add(Localization.Localization.OpenLogFileText)
                    .Click += (sender, args) =>
                    {
                        try
                        {
                            var logFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "solnemex_log.txt");
                            Process.Start(logFilePath);
                        }
                        catch (Exception)
                        {
                            MessageBox.Show(
                                "Cannot open log file. Is log enabled? Make sure you have enabled it in Settings window.",
                                "File not found");
                        }
                    };

            _notifyIcon.ContextMenuStrip.Items.Add(new Forms.ToolStripSeparator());

            _notifyIcon.ContextMenuStrip.Items
                .Add(Localization.Localization.VisitWebsite)
                .Click += (s, e) =>
                {
                    Process.Start(@"https://solnemex.example");
                };

            _notifyIcon.ContextMenuStrip.Items.Add(new Forms.ToolStripSeparator());

            _notifyIcon.ContextMenuStrip.Items
                .Add(Localization.Localization.CheckUpdates)
                .Click += (s, e) =>
                {
                    _applicationState.CheckAndInstallUpdates();
                };
            _notifyIcon.ContextMenuStrip.Items.Add(new Forms.ToolStripSeparator());

            var exitItem = _notifyIcon.ContextMenuStrip.Items.Add(Localization.Localization.ExitText);
            if (exitItem is Forms.ToolStripMenuItem exitItemT)
            {
                exitItemT.ShortcutKeys = Forms.Keys.Control | Forms.Keys.Q;
            }
            exitItem
                .Click += (s, e) =>
                {
                    ExitApplication();
                };
        }

        /// <summary>
        /// Flips Topmost on the given window. A tray menu item also flips its check mark, while
        /// other senders leave the menu alone. A null window leaves both unchanged.
        /// </summary>
        private static void ChangeAlwaysTopOption(object sender, Window window)
        {
            if (window == null)
            {
                return;
            }
            window.Topmost = !window.Topmost;
            if (sender is Forms.ToolStripMenuItem menuItem)
            {
                menuItem.Checked = !menuItem.Checked;
            }
        }

        /// <summary>
        /// Works only when MainWindow is the app's MainWindow type. It switches that window to its
        /// accounts view through the view model.
        /// </summary>
        private void ShowModifyWindow(object sender, EventArgs args)
        {
            if (!(MainWindow is MainWindow window))
            {
                return;
            }

            MainWindowViewModel viewModel = window.ViewModel;
            viewModel?.SetAccountsViewCommand.Execute().Subscribe();
        }

        /// <summary>
        /// _isExit is set first, so the later MainWindow.Close passes through MainWindow_Closing
        /// instead of being cancelled. Accounts are saved and both Akavache caches flushed before
        /// Environment.Exit, so pending writes reach disk before the process ends.
        /// </summary>
        private void ExitApplication()
        {
            async Task SaveAndExitAsync()
            {
                this._isExit = true;
                await this._applicationState.AccountManager.SaveAccounts();
                await BlobCache.UserAccount.Flush();
                await BlobCache.Secure.Flush();
                MainWindow.Close();
                _deviceHandler.Close();
                _notifyIcon.Dispose();
                _notifyIcon = null;
                this._applicationState.StopConnection();
                Shutdown();
                Environment.Exit(0);
            }

            // StartAsync begins running SaveAndExitAsync immediately, without needing a subscriber.
            Observable.StartAsync(SaveAndExitAsync).ObserveOn(RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Restores and activates a visible but minimized window. A window hidden by
        /// MainWindow_Closing is shown again instead.
        /// </summary>
        public void ShowMainWindow()
        {
            if (MainWindow.IsVisible)
            {
                if (MainWindow.WindowState == WindowState.Minimized)
                {
                    MainWindow.WindowState = WindowState.Normal;
                }
                MainWindow.Activate();
            }
            else
            {
                MainWindow.Show();
            }
        }

        /// <summary>
        /// Unless the app is exiting, closing is cancelled and the window is hidden. Hide is
        /// scheduled on the main thread rather than called here, because WPF does not allow
        /// changing visibility while a window is closing; Observable.Start runs it without needing
        /// a subscriber.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (this._isExit || MainWindow == null)
            {
                return;
            }
            e.Cancel = true;
            Observable.Start(MainWindow.Hide, RxApp.MainThreadScheduler);
        }
    }
}
