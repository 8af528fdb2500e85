/*
 * Runs the customer-side window of a remote-support agent and picks one of several start-up paths
 * from the command-line arguments. The maintenance modes install or uninstall the program while
 * the window stays hidden. Admin support mode only offers a quick session. The normal mode loads
 * the device registration, starts the tray icon and device heartbeat, and runs a background update
 * check every six hours. A connect click validates the six-digit code and posts it to the service,
 * then StartSession applies the server's limits and starts a transport that prefers a WebSocket
 * relay and otherwise falls back to polling loops. The shared _client, the session cancellation
 * token and the update-check flag tie these paths together.
 */
using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace IxnoLix.Soforthilfe;

public partial class MainWindow : Window
{
    /// <summary>
    /// Registry subkey paths under the Windows Uninstall and App Paths keys, written by --install
    /// and removed by --uninstall.
    /// </summary>
    private const string UninstallKeyPath =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PRILERENFernwartung";
    private const string AppPathKeyPath =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\PRILEREN-Fernwartung.exe";

    /// <summary>
    /// Created anew on every connect attempt; StartSession dereferences it with ! and attaches the
    /// bearer token, so it must exist before a session starts.
    /// </summary>
    private HttpClient? _client;
    private HttpClient? _deviceClient;
    /// <summary>
    /// Its token is captured once in StartSession and handed to the transport loops, so cancelling
    /// this source ends all of them together.
    /// </summary>
    private CancellationTokenSource? _sessionCancellation;
    private SessionDisplayResolution? _sessionDisplayResolution;
    private CancellationTokenSource? _deviceCancellation;
    private CancellationTokenSource? _updateCancellation;
    private string? _token;
    private DeviceConfiguration? _device;
    private bool _updatingUnattendedAccess;
    private bool _updatingAutoStart;
    private bool _isUnattendedSession;
    private bool _exitRequested;
    private bool _uninstalling;
    private Forms.NotifyIcon? _trayIcon;
    private int _recordingInteraction;
    private long _lastMouseInputError;
    private int _inputBlocked;
    private AdministratorInputSession? _administratorInput;
    private int _administratorRequestPending;
    private long _administratorRequestFinishedAt;
    /// <summary>
    /// Declared volatile so that reads on other threads see the value StartSession assigns for each
    /// session.
    /// </summary>
    private volatile bool _documentationEnabled;
    private int _documentationPromptActive;
    private string? _handledDocumentationRequest;
    private SessionDataChannel? _dataChannel;
    private FileTransferStatusWindow? _fileTransferStatusWindow;
    private SessionPanelWindow? _sessionPanel;
    /// <summary>
    /// Holds 0 or 1 and is changed only through Interlocked.Exchange, so the manual button and the
    /// background loop never run an update check at the same time.
    /// </summary>
    private int _updateCheckActive;
    /// <summary>
    /// Remembers the last version offered to the user, so automatic checks do not ask again about
    /// the same version.
    /// </summary>
    private string? _updateOfferedVersion;
    private readonly bool _adminSupportMode;
    private bool _closingWindow;

    private readonly RemoteCursorOverlay _remoteCursor = new();
    private readonly object _nativeInputGate = new();
    private readonly HashSet<string> _standardButtonsDown = new();
    private readonly HashSet<int> _standardKeysDown = [];
    /// <summary>
    /// The six streaming settings start at these defaults (80 ms frames, 1920x1080, JPEG quality
    /// 75, 2000 ms heartbeat) until StartSession overwrites them with clamped server values.
    /// </summary>
    private int _frameIntervalMs = 80;
    private int _commandPollIntervalMs = 40;
    private int _frameMaxWidth = 1920;
    private int _frameMaxHeight = 1080;
    private int _jpegQuality = 75;
    private int _frameHeartbeatMs = 2000;
    /// <summary>
    /// Bound to EmbeddedChatMessages in the constructor and emptied at the start of every session.
    /// </summary>
    private readonly ObservableCollection<ChatEntry> _chatMessages = new();
    private string[] _connectedTechnicianNames = Array.Empty<string>();

