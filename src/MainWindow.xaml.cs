/*
 * Runs the client's single window and tray icon, switching its one content grid between a sign-in
 * form and a printer dashboard built in code. The constructor loads settings and printer mappings,
 * starts a 45-second refresh timer and a 250 ms activation poll, and creates the tray icon;
 * OnLoaded then either shows sign-in or reconnects with saved credentials. ConnectAsync logs in,
 * sends a heartbeat, registers the device for a token, lists printers and only then saves
 * credentials and builds the dashboard. The _busy flag lets one cloud or printer operation run at
 * a time, and _mappings records which Windows printers this client installed. Closing the window
 * only hides it, and the process ends only through the tray's Exit item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace SeldeLin.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Serves both as the tray tooltip and as the value name written under the Run key.
    /// </summary>
    private const string AppName = "SeldeLin Client";
    /// <summary>
    /// Per-user Run key under HKEY_CURRENT_USER, so autostart needs no administrator rights.
    /// </summary>
    private const string StartupKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private static readonly Brush GreenBrush = new SolidColorBrush(Color.FromRgb(22, 128, 60));
    private static readonly Brush RedBrush = new SolidColorBrush(Color.FromRgb(180, 35, 24));

    private readonly ClientStorage _storage = new();
    /// <summary>
    /// SELDELIN_CLOUD_URL points the client at another cloud, such as the stand-in under stubs/.
    /// </summary>
    private readonly SeldeLinApi _api = new(Environment.GetEnvironmentVariable("SELDELIN_CLOUD_URL") ?? "https://print-cloud.example/");
    private readonly WindowsPrinterManager _printers = new();
    /// <summary>
    /// Each tick attempts a refresh, but PeriodicRefreshAsync skips it while busy, closing or
    /// lacking credentials.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromSeconds(45) };
    /// <summary>
    /// Polls the single-instance object so that a second launch of the program brings this window
    /// forward.
    /// </summary>
    private readonly DispatcherTimer _activationTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Replaced wholesale on each successful connect and drawn by RenderPrintersAsync.
    /// </summary>
    private readonly ObservableCollection<PrinterRow> _printerRows = [];

    private Forms.NotifyIcon? _trayIcon;
    private SingleInstance? _singleInstance;
    /// <summary>
    /// Set only after ConnectAsync completes every step, and cleared on sign-out, session expiry or
    /// a failed connect.
    /// </summary>
    private bool _authenticated;
    private bool _online;
    /// <summary>
    /// Guard checked by connect, install, remove, history, sign-out and periodic refresh so their
    /// cloud calls never overlap.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set only by ExitApplication; while false, OnWindowClosing cancels the close and hides the
    /// window.
    /// </summary>
    private bool _closing;
    private bool _startInBackground;
    /// <summary>
    /// Keyed by server ID and cloud printer name, holding the Windows printer name this client
    /// installed; a row offers REMOVE only when an entry is here.
    /// </summary>
    private Dictionary<(string ServerId, string PrinterName), string> _mappings = [];
    private ClientSettings _settings = new();
    private string _serverId = "";
    private string _deviceId = "";
    private string _password = "";
    /// <summary>
    /// Token returned by device registration and required by the printer registration and removal
    /// calls.
    /// </summary>
    private string _deviceToken = "";
    private string _serverName = "";
    /// <summary>
    /// Holds the error from re-applying autostart during connect so the dashboard status line can
    /// report it.
    /// </summary>
    private string _startupError = "";

    /// <summary>
    /// These control fields point at whichever form or dashboard was built last, because each page
    /// is rebuilt from scratch.
    /// </summary>
    private TextBox? _serverEntry;
    private PasswordBox? _passwordEntry;
    private Button? _loginButton;
    private TextBlock? _connectionLabel;
    private TextBlock? _statusLabel;
    private StackPanel? _printerArea;

    public MainWindow()
    {
        InitializeComponent();
        // Throws FileNotFoundException if the icon file is absent, so the window cannot be created
        // without it.
        Icon = LoadHighResolutionIconFrame();
        _settings = _storage.LoadSettings();
        _mappings = _storage.LoadPrinterMappings();
        // Timers start before the window is shown; each tick checks state itself, so early ticks
        // do nothing harmful.
        _refreshTimer.Tick += async (_, _) => await PeriodicRefreshAsync();
        _activationTimer.Tick += (_, _) => PollActivation();
        Loaded += OnLoaded;
        Closing += OnWindowClosing;
        StateChanged += OnWindowStateChanged;
        _refreshTimer.Start();
        _activationTimer.Start();
        // StartTray throws if the icon cannot be extracted, which aborts construction.
        StartTray();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Skip(1) drops the executable path; the flag matches case-insensitively, as written by
        // SetAutostart.
        _startInBackground = Environment.GetCommandLineArgs().Skip(1).Any(argument =>
            argument.Equals("--background", StringComparison.OrdinalIgnoreCase));
        // In background mode the window stays hidden after a successful reconnect; only failures
        // call Show.
        if (_startInBackground) Hide();
        try
        {
            SavedCredentials? credentials = _storage.LoadCredentials();
            // With no saved credentials the login form is built, but in background mode the window
            // stays hidden until opened from the tray.
            if (credentials is null) { ShowLogin(); return; }
            _serverId = credentials.ServerId;
            _password = credentials.Password;
            _deviceToken = credentials.DeviceToken;
            _deviceId = _storage.DeviceIdForServer(_settings, _serverId, _serverId);
            // A visible window shows the sign-in card with a reconnect message and locked fields
            // while ConnectAsync runs; the message appears in red because ShowLogin draws every
            // message that way.
            if (!_startInBackground)
            {
                ShowLogin("Reconnecting to SeldeLin Cloud...");
                if (_serverEntry is not null) _serverEntry.IsEnabled = false;
                if (_passwordEntry is not null) _passwordEntry.IsEnabled = false;
            }
            await ConnectAsync();
        }
        catch (InvalidOperationException ex)
        {
            // Storage failures are reported on the sign-in form and the window is shown even in
            // background mode.
            ShowLogin(ex.Message);
            Show();
        }
    }

    /// <summary>
    /// Rebuilds the form each call, so the password box always starts empty while the server ID is
    /// prefilled from _serverId.
    /// </summary>
    private void ShowLogin(string message = "")
    {
        var form = new StackPanel { Width = 360, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var card = new Border
        {
            Padding = new Thickness(28),
            Background = Brushes.White,
            CornerRadius = new CornerRadius(12),
            BorderBrush = new SolidColorBrush(Color.FromRgb(221, 230, 225)),
            BorderThickness = new Thickness(1),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Color.FromRgb(180, 190, 184), BlurRadius = 18, ShadowDepth = 3, Opacity = 0.25 },
            Child = form
        };
        form.Children.Add(CreateBrandHeader(32, 24, GreenBrush, new Thickness(0, 0, 0, 6)));
        form.Children.Add(new TextBlock { Text = "Sign in to manage your shared printers", Foreground = new SolidColorBrush(Color.FromRgb(104, 118, 111)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 20) });
        form.Children.Add(new TextBlock { Text = "Server ID", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        _serverEntry = new TextBox { Margin = new Thickness(0, 0, 0, 12), Text = _serverId };
        _serverEntry.KeyDown += OnLoginKeyDown;
        form.Children.Add(_serverEntry);
        form.Children.Add(new TextBlock { Text = "Password", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        _passwordEntry = new PasswordBox { Margin = new Thickness(0, 0, 0, 8) };
        _passwordEntry.KeyDown += OnLoginKeyDown;
        form.Children.Add(_passwordEntry);
        if (!string.IsNullOrWhiteSpace(message))
            form.Children.Add(new TextBlock { Text = message, Foreground = RedBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        _loginButton = new Button { Content = "Sign in", Height = 40, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 16, 0, 0) };
        _loginButton.Click += async (_, _) => await SubmitLoginAsync();
        form.Children.Add(_loginButton);
        PageHost.Children.Clear(); PageHost.Children.Add(card);
    }

    /// <summary>
    /// Enter in either field submits; marking it handled stops the key from reaching other
    /// handlers.
    /// </summary>
    private async void OnLoginKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await SubmitLoginAsync();
        }
    }

    private async Task SubmitLoginAsync()
    {
        // Returns silently if another operation is running or the form has not been built yet.
        if (_busy || _serverEntry is null || _passwordEntry is null) return;
        // The server ID is trimmed but the password is taken exactly as typed.
        string serverId = _serverEntry.Text.Trim();
        string password = _passwordEntry.Password;
        if (serverId.Length == 0 || password.Length == 0)
        {
            MessageBox.Show("Enter your Server ID and password.", "Sign in", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Stored in fields before connecting because ConnectAsync and later refreshes read these
        // fields rather than parameters.
        _serverId = serverId;
        _password = password;
        try { _deviceId = _storage.DeviceIdForServer(_settings, serverId, null); }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(ex.Message, "Client settings unavailable", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        await ConnectAsync();
    }

    /// <summary>
    /// Re-entry is blocked by _busy, so a tray action or timer tick during a connect is dropped
    /// rather than queued.
    /// </summary>
    private async Task ConnectAsync()
    {
        if (_busy) return;
        SetBusy(true, "Connecting to SeldeLin Cloud...");
        if (_loginButton is not null)
        {
            _loginButton.IsEnabled = false;
            _loginButton.Content = "Connecting...";
        }
        try
        {
            JsonElement login = await _api.LoginAsync(_serverId, _password);
            // Falls back from server_name to the response's server_id to the typed ID; a blank
            // result is also replaced by the typed ID.
            _serverName = login.StringProperty("server_name", login.StringProperty("server_id", _serverId));
            if (string.IsNullOrWhiteSpace(_serverName)) _serverName = _serverId;
            string clientName = Environment.MachineName;
            await _api.HeartbeatAsync(_serverId, _password, _deviceId, clientName);
            // The device ID must already be set, since both the heartbeat and registration send
            // it.
            _deviceToken = await _api.RegisterDeviceAsync(_serverId, _password, _deviceId, clientName);
            var printers = await _api.ListPrintersAsync(_deviceToken);
            // Credentials are persisted only after every call above succeeds, so a failed login
            // never overwrites a saved one.
            _storage.SaveCredentials(_serverId, _password, _deviceToken);
            // Rewrites the Run entry on each successful connect; a registry failure is kept for
            // the status line instead of failing the sign-in.
            if (_settings.Autostart) try { SetAutostart(true); } catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or SecurityException) { _startupError = ex.Message; }
            _printerRows.Clear();
            foreach (var p in printers) _printerRows.Add(new() { Name = p.Name, ServerName = _serverName, Status = p.Status, IsDefault = p.IsDefault });
            _authenticated = true; _online = true;
            ShowDashboard();
        }
        catch (ApiError ex)
        {
            // Only 401, 403 and 404 discard stored credentials; other API errors keep them so a
            // later attempt can reuse them.
            if (ex.StatusCode is 401 or 403 or 404)
            {
                try { _storage.ClearCredentials(); }
                catch (InvalidOperationException clearError)
                {
                    // If clearing storage also fails, both messages are shown and _authenticated
                    // is left as it was.
                    ShowLogin(ex.Message + Environment.NewLine + Environment.NewLine + clearError.Message);
                    Show();
                    return;
                }
            }
            _authenticated = false;
            ShowLogin(ex.Message);
            Show();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            ShowLogin(ex.Message);
            Show();
        }
        finally
        {
            // Leaves the last status text in place rather than resetting it.
            SetBusy(false);
            if (_loginButton is not null)
            {
                _loginButton.IsEnabled = true;
                _loginButton.Content = "Sign in";
            }
        }
    }

    private void ShowDashboard()
    {
        // Guards callers such as tray actions from showing a dashboard with no session.
        if (!_authenticated)
        {
            ShowLogin("Sign in to access the dashboard.");
            Show();
            return;
        }

        // DockPanel sizes its edges in the order children are added, so the header, footer and
        // actions bar are added before the printer list.
        var dashboard = new DockPanel { Margin = new Thickness(16) };
        // With LastChildFill off, right-docked items stack inward in add order: the connection
        // label takes the far right and the server name sits to its left.
        var header = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 16) };

        var brand = CreateBrandHeader(30, 24, Brushes.Black, new Thickness(0));
        DockPanel.SetDock(brand, Dock.Left);
        header.Children.Add(brand);

        _connectionLabel = new TextBlock
        {
            Text = _online ? "Connected" : "Disconnected",
            Foreground = _online ? GreenBrush : RedBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        DockPanel.SetDock(_connectionLabel, Dock.Right);
        header.Children.Add(_connectionLabel);

        var serverNameLabel = new TextBlock
        {
            Text = $"Server: {_serverName}",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        DockPanel.SetDock(serverNameLabel, Dock.Right);
        header.Children.Add(serverNameLabel);
        DockPanel.SetDock(header, Dock.Top);
        dashboard.Children.Add(header);

        var footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var footerButtons = new StackPanel { Orientation = Orientation.Horizontal };
        var historyButton = new Button { Content = "Print History", Padding = new Thickness(12, 7, 12, 7) };
        historyButton.Click += async (_, _) => await ShowHistoryAsync();
        footerButtons.Children.Add(historyButton);
        var settingsButton = new Button { Content = "Settings", Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(8, 0, 0, 0) };
        settingsButton.Click += (_, _) => ShowSettings();
        footerButtons.Children.Add(settingsButton);
        var signOutButton = new Button { Content = "Sign out", Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(8, 0, 0, 0) };
        signOutButton.Click += (_, _) => SignOut();
        // Sign-out is added before the button group so it claims the right edge and the group
        // fills the rest.
        DockPanel.SetDock(signOutButton, Dock.Right);
        footer.Children.Add(signOutButton);
        footer.Children.Add(footerButtons);
        DockPanel.SetDock(footer, Dock.Bottom);
        dashboard.Children.Add(footer);

        var actions = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var refreshButton = new Button { Content = "Refresh", Padding = new Thickness(12, 6, 12, 6) };
        refreshButton.Click += async (_, _) => await RefreshPrintersAsync();
        DockPanel.SetDock(refreshButton, Dock.Right);
        actions.Children.Add(refreshButton);
        actions.Children.Add(new TextBlock { Text = "Shared printers", FontSize = 17, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
        DockPanel.SetDock(actions, Dock.Top);
        dashboard.Children.Add(actions);

        _printerArea = new StackPanel();
        var scrollViewer = new ScrollViewer
        {
            Content = _printerArea,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 12, 0, 0)
        };
        dashboard.Children.Add(scrollViewer);

        _statusLabel = new TextBlock
        {
            Text = _startupError.Length > 0
                ? $"Could not enable Windows startup: {_startupError}"
                : "Ready",
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(_statusLabel, Dock.Bottom);
        dashboard.Children.Add(_statusLabel);

        PageHost.Children.Clear();
        PageHost.Children.Add(dashboard);
        // Not awaited, so the page appears at once and the printer rows fill in after the local
        // printer query returns.
        _ = RenderPrintersAsync();
    }

    private async Task RenderPrintersAsync()
    {
        // Also returns when called after sign-out or session expiry.
        if (_printerArea is null || !_authenticated) return;
        IReadOnlySet<string> installed;
        // The Windows printer query runs on the thread pool; on failure an empty set is used, so
        // no row shows INSTALLED.
        try { installed = await Task.Run(_printers.InstalledPrinters); }
        catch (Exception ex) { installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase); SetStatus(ex.Message); }
        _printerArea.Children.Clear();
        if (_printerRows.Count == 0) { _printerArea.Children.Add(new TextBlock { Text = "No shared printers were found. Use Refresh to check again.", Margin = new Thickness(20) }); return; }
        foreach (var printer in _printerRows)
        {
            // A cloud printer named "Office" maps to the Windows name "Office+SeldeLin"; both
            // checks below use this derived name.
            string windowsName = printer.Name + "+SeldeLin";
            // REMOVE is offered only when the stored mapping equals the derived name exactly
            // (ordinal), and it wins even if the printer is no longer present locally.
            bool installedByUs = _mappings.TryGetValue((_serverId, printer.Name), out var mapped) && string.Equals(mapped, windowsName, StringComparison.Ordinal);
            bool installedAny = installed.Contains(windowsName);
            var row = new DockPanel { LastChildFill = false };
            var item = new Border { Margin = new Thickness(0, 3, 0, 3), Background = Brushes.White, CornerRadius = new CornerRadius(8), BorderBrush = new SolidColorBrush(Color.FromRgb(221, 230, 225)), BorderThickness = new Thickness(1), Child = row };
            // Three cases: recorded by this client gives REMOVE, present locally but not recorded
            // gives a disabled INSTALLED, otherwise SET.
            var buttonText = installedByUs ? "REMOVE" : installedAny ? "INSTALLED" : "SET";
            var button = new Button { Content = buttonText, MinWidth = 100, Padding = new Thickness(12, 7, 12, 7), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12) };
            if (installedByUs) button.Click += async (_, _) => await RemovePrinterAsync(printer.Name, windowsName);
            else if (!installedAny) button.Click += async (_, _) => await InstallPrinterAsync(printer.Name);
            else button.IsEnabled = false;
            DockPanel.SetDock(button, Dock.Right);
            row.Children.Add(button);
            var details = new StackPanel { Margin = new Thickness(12, 10, 12, 10) };
            string title = printer.IsDefault
                ? $"{printer.Name} (Default)"
                : printer.Name;
            details.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold });
            // A locally present printer replaces the cloud status text with the install note.
            string status = installedAny ? "Installed on this computer" : printer.Status;
            details.Children.Add(new TextBlock { Text = $"{_serverName}  •  {status}", Margin = new Thickness(0, 3, 0, 0), Foreground = Brushes.DimGray });
            row.Children.Add(details);
            _printerArea.Children.Add(item);
        }
    }

    /// <summary>
    /// Registers the device again and saves the new token with the current credentials; the token
    /// is returned without being stored in _deviceToken.
    /// </summary>
    private async Task<string> RegisterAndSaveDeviceAsync()
    {
        string token = await _api.RegisterDeviceAsync(_serverId, _password, _deviceId, Environment.MachineName);
        _storage.SaveCredentials(_serverId, _password, token);
        return token;
    }

    private async Task InstallPrinterAsync(string printerName)
    {
        if (_busy) return;
        // An empty token means no successful connect, since only ConnectAsync and
        // RefreshPrintersAsync set it, and sign-out or session expiry empties it.
        if (_deviceToken.Length == 0)
        {
            MessageBox.Show("Reconnect to SeldeLin Cloud before setting a printer.", "Printer setup failed", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        SetBusy(true, $"Registering {printerName} with SeldeLin Cloud...");
        // Declared outside the try so the catch can tell how far setup got and undo only those
        // steps.
        string? ippUri = null, windowsName = null;
        try
        {
            // The cloud registration comes first because the local install needs the IPP URI it
            // returns.
            ippUri = await _api.RegisterIppPrinterAsync(_deviceToken, printerName);
            windowsName = await Task.Run(() => _printers.Install(ippUri, printerName));
            // The mapping is saved to storage and memory before rendering so the row switches to
            // REMOVE.
            _storage.SavePrinterMapping(_serverId, printerName, windowsName);
            _mappings[(_serverId, printerName)] = windowsName;
            await RenderPrintersAsync();
            SetStatus($"Installed {windowsName} using the Microsoft IPP Class Driver");
        }
        catch (Exception ex)
        {
            List<string> cleanupErrors = [];
            // windowsName is non-null only if the local install returned, so a failed install is
            // not removed.
            if (windowsName is not null)
                try { await Task.Run(() => _printers.Remove(windowsName)); } catch (Exception cleanup) { cleanupErrors.Add(cleanup.Message); }
            // The cloud registration is undone whenever it succeeded, even if the failure came
            // later.
            if (ippUri is not null)
                try { await _api.RemoveIppPrinterAsync(_deviceToken, printerName); } catch (Exception cleanup) { cleanupErrors.Add(cleanup.Message); }
            string message = ex.Message;
            // Cleanup failures are appended to the original error, e.g. "Access denied" then
            // "Cleanup also failed: timeout; not found".
            if (cleanupErrors.Count > 0) message += $"{Environment.NewLine}{Environment.NewLine}Cleanup also failed: {string.Join("; ", cleanupErrors)}";
            SetStatus("Printer setup did not complete");
            MessageBox.Show(message, "Printer setup failed", MessageBoxButton.OK, MessageBoxImage.Error);
            // Rerenders so the row reflects whatever state the rollback left.
            await RenderPrintersAsync();
        }
        finally { SetBusy(false); }
    }

    private async Task RemovePrinterAsync(string printerName, string windowsName)
    {
        if (_busy) return;
        // Any answer but Yes, including closing the box, cancels before busy is set.
        if (MessageBox.Show($"Remove '{windowsName}' from Windows?", "Remove printer", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        SetBusy(true, $"Removing {printerName}...");
        try
        {
            // Local removal, then cloud unregistration, then forgetting the mapping: if an earlier
            // step throws, the mapping stays and the row still offers REMOVE for another try.
            await Task.Run(() => _printers.Remove(windowsName));
            await _api.RemoveIppPrinterAsync(_deviceToken, printerName);
            _storage.RemovePrinterMapping(_serverId, printerName);
            _mappings.Remove((_serverId, printerName));
            await RenderPrintersAsync(); SetStatus($"Removed {printerName}");
        }
        catch (Exception ex)
        {
            SetStatus("Printer setup did not complete");
            MessageBox.Show(ex.Message, "Printer setup failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { SetBusy(false); }
    }

    private async Task ShowHistoryAsync()
    {
        // A signed-out call from the tray brings the window up on the sign-in form.
        if (!_authenticated) { Show(); ShowLogin(); return; }
        if (_busy) return;
        SetBusy(true, "Loading print history...");
        try
        {
            var rows = await _api.PrintHistoryAsync(_serverId, _password);
            ShowHistory(rows);
            SetStatus("Ready");
        }
        catch (ApiError ex)
        {
            // Returning inside the try still runs the finally, so busy is cleared after the
            // session is expired.
            if (ex.StatusCode == 401) { ExpireSession(); return; }
            SetStatus($"History unavailable: {ex.Message}");
            MessageBox.Show(ex.Message, "Print History", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Columns bind by property-name strings, so renaming a PrintJob property leaves its column
    /// blank rather than failing to compile.
    /// </summary>
    private void ShowHistory(IReadOnlyList<PrintJob> rows)
    {
        var dialog = new Window { Title = "Print History", Width = 760, Height = 420, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brushes.White };
        var grid = new DataGrid { ItemsSource = rows, AutoGenerateColumns = false, IsReadOnly = true, Margin = new Thickness(12), CanUserAddRows = false };
        grid.Columns.Add(new DataGridTextColumn { Header = "Time", Binding = new System.Windows.Data.Binding("CreatedAt"), Width = 150 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Printer", Binding = new System.Windows.Data.Binding("PrinterName"), Width = 180 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Document", Binding = new System.Windows.Data.Binding("FileName"), Width = 270 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Status", Binding = new System.Windows.Data.Binding("Status"), Width = 120 });
        dialog.Content = grid;
        // Modal, so the main window cannot be used until the history dialog closes.
        dialog.ShowDialog();
    }

    private void ShowSettings()
    {
        var dialog = new Window { Title = "Settings", Width = 420, Height = 180, ResizeMode = ResizeMode.NoResize, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brushes.White };
        var panel = new StackPanel { Margin = new Thickness(20) };
        var autostart = new CheckBox { Content = "Start SeldeLin when I sign in to Windows", IsChecked = _settings.Autostart, Margin = new Thickness(0, 0, 0, 20) };
        panel.Children.Add(autostart);
        var saveButton = new Button { Content = "Save", MinWidth = 80, Padding = new Thickness(12, 6, 12, 6), HorizontalAlignment = HorizontalAlignment.Right };
        saveButton.Click += (_, _) =>
        {
            // The registry is changed first; settings are updated and saved only if that succeeds,
            // and on failure the dialog stays open.
            try
            {
                bool enabled = autostart.IsChecked == true;
                SetAutostart(enabled);
                _settings.Autostart = enabled; _settings.HasAutostart = true;
                _storage.SaveSettings(_settings);
                dialog.DialogResult = true;
                dialog.Close();
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or SecurityException or InvalidOperationException)
            {
                MessageBox.Show(ex.Message, "Settings", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        };
        panel.Children.Add(saveButton);
        dialog.Content = panel;
        dialog.ShowDialog();
    }

    /// <summary>
    /// CreateSubKey opens the Run key or creates it, writable in both cases.
    /// </summary>
    private static void SetAutostart(bool enabled)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(StartupKey, true)
            ?? throw new InvalidOperationException("Could not open the Windows startup settings.");
        if (enabled)
        {
            // Prefers the process path and falls back to the main module's file name before giving
            // up.
            string executable = Environment.ProcessPath
                ?? Process.GetCurrentProcess().MainModule?.FileName
                ?? throw new InvalidOperationException("Could not locate the SeldeLin Client executable.");
            string assemblyPath = Path.Combine(AppContext.BaseDirectory, typeof(MainWindow).Assembly.GetName().Name + ".dll");
            // When run through the dotnet host the command must name the assembly too, e.g.
            // "dotnet.exe" "<app>.dll" --background; otherwise just the executable and the flag.
            string command = executable.EndsWith("dotnet.exe", StringComparison.OrdinalIgnoreCase)
                ? $"\"{executable}\" \"{assemblyPath}\" --background"
                : $"\"{executable}\" --background";
            key.SetValue(AppName, command, RegistryValueKind.String);
        }
        else
        {
            // False means a missing value is not an error, so disabling twice is harmless.
            key.DeleteValue(AppName, false);
        }
        // Deleted on every call, whether enabling or disabling, and ignored when absent.
        key.DeleteValue("NC SeldeLin Client", false);
    }

    /// <summary>
    /// Refused while busy so an in-flight call cannot bring back the session state cleared here.
    /// </summary>
    private void SignOut()
    {
        if (_busy) { MessageBox.Show("Wait for the current SeldeLin operation to finish.", "Sign out", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // Storage is cleared first; if that fails, nothing in memory changes and the user stays
        // signed in.
        try { _storage.ClearCredentials(); }
        catch (InvalidOperationException ex) { MessageBox.Show(ex.Message, "Sign out", MessageBoxButton.OK, MessageBoxImage.Error); return; }
        // Emptying these stops periodic refresh, which requires a server ID and password; the
        // device ID and printer mappings are kept.
        _serverId = ""; _password = ""; _deviceToken = "";
        _authenticated = false; _online = false;
        ShowLogin();
    }

    /// <summary>
    /// Unlike SignOut, a storage failure does not stop the sign-out, and the window is shown so the
    /// user sees the prompt.
    /// </summary>
    private void ExpireSession()
    {
        try { _storage.ClearCredentials(); } catch (InvalidOperationException ex) { SetStatus(ex.Message); }
        _authenticated = false; _online = false;
        _serverId = ""; _password = ""; _deviceToken = "";
        ShowLogin("Your session expired. Sign in again.");
        Show();
    }

    /// <summary>
    /// The tray menu reaches the same actions as the dashboard, so each handler repeats its own
    /// busy and sign-in checks.
    /// </summary>
    private void StartTray()
    {
        var iconPath = IconFilePath();
        var menu = new Forms.ContextMenuStrip();
        AddTrayItem(menu, "Open Dashboard", (_, _) => ShowDashboardWindow());
        AddTrayItem(menu, "Connection Status", (_, _) => ShowConnectionStatus());
        AddTrayItem(menu, "Refresh Printers", async (_, _) => await RefreshPrintersAsync());
        AddTrayItem(menu, "Print History", async (_, _) => await ShowHistoryAsync());
        AddTrayItem(menu, "Settings", (_, _) => ShowSettings());
        menu.Items.Add(new Forms.ToolStripSeparator());
        AddTrayItem(menu, "Exit", (_, _) => ExitApplication());

        _trayIcon = new Forms.NotifyIcon
        {
            Text = AppName,
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(iconPath)
                ?? throw new InvalidOperationException("Could not load the SeldeLin Client tray icon."),
            ContextMenuStrip = menu,
            Visible = true
        };
        _trayIcon.DoubleClick += (_, _) => ShowDashboardWindow();
    }

    /// <summary>
    /// Each call decodes the icon file again rather than sharing an image.
    /// </summary>
    private static StackPanel CreateBrandHeader(double iconSize, double fontSize, Brush foreground, Thickness margin)
    {
        var header = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = margin };
        header.Children.Add(new Image
        {
            Source = LoadHighResolutionIconFrame(),
            Width = iconSize,
            Height = iconSize,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(0, 0, 10, 0)
        });
        header.Children.Add(new TextBlock
        {
            Text = "SeldeLin",
            FontSize = fontSize,
            FontWeight = FontWeights.Bold,
            Foreground = foreground,
            VerticalAlignment = VerticalAlignment.Center
        });
        return header;
    }

    /// <summary>
    /// OnLoad reads the file fully before returning, so the icon file is not held open.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapFrame LoadHighResolutionIconFrame()
    {
        var decoder = new System.Windows.Media.Imaging.IconBitmapDecoder(
            IconFileUri(),
            System.Windows.Media.Imaging.BitmapCreateOptions.None,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        // Picks the frame with the largest pixel area; for 16x16, 32x32 and 256x256 frames,
        // 256x256 (65,536 pixels) wins. First throws if the file has no frames.
        return decoder.Frames.OrderByDescending(frame => frame.PixelWidth * frame.PixelHeight).First();
    }

    private static Uri IconFileUri() => new(IconFilePath(), UriKind.Absolute);

    /// <summary>
    /// Used by the window icon, the brand header and the tray icon, so a missing file fails all
    /// three.
    /// </summary>
    private static string IconFilePath()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "SeldeLin1.ico");
        if (!File.Exists(path)) throw new FileNotFoundException("The SeldeLin Client icon was not installed.", path);
        return path;
    }

    private static void AddTrayItem(Forms.ContextMenuStrip menu, string text, EventHandler handler)
    {
        var item = new Forms.ToolStripMenuItem(text);
        item.Click += handler;
        menu.Items.Add(item);
    }

    private void ShowConnectionStatus()
    {
        // Online takes precedence, then authenticated, so the middle state shows only when signed
        // in but marked offline.
        string state = _online ? "Connected"
            : _authenticated ? "Offline (saved login available)"
            : "Signed out";
        MessageBox.Show(
            $"{state}{Environment.NewLine}Server ID: {(_serverId.Length > 0 ? _serverId : "—")}",
            "Connection Status",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Skips ticks while closing, busy or lacking credentials, so after sign-out the timer runs but
    /// does nothing.
    /// </summary>
    private async Task PeriodicRefreshAsync()
    {
        if (!_closing && _serverId.Length > 0 && _password.Length > 0 && !_busy)
            await RefreshPrintersAsync();
    }

    /// <summary>
    /// Repeats ConnectAsync's cloud calls without the login: a heartbeat, a new device registration
    /// and the printer list, which replaces _printerRows. A 401 expires the session; any other
    /// failure marks the connection offline and keeps the rows.
    /// </summary>
    private async Task RefreshPrintersAsync()
    {
        if (!_authenticated || _busy) return;
        SetBusy(true, "Refreshing printers...");
        try
        {
            await _api.HeartbeatAsync(_serverId, _password, _deviceId, Environment.MachineName);
            string token = await RegisterAndSaveDeviceAsync();
            var printers = await _api.ListPrintersAsync(token);
            _deviceToken = token;
            _printerRows.Clear();
            foreach (var p in printers) _printerRows.Add(new() { Name = p.Name, ServerName = _serverName, Status = p.Status, IsDefault = p.IsDefault });
            _online = true;
            if (_connectionLabel is not null) { _connectionLabel.Text = "Connected"; _connectionLabel.Foreground = GreenBrush; }
            await RenderPrintersAsync();
            SetStatus("Ready");
        }
        catch (ApiError ex) when (ex.StatusCode == 401) { ExpireSession(); }
        catch (Exception ex)
        {
            _online = false;
            if (_connectionLabel is not null) { _connectionLabel.Text = "Disconnected"; _connectionLabel.Foreground = RedBrush; }
            SetStatus(ex.Message);
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Does nothing until SetSingleInstance supplies the instance.
    /// </summary>
    private void PollActivation() { if (!_closing && _singleInstance?.ConsumeActivation() == true) ShowDashboardWindow(); }

    private void ShowDashboardWindow()
    {
        if (_closing) return;
        // Builds a page only when the grid is empty, as after a background start; during a
        // background reconnect this shows the sign-in form with the reconnect message.
        if (PageHost.Children.Count == 0)
        {
            if (_authenticated) ShowDashboard();
            else ShowLogin(_busy ? "Reconnecting to SeldeLin Cloud..." : "");
        }
        Show();
        // Restores from minimized, since OnWindowStateChanged hid the window on minimize.
        WindowState = WindowState.Normal;
        Activate();
    }

    private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // A user close only hides to the tray; the teardown below runs only after ExitApplication
        // sets _closing.
        if (!_closing) { e.Cancel = true; Hide(); return; }
        _api.Dispose();
        _refreshTimer.Stop(); _activationTimer.Stop();
        if (_trayIcon is not null)
        {
            // Hiding the icon before disposing it clears it from the notification area at once.
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
        }
        _singleInstance?.Dispose();
    }

    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        // Minimizing sends the window to the tray instead of the taskbar.
        if (WindowState == WindowState.Minimized) Hide();
    }

    private void ExitApplication()
    {
        // Must be set before Close so OnWindowClosing lets the close go through and disposes
        // resources.
        _closing = true;
        Close();
    }

    /// <summary>
    /// A null status leaves the current status text unchanged.
    /// </summary>
    private void SetBusy(bool busy, string? status = null)
    {
        _busy = busy;
        if (status is not null) SetStatus(status);
    }

    /// <summary>
    /// Does nothing before a dashboard exists, so status messages during sign-in are dropped.
    /// </summary>
    private void SetStatus(string status) { if (_statusLabel is not null) _statusLabel.Text = status; }

    /// <summary>
    /// Until this is called, PollActivation finds no instance and never shows the window.
    /// </summary>
    internal void SetSingleInstance(SingleInstance singleInstance) => _singleInstance = singleInstance;
}
