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
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace IxnoLix.Soforthilfe;

public partial class MainWindow : Window
{
    /// <summary>
    /// Registry subkey paths under the Windows Uninstall and App Paths keys; they are only declared
    /// here.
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
    private static extern bool SetWindowPos(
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
        var client = new HttpClient(handler)
        {
            BaseAddress = ServiceUri,
            Timeout = TimeSpan.FromSeconds(15),
            DefaultRequestVersion = HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };

        return client;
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

            // An automatic check stays silent for a version already offered, but a manual check
            // always asks. If 2.1.0 was declined, the next six-hourly check returns here, while a
            // button click shows the prompt again.
            if (!manual &&
                string.Equals(
                    _updateOfferedVersion,
                    manifest.Version,
                    StringComparison.OrdinalIgnoreCase))
            {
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
        var sessionToken = _sessionCancellation.Token;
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
                sessionToken));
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
}