    /// <summary>
    /// Takes a raw pointer to MouseInputEvent, so the project must allow unsafe code; count is the
    /// number of structures and size is the byte size of one.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern unsafe uint SendInput(
        uint count,
        MouseInputEvent* input,
        int size);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint window, out WindowBounds bounds);

    [DllImport("user32.dll")]
    internal static extern bool SetWindowPos(
        nint window,
        nint insertAfter,
        int x,
        int y,
        int width,
        int height,
        uint flags);

    [DllImport("user32.dll")]
    private static extern nuint GetMessageExtraInfo();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(
        nint window,
        out uint processId);

    /// <summary>
    /// These three declarations return SafeHandle types, so the process and token handles are
    /// closed when the wrappers are disposed.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern Microsoft.Win32.SafeHandles.SafeProcessHandle OpenProcess(
        uint access,
        bool inheritHandle,
        uint processId);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(
        Microsoft.Win32.SafeHandles.SafeProcessHandle process,
        uint access,
        out Microsoft.Win32.SafeHandles.SafeAccessTokenHandle token);

    /// <summary>
    /// The value is received as a single int, so this declaration only suits information classes
    /// whose result fits in four bytes.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(
        Microsoft.Win32.SafeHandles.SafeAccessTokenHandle token,
        int infoClass,
        out int value,
        int size,
        out int returnedSize);

    [DllImport("user32.dll")]
    private static extern void keybd_event(
        byte virtualKey,
        byte scanCode,
        uint flags,
        nuint extraInfo);

    /// <summary>
    /// Any device context obtained from GetDC must be returned through ReleaseDC with the same
    /// window handle.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint GetDC(nint hwnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hwnd, nint hdc);

    [DllImport("gdi32.dll")]
    private static extern int GetDeviceCaps(nint hdc, int index);

    /// <summary>
    /// SetLastError is enabled so a failure code can be read through Marshal.GetLastWin32Error
    /// right after a call fails.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(
        string existingFileName,
        string newFileName,
        int flags);

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(
        uint eventId,
        uint flags,
        nint item1,
        nint item2);

    /// <summary>
    /// Base address for every relative API path, such as api/remote/agent/connect; the environment
    /// variable PRILEREN_SERVICE_URL points it at another service.
    /// </summary>
    private static readonly Uri ServiceUri =
        Environment.GetEnvironmentVariable("PRILEREN_SERVICE_URL") is { Length: > 0 } serviceUrl
            ? new Uri(serviceUrl, UriKind.Absolute) :
        new("https://help.prileren.example/");

    /// <summary>
    /// Fixed per-user install location under LocalApplicationData; WaitForProcessExitAsync compares
    /// a process's module path against it before waiting on or ending that process.
    /// </summary>
    private static readonly string InstalledExecutable =
        Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "PRILEREN-Soforthilfe",
            "PRILEREN-Fernwartung.exe");

    /// <summary>
    /// Shown to the user in the install-failure message so the log can be found.
    /// </summary>
    private static readonly string MaintenanceLogPath =
        Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "PRILEREN-Soforthilfe",
            "logs",
            "maintenance.log");

    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching when reading server
    /// JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The parameterless constructor always opens the normal, non-admin window.
    /// </summary>
    public MainWindow()
        : this(false)
    {
    }

    internal MainWindow(bool adminSupportMode)
    {
        _adminSupportMode = adminSupportMode;
        InitializeComponent();
        // This can only run after InitializeComponent, because the named XAML element does not
        // exist before then.
        EmbeddedChatMessages.ItemsSource = _chatMessages;
    }

    private static HttpClient CreateHttpClient()
    {
        // Each call builds its own handler. The connect timeout of 8 s is shorter than the overall
        // 15 s request timeout, cookies are disabled, and pooled connections are recycled after 10
        // minutes so DNS changes are picked up.
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(8),
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
            EnableMultipleHttp2Connections = true,
            UseCookies = false
        };
        return new HttpClient(handler)
        {
            BaseAddress = ServiceUri,
            Timeout = TimeSpan.FromSeconds(15),
            DefaultRequestVersion = HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };
    }

    private async void Window_Loaded(
        object sender,
        RoutedEventArgs e)
    {
        FitWindowToWorkingArea();
        // ToString(3) yields major.minor.build, for example 2.1.4; "2.0.0" is shown only when the
        // assembly has no version.
        var version = Assembly
            .GetExecutingAssembly()
            .GetName()
            .Version?
            .ToString(3) ?? "2.0.0";
        VersionText.Text = $"Version {version}";

        var arguments = Environment.GetCommandLineArgs()
            .Skip(1)
            .ToArray();
        // The branches are checked in order: --install, --uninstall, the code from the file name,
        // admin mode, and then the device setup; the maintenance and admin paths return early, so
        // they never start the update loop.
        if (arguments.Contains(
            "--install",
            StringComparer.OrdinalIgnoreCase))
        {
            Hide();
            ShowInTaskbar = false;

            try
            {
                WriteMaintenanceLog(
                    $"Installation von Version {CustomerUpdateManager.CurrentVersion} gestartet.");
                // With arguments "--install --wait-pid 4321", waitIndex points at the switch and
                // 4321 is awaited before installing; a missing or non-numeric value skips the
                // wait.
                var waitIndex = Array.FindIndex(
                    arguments,
                    argument => string.Equals(
                        argument,
                        "--wait-pid",
                        StringComparison.OrdinalIgnoreCase));
                if (waitIndex >= 0 &&
                    waitIndex + 1 < arguments.Length &&
                    int.TryParse(arguments[waitIndex + 1], out var parentProcessId))
                {
                    await WaitForProcessExitAsync(parentProcessId);
                }
                await InstallCurrentExecutableAsync();
            }
            catch (Exception ex)
            {
                WriteMaintenanceLog("Installation fehlgeschlagen.", ex);
                MessageBox.Show(
                    "Das Update konnte nicht vollständig installiert werden.\n\n" +
                    ex.Message +
                    "\n\nProtokoll: " + MaintenanceLogPath,
                    "PRILEREN Fernwartung – Update fehlgeschlagen",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Install failures end the process with exit code -1; a successful install simply
                // returns from this handler.
                _exitRequested = true;
                Application.Current.Shutdown(-1);
            }
            return;
        }

        if (arguments.Contains(
            "--uninstall",
            StringComparer.OrdinalIgnoreCase))
        {
            Hide();
            ShowInTaskbar = false;
            await UninstallCurrentExecutableAsync();
            return;
        }

        // Environment.ProcessPath can be null, which becomes an empty string here and so never
        // matches.
        var currentFileName = Path.GetFileNameWithoutExtension(
            Environment.ProcessPath ?? string.Empty);
        // The pattern is not anchored, so six digits right after the prefix match wherever the
        // prefix appears; with more digits only the first six are taken.
        var namedMatch = System.Text.RegularExpressions.Regex.Match(
            currentFileName,
            @"PRILEREN-Soforthilfe-(\d{6})",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        if (namedMatch.Success)
        {
            // A file name whose pattern part ends in 123456 fills the box with "123 456";
            // ConnectButton_Click strips the space again.
            SupportCode.Text = namedMatch.Groups[1].Value.Insert(3, " ");
            SetStatus(
                "Supportcode wurde übernommen. Bitte Verbindung freigeben.",
                false);
        }

        // Admin mode hides the persistent-access and update controls and returns before the device
        // configuration, tray icon, heartbeat and update loop are touched.
        if (_adminSupportMode)
        {
            Title = "PRILEREN Fernwartung – Admin-Soforthilfe";
            AdminSupportButton.Visibility = Visibility.Collapsed;
            DeviceSecurityNavigationButton.Visibility = Visibility.Collapsed;
            UpdateCheckButton.Visibility = Visibility.Collapsed;
            PersistentAccessPanel.Visibility = Visibility.Collapsed;
            Grid.SetColumnSpan(QuickSupportPanel, 3);
            QuickSupportPanel.MaxWidth = 540;
            SetStatus(
                "Admin-Soforthilfe bereit. Bitte geben Sie die Sitzung mit dem Supportcode frei.",
                false);
            return;
        }

        // A null result means the device is not registered, so no tray icon or heartbeat starts
        // and --background is ignored, leaving the window visible.
        _device = LoadDeviceConfiguration();
        UpdateInstallationView();

        if (arguments.Contains(
            "--repair-registration",
            StringComparer.OrdinalIgnoreCase))
        {
            // Awaited before the _device check, so the repair finishes before the tray icon and
            // heartbeat start.
            await RepairRegistrationAsync();
        }

        if (_device is not null)
        {
            InitializeTrayIcon();
            StartDeviceHeartbeat();

            var startInBackground = arguments.Contains(
                "--background",
                StringComparer.OrdinalIgnoreCase);
            if (startInBackground)
            {
                Hide();
                ShowInTaskbar = false;
            }
        }

        // The loop runs on the thread pool and checks right away; the source is kept in a field so
        // the loop can be cancelled.
        _updateCancellation = new CancellationTokenSource();
        _ = Task.Run(() => UpdateCheckLoopAsync(_updateCancellation.Token));
    }

    /// <summary>
    /// Does nothing for a non-positive PID or for this process's own PID.
    /// </summary>
    private static async Task WaitForProcessExitAsync(int processId)
    {
        if (processId <= 0 || processId == Environment.ProcessId)
        {
            return;
        }

        try
        {
            // Reading MainModule can throw Win32Exception when access is denied; that is logged
            // below, and an ArgumentException from an exited PID is ignored.
            using var process = Process.GetProcessById(processId);
            var fileName = process.MainModule?.FileName;
            // Only a process whose main module is the installed executable is waited on or killed;
            // any other PID is logged and left alone.
            if (string.IsNullOrWhiteSpace(fileName) ||
                !string.Equals(
                    Path.GetFullPath(fileName),
                    Path.GetFullPath(InstalledExecutable),
                    StringComparison.OrdinalIgnoreCase))
            {
                WriteMaintenanceLog(
                    $"Warte-PID {processId} gehört nicht zur installierten PRILEREN-Anwendung und wird nicht beendet.");
                return;
            }
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                WriteMaintenanceLog($"PRILEREN-Prozess {processId} reagiert nach 30 Sekunden noch; nur diese PID wird beendet.");
                if (!process.HasExited)
                {
                    // Kill(false) ends only this process and not its child processes. If it still
                    // runs 5 s later, the second cancellation reaches the outer handler and is
                    // logged.
                    process.Kill(false);
                }
                using var killTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await process.WaitForExitAsync(killTimeout.Token);
            }
        }
        catch (ArgumentException)
        {
            // Prozess existiert nicht mehr.
        }
        catch (OperationCanceledException cancellationError)
        {
            WriteMaintenanceLog($"PRILEREN-Prozess {processId} konnte nicht rechtzeitig beendet werden.", cancellationError);
        }
        catch (Win32Exception ex)
        {
            WriteMaintenanceLog($"PRILEREN-Prozess {processId} konnte nicht geprüft werden.", ex);
        }
    }

    // The maintenance modes of the main window and their log. --install copies the running executable
    // to the fixed per-user location, registers it under HKCU (Uninstall and App Paths entries), starts
    // the installed copy and ends this process. --uninstall asks once, removes those entries and the
    // auto-start value and deletes the installed files; a file still in use is left to Windows to
    // delete at the next restart. The log never throws, so every path can write to it.

    private const int MoveFileDelayUntilReboot = 4;
    /// <summary>
    /// SHCNE_ASSOCCHANGED with SHCNF_IDLIST: the shell reloads its program entries and icons.
    /// </summary>
    private const uint ShellAssociationsChanged = 0x08000000;
    private const uint ShellIdList = 0;

    private static void WriteMaintenanceLog(string message, Exception? error = null)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MaintenanceLogPath)!);
            File.AppendAllText(
                MaintenanceLogPath,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}" +
                (error is null ? "" : $" {error.GetType().Name}: {error.Message}") +
                Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Without a writable log the maintenance still goes on.
        }
    }

    private async Task InstallCurrentExecutableAsync()
    {
        var folder = Path.GetDirectoryName(InstalledExecutable)!;
        Directory.CreateDirectory(folder);
        // The previous version may hold its file for a moment after its process has ended.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                File.Copy(Environment.ProcessPath!, InstalledExecutable, true);
                break;
            }
            catch (Exception ex) when (
                attempt < 10 &&
                ex is IOException or UnauthorizedAccessException)
            {
                WriteMaintenanceLog($"Kopieren fehlgeschlagen (Versuch {attempt}), neuer Versuch.", ex);
                await Task.Delay(1000);
            }
        }

        using (var uninstall = Registry.CurrentUser.CreateSubKey(UninstallKeyPath))
        {
            uninstall.SetValue("DisplayName", "PRILEREN Fernwartung");
            uninstall.SetValue("DisplayVersion", CustomerUpdateManager.CurrentVersion);
            uninstall.SetValue("Publisher", "PRILEREN Service");
            uninstall.SetValue("InstallLocation", folder);
            uninstall.SetValue("DisplayIcon", InstalledExecutable);
            uninstall.SetValue("UninstallString", $"\"{InstalledExecutable}\" --uninstall");
        }
        using (var appPath = Registry.CurrentUser.CreateSubKey(AppPathKeyPath))
        {
            appPath.SetValue(string.Empty, InstalledExecutable);
            appPath.SetValue("Path", folder);
        }
        SHChangeNotify(ShellAssociationsChanged, ShellIdList, 0, 0);
        WriteMaintenanceLog($"Version {CustomerUpdateManager.CurrentVersion} nach {InstalledExecutable} installiert.");

        // A registered device goes on in the background, as it does after an automatic start.
        Process.Start(
            InstalledExecutable,
            LoadDeviceConfiguration() is null ? [] : ["--background"]).Dispose();
        _exitRequested = true;
        Application.Current.Shutdown();
    }

    private Task UninstallCurrentExecutableAsync()
    {
        _uninstalling = true;
        if (MessageBox.Show(
            "Soll PRILEREN Fernwartung von diesem Computer entfernt werden?",
            "PRILEREN Fernwartung – Deinstallation",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            _exitRequested = true;
            Application.Current.Shutdown();
            return Task.CompletedTask;
        }

        WriteMaintenanceLog("Deinstallation gestartet.");
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKeyPath, false);
        Registry.CurrentUser.DeleteSubKeyTree(AppPathKeyPath, false);
        using (var run = Registry.CurrentUser.OpenSubKey(AutoStartKeyPath, true))
        {
            run?.DeleteValue(AutoStartValueName, false);
        }

        // The logs folder stays, so the log can still be read afterwards.
        var folder = Path.GetDirectoryName(InstalledExecutable)!;
        foreach (var file in Directory.Exists(folder) ? Directory.GetFiles(folder) : [])
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The running executable cannot be deleted; Windows removes it at the next start.
                if (!MoveFileEx(file, null!, MoveFileDelayUntilReboot))
                {
                    WriteMaintenanceLog(
                        $"{file} konnte nicht zum Löschen beim Neustart vorgemerkt werden (Fehler {Marshal.GetLastWin32Error()}).",
                        ex);
                }
            }
        }
        SHChangeNotify(ShellAssociationsChanged, ShellIdList, 0, 0);
        WriteMaintenanceLog("Deinstallation abgeschlossen.");

        MessageBox.Show(
            "PRILEREN Fernwartung wurde von diesem Computer entfernt.",
            "PRILEREN Fernwartung – Deinstallation",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        _exitRequested = true;
        Application.Current.Shutdown();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The designed size can exceed a small screen; the window then takes the working area and
    /// stays inside it.
    /// </summary>
    private void FitWindowToWorkingArea()
    {
        var area = SystemParameters.WorkArea;
        Width = Math.Min(Width, area.Width);
        Height = Math.Min(Height, area.Height);
        Left = Math.Clamp(Left, area.Left, area.Right - Width);
        Top = Math.Clamp(Top, area.Top, area.Bottom - Height);
    }

    // The registered device behind the persistent access panel. device.json, left in ProgramData by a
    // technician's deployment, holds the device id and its token. With it the window keeps a tray icon
    // and posts a device heartbeat every 30 seconds; the answer sets the tray text, the unattended
    // access box and may carry a pending request, which is accepted and becomes an unattended session
    // when none runs. The panel's boxes and button post their changes with the device token; the
    // auto-start box writes the HKCU Run value instead.

    /// <summary>HKCU Run key and value name of the auto-start entry (also removed by uninstall).</summary>
    private const string AutoStartKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AutoStartValueName = "PRILEREN-Fernwartung";

    /// <summary>
    /// Beside the Updates folder that CustomerUpdateManager uses.
    /// </summary>
    private static readonly string DeviceConfigurationPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "PRILEREN Service",
        "Fernwartung",
        "device.json");

    private static DeviceConfiguration? LoadDeviceConfiguration()
    {
        try
        {
            var device = JsonSerializer.Deserialize<DeviceConfiguration>(
                File.ReadAllText(DeviceConfigurationPath),
                JsonOptions);
            return device is { DeviceId.Length: > 0, Token.Length: > 0 } ? device : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private void UpdateInstallationView()
    {
        var registered = _device is not null;
        InstallationStatusText.Text =
            (File.Exists(InstalledExecutable)
                ? "PRILEREN Fernwartung ist auf diesem Computer installiert. "
                : "PRILEREN Fernwartung ist auf diesem Computer nicht installiert. ") +
            (registered
                ? "Das Gerät ist für den Dauerzugriff registriert."
                : "Das Gerät ist nicht für den Dauerzugriff registriert; das richtet Ihr Techniker ein.");
        UnattendedAccessCheckBox.IsEnabled = registered;
        AutoStartCheckBox.IsEnabled = registered;
        ResetPasswordButton.IsEnabled = registered;

        _updatingAutoStart = true;
        using (var run = Registry.CurrentUser.OpenSubKey(AutoStartKeyPath))
        {
            AutoStartCheckBox.IsChecked = run?.GetValue(AutoStartValueName) is not null;
        }
        _updatingAutoStart = false;
    }

    private async Task RepairRegistrationAsync()
    {
        if (_device is null)
        {
            SetStatus("Keine Geräteregistrierung gefunden – bitte wenden Sie sich an Ihren Techniker.", true);
            return;
        }

        try
        {
            using var client = CreateDeviceClient();
            var repaired = await PostDeviceAsync<DeviceConfiguration>(
                client,
                "api/remote/device/register",
                DeviceReport(_device.DeviceId));
            if (repaired is not { DeviceId.Length: > 0, Token.Length: > 0 })
            {
                throw new InvalidOperationException("Ungültige Serverantwort.");
            }
            File.WriteAllText(DeviceConfigurationPath, JsonSerializer.Serialize(repaired, JsonOptions));
            _device = LoadDeviceConfiguration();
            UpdateInstallationView();
            SetStatus("Die Geräteregistrierung wurde repariert.", false);
        }
        catch (Exception ex)
        {
            SetStatus("Die Geräteregistrierung konnte nicht repariert werden: " + ex.Message, true);
        }
    }

    private void InitializeTrayIcon()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Öffnen", null, (_, _) => RestoreMainWindow());
        menu.Items.Add("Beenden", null, (_, _) =>
        {
            _exitRequested = true;
            Close();
        });
        _trayIcon = new Forms.NotifyIcon
        {
            Icon = Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
            Text = "PRILEREN Fernwartung",
            ContextMenuStrip = menu,
            Visible = true
        };
        _trayIcon.DoubleClick += (_, _) => RestoreMainWindow();
    }

    private void StartDeviceHeartbeat()
    {
        var client = CreateDeviceClient();
        _deviceClient = client;
        _deviceCancellation = new CancellationTokenSource();
        var cancellationToken = _deviceCancellation.Token;
        var deviceId = _device!.DeviceId;

        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    DeviceHeartbeatResponse? heartbeat = null;
                    ConnectionResponse? connection = null;
                    try
                    {
                        heartbeat = await PostDeviceAsync<DeviceHeartbeatResponse>(
                            client,
                            "api/remote/device/heartbeat",
                            DeviceReport(deviceId),
                            cancellationToken);
                        // EndSession sets _sessionCancellation back to null.
                        if (!string.IsNullOrEmpty(heartbeat.PendingRequestId) && _sessionCancellation is null)
                        {
                            connection = await PostDeviceAsync<ConnectionResponse>(
                                client,
                                $"api/remote/device/requests/{heartbeat.PendingRequestId}/accept",
                                null,
                                cancellationToken);
                        }
                    }
                    catch (Exception) when (!cancellationToken.IsCancellationRequested)
                    {
                        // Shown as offline; the next heartbeat tries again.
                    }

                    await Dispatcher.InvokeAsync(() =>
                    {
                        _trayIcon!.Text = heartbeat?.Online == true
                            ? "PRILEREN Fernwartung – online"
                            : "PRILEREN Fernwartung – offline";
                        if (heartbeat is not null)
                        {
                            ShowUnattendedAccess(heartbeat.UnattendedEnabled);
                        }
                        if (connection is not null)
                        {
                            _client?.Dispose();
                            _client = CreateHttpClient();
                            StartSession(connection, true);
                        }
                    });
                    await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The window is closing.
            }
        });
    }

    private async void UnattendedAccessCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_updatingUnattendedAccess)
        {
            return;
        }

        var enabled = UnattendedAccessCheckBox.IsChecked == true;
        try
        {
            var state = await PostDeviceAsync<DeviceHeartbeatResponse>(
                _deviceClient!,
                "api/remote/device/unattended",
                new { enabled });
            ShowUnattendedAccess(state.UnattendedEnabled);
        }
        catch (Exception ex)
        {
            ShowUnattendedAccess(!enabled);
            MessageBox.Show(
                this,
                "Der unbeaufsichtigte Zugriff konnte nicht geändert werden.\n\n" + ex.Message,
                "PRILEREN Fernwartung",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void AutoStartCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_updatingAutoStart)
        {
            return;
        }

        using var run = Registry.CurrentUser.CreateSubKey(AutoStartKeyPath);
        if (AutoStartCheckBox.IsChecked == true)
        {
            run.SetValue(AutoStartValueName, $"\"{InstalledExecutable}\" --background");
        }
        else
        {
            run.DeleteValue(AutoStartValueName, false);
        }
    }

    private async void ResetPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var reset = await PostDeviceAsync<PasswordResetResponse>(
                _deviceClient!,
                "api/remote/device/password",
                null);
            MessageBox.Show(
                this,
                "Das neue Zugangspasswort lautet:\n\n" + reset.AccessPassword +
                "\n\nBitte geben Sie es nur an autorisierte Techniker weiter.",
                "PRILEREN Fernwartung – Zugangspasswort",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "Das Zugangspasswort konnte nicht erneuert werden.\n\n" + ex.Message,
                "PRILEREN Fernwartung",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void DeviceSecurityNavigationButton_Click(object sender, RoutedEventArgs e)
    {
        PersistentAccessPanel.BringIntoView();
    }

    /// <summary>
    /// Sets the box without posting the change back to the service.
    /// </summary>
    private void ShowUnattendedAccess(bool enabled)
    {
        _updatingUnattendedAccess = true;
        UnattendedAccessCheckBox.IsChecked = enabled;
        _updatingUnattendedAccess = false;
    }

    /// <summary>
    /// The body of the device heartbeat and of the registration repair.
    /// </summary>
    private static object DeviceReport(string deviceId) => new
    {
        deviceId,
        version = CustomerUpdateManager.CurrentVersion,
        machineName = Environment.MachineName
    };

    private HttpClient CreateDeviceClient()
    {
        var client = CreateHttpClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _device!.Token);
        return client;
    }

    /// <summary>
    /// Posts body as JSON (nothing when null) and reads the answer; a failure status throws.
    /// </summary>
    private static async Task<T> PostDeviceAsync<T>(
        HttpClient client,
        string path,
        object? body,
        CancellationToken cancellationToken = default)
    {
        using var response = body is null
            ? await client.PostAsync(path, null, cancellationToken)
            : await client.PostAsJsonAsync(path, body, JsonOptions, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("Ungültige Serverantwort.");
    }

    /// <summary>
    /// CheckForUpdateAsync catches its own errors, so one failed check does not stop the six-hour
    /// cycle; a cancellation during the delay ends the loop.
    /// </summary>
    private async Task UpdateCheckLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            await CheckForUpdateAsync(false, cancellationToken);
            try
            {
                await Task.Delay(TimeSpan.FromHours(6), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async void UpdateCheck_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Uses CancellationToken.None, so cancelling the background loop never cancels a manual
        // check or its download.
        await CheckForUpdateAsync(true, CancellationToken.None);
    }

    /// <summary>
    /// May run on a pool thread, so every control access goes through Dispatcher.InvokeAsync. A
    /// call made while another check is active returns at once without changing the UI.
    /// </summary>
    private async Task CheckForUpdateAsync(
        bool manual,
        CancellationToken cancellationToken)
    {
        if (Interlocked.Exchange(ref _updateCheckActive, 1) != 0)
        {
            return;
        }

        try
        {
            await Dispatcher.InvokeAsync(() =>
            {
                UpdateCheckButton.IsEnabled = false;
                UpdateStatusText.Text = "Update wird geprüft …";
            });

            var manifest = await CustomerUpdateManager.GetManifestAsync(
                cancellationToken);
            if (!await CustomerUpdateManager.IsUpdateAvailableAsync(
                manifest,
                cancellationToken))
            {
                await Dispatcher.InvokeAsync(() =>
                    UpdateStatusText.Text =
                        $"Version {CustomerUpdateManager.CurrentVersion} ist aktuell.");
                return;
            }

            // An automatic check only shows the status for a version already offered, but a manual
            // check always asks. If 2.1.0 was declined, the next six-hourly check returns here, while
            // a button click shows the prompt again.
            if (!manual &&
                string.Equals(
                    _updateOfferedVersion,
                    manifest.Version,
                    StringComparison.OrdinalIgnoreCase))
            {
                await Dispatcher.InvokeAsync(() =>
                    UpdateStatusText.Text =
                        $"Version {manifest.Version} ist verfügbar.");
                return;
            }
            _updateOfferedVersion = manifest.Version;

            var answer = await Dispatcher.InvokeAsync(() =>
                MessageBox.Show(
                    this,
                    $"Die neue PRILEREN-Fernwartung Version {manifest.Version} ist verfügbar.\n\n" +
                    "Das Update wird ausschließlich von help.prileren.example geladen und vor der Installation mit SHA-256 geprüft.\n\n" +
                    "Update jetzt installieren?",
                    "PRILEREN-Fernwartung – Update verfügbar",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.Yes));
            if (answer != MessageBoxResult.Yes)
            {
                await Dispatcher.InvokeAsync(() =>
                    UpdateStatusText.Text =
                        $"Version {manifest.Version} ist verfügbar.");
                return;
            }

            // The progress callback may run on a pool thread, so it posts the text update to the
            // dispatcher without awaiting it.
            var progress = new Progress<int>(percentage =>
                _ = Dispatcher.InvokeAsync(() =>
                    UpdateStatusText.Text =
                        $"Update {manifest.Version} wird geladen … {percentage}%"));
            var updateExecutable = await CustomerUpdateManager.DownloadAsync(
                manifest,
                progress,
                cancellationToken);

            // Starting the update and shutting down happen in one dispatcher call; the second
            // argument tells StartUpdate whether a device registration exists.
            await Dispatcher.InvokeAsync(() =>
            {
                UpdateStatusText.Text = "Update wird gestartet …";
                CustomerUpdateManager.StartUpdate(
                    updateExecutable,
                    _device is not null);
                _exitRequested = true;
                Application.Current.Shutdown();
            });
        }
        catch (OperationCanceledException) when (
            cancellationToken.IsCancellationRequested)
        {
            // Beendete Anwendung/Hintergrundprüfung.
        }
        catch (Win32Exception update) when (update.NativeErrorCode == 1223)
        {
            await Dispatcher.InvokeAsync(() =>
                UpdateStatusText.Text = "Update wurde abgebrochen.");
        }
        catch (Exception ex)
        {
            await Dispatcher.InvokeAsync(() =>
                UpdateStatusText.Text =
                    "Updateprüfung fehlgeschlagen: " + ex.Message);
        }
        finally
        {
            // The flag is cleared before the button is re-enabled; the dispatcher call can fail
            // once the application is shutting down, which is ignored.
            Interlocked.Exchange(ref _updateCheckActive, 0);
            try
            {
                await Dispatcher.InvokeAsync(() =>
                    UpdateCheckButton.IsEnabled = true);
            }
            catch
            {
                // Programm wird bereits beendet.
            }
        }
    }

    private async void ConnectButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Spaces are removed first, so both "123 456" and "123456" pass the six-digit check.
        var code = SupportCode.Text.Replace(" ", "").Trim();
        if (code.Length != 6 || !code.All(char.IsDigit))
        {
            SetStatus("Bitte einen gültigen sechsstelligen Supportcode eingeben.", true);
            return;
        }

        // The button is re-enabled only on failure; on success StartSession collapses it.
        ConnectButton.IsEnabled = false;
        SetStatus("Verbindung wird sicher aufgebaut …", false);

        try
        {
            _client?.Dispose();
            _client = CreateHttpClient();

            var response = await _client.PostAsJsonAsync(
                "api/remote/agent/connect",
                new { code });
            var responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // Status 429 gets a fixed message. Other failures show the server's error field,
                // or a generic text, and a body that is not JSON makes the deserializer throw,
                // whose message the catch below displays.
                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    throw new InvalidOperationException(
                        "Zu viele Versuche. Bitte 15 Sekunden warten und erneut freigeben.");
                }

                var apiError = JsonSerializer.Deserialize<ApiError>(
                    responseContent,
                    JsonOptions);
                throw new InvalidOperationException(
                    apiError?.Error ?? "Verbindung fehlgeschlagen.");
            }

            // A body of literal null deserializes to null and is reported as an invalid server
            // response.
            var connection = JsonSerializer.Deserialize<ConnectionResponse>(
                responseContent,
                JsonOptions)
                ?? throw new InvalidOperationException("Ungültige Serverantwort.");

            StartSession(connection, false);
        }
        catch (Exception ex)
        {
            ConnectButton.IsEnabled = true;
            SetStatus(ex.Message, true);
        }
    }

    /// <summary>
    /// Must run on the UI thread because it updates controls. It resets the per-session state
    /// before anything is sent, so chat, input errors and documentation requests never carry over
    /// from the previous session.
    /// </summary>
    private void StartSession(
        ConnectionResponse connection,
        bool unattended)
    {
        _chatMessages.Clear();
        _lastMouseInputError = 0;
        UpdateInputNotice(null);
        UpdateConnectedTechnicians(connection.TechnicianNames);
        _token = connection.Token;
        _isUnattendedSession = unattended;
        // Server values are clamped to fixed ranges: an interval of 0 becomes 50 ms, a JPEG
        // quality of 100 becomes 90, and a width of 7680 becomes 3840.
        _frameIntervalMs = Math.Clamp(connection.FrameIntervalMs, 50, 2000);
        _commandPollIntervalMs = Math.Clamp(connection.CommandPollIntervalMs, 25, 500);
        _frameMaxWidth = Math.Clamp(connection.FrameMaxWidth, 960, 3840);
        _frameMaxHeight = Math.Clamp(connection.FrameMaxHeight, 540, 2160);
        _jpegQuality = Math.Clamp(connection.JpegQuality, 35, 90);
        _frameHeartbeatMs = Math.Clamp(connection.FrameHeartbeatMs, 1000, 10000);
        _documentationEnabled = connection.DocumentationEnabled;
        _handledDocumentationRequest = null;
        _client!.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Bearer",
                _token);

        _sessionCancellation = new CancellationTokenSource();
        var displayResolution = new SessionDisplayResolution(
            message => WriteMaintenanceLog(message));
        _sessionDisplayResolution = displayResolution;
        _administratorRequestFinishedAt = 0;
        UpdateAdministratorButton(IsAdministrator() ? "active" : "standard");
        // The token is captured before Task.Run, so the transport stays bound to this session's
        // source even if the field is replaced later.
        var cancellationToken = _sessionCancellation.Token;
        SupportCode.IsEnabled = false;
        ConnectButton.Visibility = Visibility.Collapsed;
        StopButton.Visibility = Visibility.Visible;
        DocumentationNotice.Visibility = _documentationEnabled
            ? Visibility.Visible
            : Visibility.Collapsed;
        DataTransferNotice.Visibility = Visibility.Collapsed;
        SetStatus(
            unattended
                ? "● Dauerzugriff aktiv – eine autorisierte Techniker-Sitzung ist verbunden."
                : "● Fernwartung aktiv – der Techniker kann Ihren Bildschirm sehen.",
            false);
        ShowSessionPanel();
        WindowState = WindowState.Minimized;

        _ = Task.Run(
            () => RunPreferredTransportAsync(
                connection,
                displayResolution,
                cancellationToken));
    }

    // Runs the visible side of a support session in the main window: the status text, the topmost
    // session panel with its technician list and input notice, the chat window and the embedded chat
    // list, and the end of a session, which stops the transport, gives back held input, display
    // resolutions and the administrator helper, and resets the controls StartSession changed. Members
    // that transport loops call marshal themselves to the UI thread. Closing the window only hides it
    // while a tray icon runs, unless an exit was requested; the admin support button starts this
    // executable again with administrator rights.

    /// <summary>
    /// Only one chat window at a time; its Closed event clears the field, so the next message or
    /// chat click creates a new one.
    /// </summary>
    private ChatWindow? _chatWindow;

    /// <summary>
    /// Returns true when the caller is not on the UI thread; the action is then posted there and
    /// the caller returns.
    /// </summary>
    private bool DeferToUiThread(Action action)
    {
        if (Dispatcher.CheckAccess())
        {
            return false;
        }

        _ = Dispatcher.InvokeAsync(action);
        return true;
    }

    /// <summary>Any thread.</summary>
    private void SetStatus(string text, bool error)
    {
        if (DeferToUiThread(() => SetStatus(text, error)))
        {
            return;
        }

        StatusText.Text = text;
        StatusText.Foreground = error ? Brushes.Firebrick : SystemColors.ControlTextBrush;
    }

    /// <summary>Any thread.</summary>
    private void UpdateConnectedTechnicians(IReadOnlyList<string>? names)
    {
        if (DeferToUiThread(() => UpdateConnectedTechnicians(names)))
        {
            return;
        }

        _connectedTechnicianNames = names?.ToArray() ?? [];
        _sessionPanel?.UpdateTechnicians(_connectedTechnicianNames);
    }

    /// <summary>Any thread.</summary>
    private void UpdateInputNotice(string? notice)
    {
        if (DeferToUiThread(() => UpdateInputNotice(notice)))
        {
            return;
        }

        _sessionPanel?.SetInputNotice(notice);
    }

    private void ShowSessionPanel()
    {
        _sessionPanel = new SessionPanelWindow(
            RestoreMainWindow,
            () => OpenChatWindow().Activate(),
            () =>
            {
                // Set before showing, so RestoreMainWindow leaves the state alone.
                WindowState = WindowState.Maximized;
                RestoreMainWindow();
            },
            () => EndSession(true));
        _sessionPanel.UpdateTechnicians(_connectedTechnicianNames);
        _sessionPanel.Show();
    }

    /// <summary>
    /// Has no owner, because StartSession minimizes the main window and an owned window would be
    /// hidden with it.
    /// </summary>
    private ChatWindow OpenChatWindow()
    {
        if (_chatWindow is null)
        {
            _chatWindow = new ChatWindow(SendChatMessageAsync);
            _chatWindow.Closed += (_, _) => _chatWindow = null;
            _chatWindow.Show();
        }

        return _chatWindow;
    }

    /// <summary>
    /// The chat window's send delegate; it runs on the UI thread, so the embedded list is updated
    /// after the await. A failure reaches the chat window, which keeps the text.
    /// </summary>
    private async Task SendChatMessageAsync(string text, CancellationToken cancellationToken)
    {
        using var response = await _client!.PostAsJsonAsync(
            "api/remote/agent/message",
            new { type = "chat", text },
            cancellationToken);
        response.EnsureSuccessStatusCode();
        _chatMessages.Add(ChatEntry.Local(text));
    }

    /// <summary>Any thread: an incoming chat command.</summary>
    private void ShowRemoteChatMessage(string text, DateTimeOffset sentAt)
    {
        if (DeferToUiThread(() => ShowRemoteChatMessage(text, sentAt)))
        {
            return;
        }

        _chatMessages.Add(ChatEntry.Remote(text, sentAt));
        OpenChatWindow().AddRemoteMessage(text, sentAt);
    }

    /// <summary>
    /// Any thread. customerEnded: POST disconnect. A null _sessionCancellation means no session
    /// runs, so a second call (panel, heartbeat and closing may all end it) does nothing.
    /// </summary>
    private void EndSession(bool customerEnded)
    {
        if (DeferToUiThread(() => EndSession(customerEnded)) || _sessionCancellation is null)
        {
            return;
        }

        _sessionCancellation.Cancel();
        _sessionCancellation = null;
        if (customerEnded)
        {
            PostDisconnect(_client!);
        }

        ReleaseHeldInput();
        _remoteCursor.Hide();
        // Cleared before disposing, so a failing write on the input path no longer sees it.
        Interlocked.Exchange(ref _administratorInput, null)?.Dispose();
        // Disposing restores every display resolution the technician changed.
        _sessionDisplayResolution?.Dispose();
        _sessionDisplayResolution = null;
        _dataChannel?.Dispose();
        _dataChannel = null;
        _sessionPanel?.Close();
        _sessionPanel = null;
        _chatWindow?.Close();
        _chatWindow = null;

        SupportCode.IsEnabled = true;
        ConnectButton.IsEnabled = true;
        ConnectButton.Visibility = Visibility.Visible;
        StopButton.Visibility = Visibility.Collapsed;
        AdministratorButton.Visibility = Visibility.Collapsed;
        DocumentationNotice.Visibility = Visibility.Collapsed;
        DataTransferNotice.Visibility = Visibility.Collapsed;
        SetStatus(
            customerEnded
                ? "Sitzung beendet."
                : "Der Techniker hat die Sitzung beendet.",
            false);
        // StartSession minimized the window for a normal session; an unattended session leaves it
        // as it was, and a closing window cannot be shown again.
        if (!_isUnattendedSession && !_closingWindow)
        {
            RestoreMainWindow();
        }
    }

    /// <summary>
    /// Fire-and-forget: the session has already ended here, whatever the service answers.
    /// </summary>
    private static async void PostDisconnect(HttpClient client)
    {
        try
        {
            using var response = await client.PostAsync("api/remote/agent/disconnect", null);
        }
        catch (Exception)
        {
            // The service learns of the end through the missing heartbeat instead.
        }
    }

    /// <summary>Shows and restores this window (session panel "open", tray "Öffnen", tray double-click).</summary>
    private void RestoreMainWindow()
    {
        Show();
        ShowInTaskbar = true;
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
    }

    private void StopButton_Click(object sender, RoutedEventArgs e) => EndSession(true);

    /// <summary>
    /// With a tray icon the close button only hides the window, and a running session goes on; the
    /// tray's Beenden, an update or the maintenance paths set _exitRequested first.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (!_exitRequested && _trayIcon is not null)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        _closingWindow = true;
        EndSession(true);
        _deviceCancellation?.Cancel();
        _updateCancellation?.Cancel();
        if (_trayIcon is not null)
        {
            // Hidden before disposing, so no stale icon stays in the notification area.
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _trayIcon = null;
        }
    }

    private void AdminSupportButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--admin-support")
            {
                UseShellExecute = true,
                Verb = "runas"
            });
            SetStatus("Admin-Soforthilfe wird gestartet …", false);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // 1223 (ERROR_CANCELLED): the user declined the UAC prompt.
            SetStatus("Der Start mit Administratorrechten wurde abgebrochen.", false);
        }
        catch (Exception ex)
        {
            SetStatus("Admin-Soforthilfe konnte nicht gestartet werden: " + ex.Message, true);
        }
    }

    // Replays the technician's mouse and key commands on this desktop. A mouse position arrives as a
    // fraction of the shared area and is sent through SendInput as an absolute point on the virtual
    // desktop; keys go through keybd_event. Pressed buttons and keys are remembered, so the end of a
    // session releases them. Windows keeps a standard process from sending input to an elevated
    // window, so while one is in front the input goes to the elevated helper the customer granted with
    // AdministratorButton, or is dropped with a notice in the session panel. The static senders are
    // shared with that helper.

    private const uint MouseEventMove = 0x0001, MouseEventWheel = 0x0800,
        MouseEventVirtualDesk = 0x4000, MouseEventAbsolute = 0x8000;

    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>"active", "standard" or "pending"; any thread.</summary>
    private void UpdateAdministratorButton(string state)
    {
        if (DeferToUiThread(() => UpdateAdministratorButton(state)))
        {
            return;
        }

        AdministratorButton.Visibility = Visibility.Visible;
        AdministratorButton.IsEnabled = state == "standard";
        AdministratorButton.Content = state switch
        {
            "active" => "✓ Administratorrechte für den Techniker aktiv",
            "pending" => "Administratorrechte werden angefordert …",
            _ => "Administratorrechte für den Techniker freigeben"
        };
    }

    private async void AdministratorButton_Click(object sender, RoutedEventArgs e)
    {
        if (Interlocked.Exchange(ref _administratorRequestPending, 1) != 0)
        {
            return;
        }

        // The UAC prompt can outlast the session; a late helper then ends at once.
        var session = _sessionCancellation;
        UpdateAdministratorButton("pending");
        AdministratorInputSession? administratorInput = null;
        var failure = "";
        var error = true;
        try
        {
            administratorInput = await AdministratorInputSession.StartAsync();
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            failure = "Die Administratorrechte wurden nicht freigegeben.";
            error = false;
        }
        catch (Exception ex)
        {
            failure = "Administratorrechte konnten nicht freigegeben werden: " + ex.Message;
        }
        _administratorRequestFinishedAt = Stopwatch.GetTimestamp();
        Interlocked.Exchange(ref _administratorRequestPending, 0);

        if (session?.IsCancellationRequested != false)
        {
            administratorInput?.Dispose();
        }
        else if (administratorInput is null)
        {
            UpdateAdministratorButton("standard");
            SetStatus(failure, error);
        }
        else
        {
            _administratorInput = administratorInput;
            UpdateAdministratorButton("active");
        }
    }

    /// <summary>A mouse command; area is the shared area in physical pixels (ScreenFrameEncoder.Bounds). Any thread.</summary>
    private void ApplyMouseCommand(CommandPayload payload, Drawing.Rectangle area)
    {
        var x = area.Left + Math.Clamp((int)(payload.X * area.Width), 0, area.Width - 1);
        var y = area.Top + Math.Clamp((int)(payload.Y * area.Height), 0, area.Height - 1);
        var button = payload.Button is "right" or "middle" ? payload.Button : "left";
        var flags = MouseEventMove | MouseEventAbsolute | MouseEventVirtualDesk | payload.Action switch
        {
            "down" => ButtonFlags(button, true),
            "up" => ButtonFlags(button, false),
            "wheel" => MouseEventWheel,
            _ => 0u
        };
        var data = payload.Action == "wheel" ? payload.Delta : 0;
        // SendInput spreads 0..65535 over the whole virtual desktop; taken in physical pixels like
        // the encoder's area, each value aims at the middle of its pixel.
        var desk = Forms.Screen.AllScreens
            .Select(ScreenFrameEncoder.DisplayBounds)
            .Aggregate(Drawing.Rectangle.Union);
        var deskX = (int)Math.Clamp(((x - desk.Left) * 65536L + 32768) / desk.Width, 0, 65535);
        var deskY = (int)Math.Clamp(((y - desk.Top) * 65536L + 32768) / desk.Height, 0, 65535);

        lock (_nativeInputGate)
        {
            if (payload.Action == "down")
            {
                _standardButtonsDown.Add(button);
            }
            else if (payload.Action == "up")
            {
                _standardButtonsDown.Remove(button);
            }
        }
        SendRemoteInput(
            () => SendMouseInput(deskX, deskY, flags, data),
            administratorInput => administratorInput.SendMouse(deskX, deskY, flags, data));
        _remoteCursor.MoveTo(x, y);
    }

    /// <summary>A key command. Any thread.</summary>
    private void ApplyKeyCommand(CommandPayload payload)
    {
        if (payload.Key is < 1 or > 254)
        {
            return;
        }

        lock (_nativeInputGate)
        {
            if (payload.Down)
            {
                _standardKeysDown.Add(payload.Key);
            }
            else
            {
                _standardKeysDown.Remove(payload.Key);
            }
        }
        SendRemoteInput(
            () =>
            {
                SendKeyInput(payload.Key, payload.Down);
                return true;
            },
            administratorInput => administratorInput.SendKey(payload.Key, payload.Down));
    }

    /// <summary>Releases held buttons and keys; called when a session ends.</summary>
    private void ReleaseHeldInput()
    {
        // Sent both ways, since a press may have gone through either; a spare release does no harm.
        lock (_nativeInputGate)
        {
            var administratorInput = _administratorInput;
            foreach (var button in _standardButtonsDown)
            {
                administratorInput?.SendMouse(0, 0, ButtonFlags(button, false), 0);
                SendMouseInput(0, 0, ButtonFlags(button, false), 0);
            }
            foreach (var key in _standardKeysDown)
            {
                administratorInput?.SendKey(key, false);
                SendKeyInput(key, false);
            }
            _standardButtonsDown.Clear();
            _standardKeysDown.Clear();
        }
    }

    /// <summary>
    /// Sends one input here, or through the elevated helper while an elevated window is in front
    /// and this process is not elevated; without the helper the input is dropped. local and
    /// forward return false when the input did not go out.
    /// </summary>
    private void SendRemoteInput(Func<bool> local, Func<AdministratorInputSession, bool> forward)
    {
        if (IsAdministrator() || !IsForegroundElevated())
        {
            bool sent;
            lock (_nativeInputGate)
            {
                sent = local();
            }
            if (!sent)
            {
                if (Interlocked.Exchange(ref _lastMouseInputError, Stopwatch.GetTimestamp()) == 0)
                {
                    UpdateInputNotice(
                        "● Windows nimmt gerade keine Mauseingaben an (z. B. Sperrbildschirm oder Sicherheitsabfrage).");
                }
                return;
            }
        }
        else if (_administratorInput is { } administratorInput)
        {
            bool sent;
            lock (_nativeInputGate)
            {
                sent = forward(administratorInput);
            }
            if (!sent)
            {
                // The helper is gone; the next input is blocked until the customer grants it again.
                if (Interlocked.CompareExchange(ref _administratorInput, null, administratorInput)
                    == administratorInput)
                {
                    administratorInput.Dispose();
                    UpdateAdministratorButton("standard");
                }
                return;
            }
        }
        else
        {
            if (Interlocked.Exchange(ref _inputBlocked, 1) == 0)
            {
                UpdateInputNotice("● Eingaben blockiert – ein Fenster mit Administratorrechten ist aktiv. " +
                    "Bitte im Hauptfenster Administratorrechte für den Techniker freigeben.");
            }
            return;
        }

        var wasBlocked = Interlocked.Exchange(ref _inputBlocked, 0) != 0;
        if (Interlocked.Exchange(ref _lastMouseInputError, 0) != 0 || wasBlocked)
        {
            UpdateInputNotice(null);
        }
    }

    private static bool IsForegroundElevated()
    {
        GetWindowThreadProcessId(GetForegroundWindow(), out var processId);
        // PROCESS_QUERY_LIMITED_INFORMATION, TOKEN_QUERY and TokenElevation; an unreadable process
        // counts as not elevated.
        using var process = OpenProcess(0x1000, false, processId);
        if (process.IsInvalid || !OpenProcessToken(process, 8, out var token))
        {
            return false;
        }
        using (token)
        {
            return GetTokenInformation(token, 20, out var elevated, sizeof(int), out _) && elevated != 0;
        }
    }

    private static uint ButtonFlags(string button, bool down) => button switch
    {
        "right" => down ? 0x0008u : 0x0010u,
        "middle" => down ? 0x0020u : 0x0040u,
        _ => down ? 0x0002u : 0x0004u
    };

    /// <summary>
    /// One mouse event as SendInput takes it (with MouseEventAbsolute, x and y are 0..65535);
    /// false when Windows refused it. Also called by the elevated helper.
    /// </summary>
    internal static unsafe bool SendMouseInput(int x, int y, uint flags, int data)
    {
        // Type 0 is INPUT_MOUSE.
        var input = new MouseInputEvent
        {
            Mouse = new MouseInputEvent.MouseInput
            {
                X = x,
                Y = y,
                MouseData = (uint)data,
                Flags = flags,
                ExtraInfo = GetMessageExtraInfo()
            }
        };
        return SendInput(1, &input, sizeof(MouseInputEvent)) == 1;
    }

    /// <summary>One key press or release of a virtual-key code. Also called by the elevated helper.</summary>
    internal static void SendKeyInput(int key, bool down)
    {
        // Navigation block, arrows, Print, Windows and menu keys, numpad divide, Num Lock, right
        // Ctrl and right Alt are extended keys (KEYEVENTF_EXTENDEDKEY 1); KEYEVENTF_KEYUP is 2.
        var extended = key is (>= 0x21 and <= 0x28) or (>= 0x2C and <= 0x2E) or (>= 0x5B and <= 0x5D)
            or 0x6F or 0x90 or 0xA3 or 0xA5;
        keybd_event((byte)key, 0, (extended ? 1u : 0) | (down ? 0 : 2u), GetMessageExtraInfo());
    }

    // Receives the files a technician sends during a session. The first file command creates the
    // session's data channel, which saves into the user's Downloads folder. Its reports go to one
    // transfer window, whose cancel buttons reach back to the channel, and DataTransferNotice stays
    // visible while any transfer is active. Everything here runs on the UI thread, so the session's
    // end, which disposes the channel there, cannot race the creation.

    /// <summary>
    /// Ids of the transfers whose last report was active; UI thread only.
    /// </summary>
    private readonly HashSet<string> _activeTransfers = [];

    /// <summary>A file command; any thread.</summary>
    private void HandleFileCommand(CommandPayload payload)
    {
        if (payload.Id is not { } id)
        {
            return;
        }

        _ = Dispatcher.InvokeAsync(() =>
        {
            _dataChannel ??= new SessionDataChannel(
                _client!,
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Downloads"),
                progress => Dispatcher.InvokeAsync(() => ShowFileTransfer(progress)));
            _dataChannel.Receive(id, payload.Name, payload.Size);
        });
    }

    private void ShowFileTransfer(CustomerFileTransferProgress progress)
    {
        if (progress.Active)
        {
            _activeTransfers.Add(progress.Id);
        }
        else
        {
            _activeTransfers.Remove(progress.Id);
        }
        DataTransferNotice.Visibility = _activeTransfers.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        // A closed window cannot be shown again, so the next active report creates a new one. A
        // final report alone creates none, which would stay hidden and keep the program running.
        if (_fileTransferStatusWindow is null && progress.Active)
        {
            _fileTransferStatusWindow = new FileTransferStatusWindow(id => _dataChannel?.Cancel(id));
            _fileTransferStatusWindow.Closed += (_, _) => _fileTransferStatusWindow = null;
        }
        _fileTransferStatusWindow?.Update(progress);
    }

    /// <summary>
    /// The relay is tried only when both the URL and the ticket are non-blank. If it ends without
    /// cancellation, whether it returns normally or throws, the polling loops take over in the same
    /// session.
    /// </summary>
    private async Task RunPreferredTransportAsync(
        ConnectionResponse connection,
        SessionDisplayResolution displayResolution,
        CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(connection.RelayUrl) &&
            !string.IsNullOrWhiteSpace(connection.RelayTicket))
        {
            try
            {
                await RunWebSocketTransportAsync(
                    connection,
                    displayResolution,
                    cancellationToken);
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
            }
            catch (OperationCanceledException)
                when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
                SetStatus(
                    "Direktkanal nicht verfügbar – kompatible Verbindung wird verwendet.",
                    false);
            }
        }

        if (!cancellationToken.IsCancellationRequested)
        {
            // The screen bounds are read once at fallback start and passed to the heartbeat loop;
            // Task.WhenAll completes only after all three loops have ended.
            var startupBounds = PhysicalBounds();
            await Task.WhenAll(
                RunScreenLoopAsync(cancellationToken),
                RunCommandLoopAsync(cancellationToken),
                RunHeartbeatLoopAsync(
                    startupBounds.Width,
                    startupBounds.Height,
                    cancellationToken));
        }
    }

    /// <summary>
    /// Sends screen frames over the relay socket until cancellation or until the socket leaves the
    /// Open state.
    /// </summary>
    private async Task RunWebSocketScreenLoopAsync(
        ClientWebSocket socket,
        SemaphoreSlim sendLock,
        ScreenFrameEncoder encoder,
        CancellationToken cancellationToken)
    {
        var lastFrameTimestamp = 0L;

        while (!cancellationToken.IsCancellationRequested &&
            socket.State == WebSocketState.Open)
        {
            var iterationStarted = Stopwatch.GetTimestamp();
            var now = Stopwatch.GetTimestamp();
            // The flag is true on the first pass, while the timestamp is still 0, and whenever
            // _frameHeartbeatMs has passed since the last sent frame. With an 80 ms interval and a
            // 2000 ms heartbeat, about 25 empty captures in a row set it again.
            var hasElapsedTime = lastFrameTimestamp == 0 ||
                Stopwatch
                    .GetElapsedTime(lastFrameTimestamp, now)
                    .TotalMilliseconds >= _frameHeartbeatMs;
            var frame = CaptureDesktopFrame(encoder, hasElapsedTime);
            if (frame is not null)
            {
                // The shared semaphore serializes sends, since a WebSocket allows only one send at
                // a time and other senders use the same socket.
                await SendRelayAsync(
                    socket,
                    sendLock,
                    frame,
                    WebSocketMessageType.Binary,
                    cancellationToken);
                // Updated only after a frame is actually sent, so the heartbeat interval counts
                // from the last transmitted frame.
                lastFrameTimestamp = Stopwatch.GetTimestamp();
            }

            // Given the timestamp taken at the start of this iteration together with the current
            // _frameIntervalMs.
            await DelayRemainingAsync(
                iterationStarted,
                _frameIntervalMs,
                cancellationToken);
        }
    }

    // Carries a session between the client and the service. The relay transport connects a WebSocket
    // with the session's ticket, sends screen frames over it and receives the technician's commands and
    // peer notices, while the heartbeat goes over HTTP; when the socket closes, RunPreferredTransportAsync
    // falls back to the polling loops, which post frames, fetch commands and send the heartbeat. Both
    // transports share one command handler; replies such as the display list always go by POST. The
    // heartbeat applies the technician list, the end of the session and the documentation state, and
    // asks the customer once per documentation request. A failed request only waits for the next round.

    /// <summary>
    /// Created and disposed by RunScreenLoopAsync; RunCommandLoopAsync waits until it exists.
    /// </summary>
    private ScreenFrameEncoder? _pollingEncoder;

    /// <summary>
    /// Returns when the socket closes; a cancelled session ends it with OperationCanceledException.
    /// </summary>
    private async Task RunWebSocketTransportAsync(ConnectionResponse connection, SessionDisplayResolution displayResolution,
        CancellationToken cancellationToken)
    {
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(
            new Uri(connection.RelayUrl + (connection.RelayUrl.Contains('?') ? "&" : "?") +
                "ticket=" + Uri.EscapeDataString(connection.RelayTicket)),
            cancellationToken);
        using var encoder = new ScreenFrameEncoder(_frameMaxWidth, _frameMaxHeight, _jpegQuality);
        using var sendLock = new SemaphoreSlim(1, 1);
        using var loops = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        await SendDisplaysAsync(encoder, cancellationToken);

        var receive = ReceiveRelayAsync(socket, encoder, displayResolution, loops.Token);
        var screen = RunWebSocketScreenLoopAsync(socket, sendLock, encoder, loops.Token);
        var heartbeat = RunHeartbeatLoopAsync(encoder.ScreenWidth, encoder.ScreenHeight, loops.Token);
        // The receive and screen loops end when the socket closes; the heartbeat stops with them.
        var ended = await Task.WhenAny(receive, screen);
        loops.Cancel();
        // WhenAny waits for all three without rethrowing their cancellation.
        await Task.WhenAny(Task.WhenAll(receive, screen, heartbeat));
        await ended;
    }

    private async Task ReceiveRelayAsync(ClientWebSocket socket, ScreenFrameEncoder encoder,
        SessionDisplayResolution displayResolution, CancellationToken cancellationToken)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        var peerLeft = false;
        while (true)
        {
            var received = await socket.ReceiveAsync(buffer.AsMemory(), cancellationToken);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                return;
            }

            message.Write(buffer, 0, received.Count);
            if (!received.EndOfMessage)
            {
                continue;
            }

            var data = message.ToArray();
            message.SetLength(0);
            if (received.MessageType != WebSocketMessageType.Text)
            {
                continue;
            }

            // A command also reads as a RelayMessage, with its own type.
            var relay = JsonSerializer.Deserialize<RelayMessage>(data, JsonOptions);
            if (relay?.Type != "peer")
            {
                await HandleCommandAsync(
                    JsonSerializer.Deserialize<RemoteCommand>(data, JsonOptions)!,
                    encoder,
                    displayResolution,
                    cancellationToken);
            }
            else if (!relay.PeerOnline)
            {
                peerLeft = true;
                encoder.RestoreResolution(displayResolution);
                SetStatus("Der Techniker hat die Sitzung verlassen.", false);
            }
            else if (peerLeft)
            {
                peerLeft = false;
                SetStatus("● Der Techniker ist wieder verbunden.", false);
            }
        }
    }

    /// <summary>
    /// The primary screen in physical pixels, unaffected by display scaling.
    /// </summary>
    private static Drawing.Rectangle PhysicalBounds()
    {
        var screen = GetDC(0);
        try
        {
            // DESKTOPHORZRES and DESKTOPVERTRES.
            return new Drawing.Rectangle(0, 0, GetDeviceCaps(screen, 118), GetDeviceCaps(screen, 117));
        }
        finally
        {
            ReleaseDC(0, screen);
        }
    }

    /// <summary>
    /// The polling twin of RunWebSocketScreenLoopAsync; it owns _pollingEncoder for the session.
    /// </summary>
    private async Task RunScreenLoopAsync(CancellationToken cancellationToken)
    {
        var encoder = new ScreenFrameEncoder(_frameMaxWidth, _frameMaxHeight, _jpegQuality);
        _pollingEncoder = encoder;
        try
        {
            var lastFrameTimestamp = 0L;
            while (!cancellationToken.IsCancellationRequested)
            {
                var iterationStarted = Stopwatch.GetTimestamp();
                try
                {
                    var frame = CaptureDesktopFrame(
                        encoder,
                        lastFrameTimestamp == 0 ||
                            Stopwatch.GetElapsedTime(lastFrameTimestamp).TotalMilliseconds >= _frameHeartbeatMs);
                    if (frame is not null)
                    {
                        using var content = new ByteArrayContent(frame);
                        content.Headers.ContentType = new("image/jpeg");
                        using var response = await _client!.PostAsync(
                            "api/remote/agent/frame",
                            content,
                            cancellationToken);
                        response.EnsureSuccessStatusCode();
                        lastFrameTimestamp = Stopwatch.GetTimestamp();
                    }
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // A failed frame waits for the next round.
                }

                await DelayRemainingAsync(iterationStarted, _frameIntervalMs, cancellationToken);
            }
        }
        finally
        {
            Interlocked.CompareExchange(ref _pollingEncoder, null, encoder);
            encoder.Dispose();
        }
    }

    private async Task RunCommandLoopAsync(CancellationToken cancellationToken)
    {
        var displayResolution = _sessionDisplayResolution!;
        while (!cancellationToken.IsCancellationRequested)
        {
            var started = Stopwatch.GetTimestamp();
            // Commands are delivered once, so none is fetched before the encoder exists.
            if (_pollingEncoder is { } encoder)
            {
                try
                {
                    var envelope = await _client!.GetFromJsonAsync<CommandEnvelope>(
                        "api/remote/agent/commands",
                        JsonOptions,
                        cancellationToken);
                    foreach (var command in envelope!.Commands)
                    {
                        await HandleCommandAsync(command, encoder, displayResolution, cancellationToken);
                    }
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // A failed request waits for the next round.
                }
            }

            await DelayRemainingAsync(started, _commandPollIntervalMs, cancellationToken);
        }
    }

    /// <summary>
    /// Posts the heartbeat every two seconds until the session ends; active:false ends it here.
    /// </summary>
    private async Task RunHeartbeatLoopAsync(int width, int height, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var started = Stopwatch.GetTimestamp();
            try
            {
                using var response = await _client!.PostAsJsonAsync(
                    "api/remote/agent/heartbeat",
                    new { screenWidth = width, screenHeight = height },
                    cancellationToken);
                var heartbeat = (await response.EnsureSuccessStatusCode().Content
                    .ReadFromJsonAsync<HeartbeatResponse>(JsonOptions, cancellationToken))!;
                UpdateConnectedTechnicians(heartbeat.TechnicianNames);
                if (!heartbeat.Active)
                {
                    EndSession(false);
                    return;
                }

                ApplyDocumentationEnabled(heartbeat.DocumentationEnabled);
                if (heartbeat.DocumentationConsentStatus == "requested" &&
                    Interlocked.Exchange(ref _documentationPromptActive, 1) == 0)
                {
                    _ = AskDocumentationConsentAsync(heartbeat.DocumentationRequestedAt, cancellationToken);
                }
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // A failed heartbeat waits for the next round.
            }

            await DelayRemainingAsync(started, 2000, cancellationToken);
        }
    }

    /// <summary>
    /// Runs while _documentationPromptActive is held and releases it. The request counts as handled
    /// only once the answer is posted, so a failed post asks again on a later heartbeat.
    /// </summary>
    private async Task AskDocumentationConsentAsync(string requestedAt, CancellationToken cancellationToken)
    {
        try
        {
            if (requestedAt == _handledDocumentationRequest)
            {
                return;
            }

            var accepted = await Dispatcher.InvokeAsync(() =>
                MessageBox.Show(
                    "Der Techniker möchte diese Sitzung zur Dokumentation aufzeichnen.\n\n" +
                    "Stimmen Sie der Aufzeichnung zu?",
                    "PRILEREN Fernwartung – Dokumentation",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.No)) == MessageBoxResult.Yes;
            using var response = await _client!.PostAsJsonAsync(
                "api/remote/agent/documentation",
                new { requestedAt, accepted },
                cancellationToken);
            var consent = (await response.EnsureSuccessStatusCode().Content
                .ReadFromJsonAsync<DocumentationConsentResponse>(JsonOptions, cancellationToken))!;
            _handledDocumentationRequest = requestedAt;
            ApplyDocumentationEnabled(consent.DocumentationEnabled);
        }
        catch (Exception)
        {
            // The request stays open for the next heartbeat.
        }
        finally
        {
            Interlocked.Exchange(ref _documentationPromptActive, 0);
        }
    }

    private void ApplyDocumentationEnabled(bool enabled)
    {
        if (_documentationEnabled == enabled)
        {
            return;
        }

        _documentationEnabled = enabled;
        _ = Dispatcher.InvokeAsync(() =>
            DocumentationNotice.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed);
    }

    /// <summary>
    /// The one handler for commands from the relay and from polling. A failed command is dropped,
    /// so the loop goes on with the next one.
    /// </summary>
    private async Task HandleCommandAsync(RemoteCommand command, ScreenFrameEncoder encoder,
        SessionDisplayResolution displayResolution, CancellationToken cancellationToken)
    {
        var payload = command.Payload;
        try
        {
            switch (command.Type)
            {
                case "mouse":
                    ApplyMouseCommand(payload, encoder.Bounds);
                    break;
                case "key":
                    ApplyKeyCommand(payload);
                    break;
                case "chat":
                    ShowRemoteChatMessage(payload.Text ?? "", payload.SentAt);
                    break;
                case "display":
                    encoder.SelectDisplay(payload.Selection ?? "");
                    await SendDisplaysAsync(encoder, cancellationToken);
                    break;
                case "displays":
                    await SendDisplaysAsync(encoder, cancellationToken);
                    break;
                case "resolution":
                    var result = encoder.ChangeResolution(
                        displayResolution,
                        new DisplayResolutionCommand(
                            payload.RequestId ?? "",
                            payload.Monitor,
                            payload.Reset,
                            payload.Width,
                            payload.Height));
                    await PostMessageAsync(
                        new { type = "resolution", requestId = payload.RequestId, result },
                        cancellationToken);
                    await SendDisplaysAsync(encoder, cancellationToken);
                    break;
                case "file":
                    HandleFileCommand(payload);
                    break;
            }
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Dropped; the next command runs as usual.
        }
    }

    private Task SendDisplaysAsync(ScreenFrameEncoder encoder, CancellationToken cancellationToken)
    {
        var info = encoder.GetDisplayInfo();
        return PostMessageAsync(new { type = "displays", info.Selected, info.Displays }, cancellationToken);
    }

    private async Task PostMessageAsync(object message, CancellationToken cancellationToken) =>
        (await _client!.PostAsJsonAsync("api/remote/agent/message", message, cancellationToken)).Dispose();

    /// <summary>
    /// Null also when the desktop cannot be copied, as on the locked or secure desktop, where
    /// CopyFromScreen throws a Win32Exception (an ExternalException).
    /// </summary>
    private byte[]? CaptureDesktopFrame(ScreenFrameEncoder encoder, bool force)
    {
        try
        {
            return encoder.Capture(force);
        }
        catch (ExternalException)
        {
            return null;
        }
    }

    /// <summary>
    /// A WebSocket allows one send at a time, so every send waits for sendLock.
    /// </summary>
    private static async Task SendRelayAsync(ClientWebSocket socket, SemaphoreSlim sendLock, byte[] data,
        WebSocketMessageType type, CancellationToken cancellationToken)
    {
        await sendLock.WaitAsync(cancellationToken);
        try
        {
            await socket.SendAsync(data, type, true, cancellationToken);
        }
        finally
        {
            sendLock.Release();
        }
    }

    /// <summary>
    /// Waits what is left of intervalMs since startedTimestamp (Stopwatch ticks). A loop that has
    /// fallen behind still yields once, so it never keeps the thread from the other loops.
    /// </summary>
    private static async Task DelayRemainingAsync(long startedTimestamp, int intervalMs, CancellationToken cancellationToken)
    {
        var remaining = intervalMs - Stopwatch.GetElapsedTime(startedTimestamp).TotalMilliseconds;
        if (remaining > 0)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(remaining), cancellationToken);
        }
        else
        {
            await Task.Yield();
        }
    }
}
