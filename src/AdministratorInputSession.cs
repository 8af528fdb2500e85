/*
 * Carries the technician's input to an elevated copy of this program, since Windows keeps a
 * standard process from sending input to windows that run with administrator rights. StartAsync
 * opens a named pipe with a random name and starts this executable through the UAC prompt with
 * "--administrator-input <pipe>"; each mouse or key event then travels as one text line
 * ("M x y flags data" or "K key down") that the helper replays with MainWindow's senders until
 * the pipe closes. Disposing closes the pipe and so ends the helper.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;

namespace IxnoLix.Soforthilfe;

internal sealed class AdministratorInputSession : IDisposable
{
    private readonly NamedPipeServerStream _pipe;
    private readonly StreamWriter _writer;

    private AdministratorInputSession(NamedPipeServerStream pipe)
    {
        _pipe = pipe;
        _writer = new StreamWriter(pipe) { AutoFlush = true };
    }

    /// <summary>
    /// Shows the UAC prompt and waits for the helper; a declined prompt throws Win32Exception 1223.
    /// </summary>
    public static async Task<AdministratorInputSession> StartAsync()
    {
        var pipeName = "PRILEREN-Fernwartung-" + Guid.NewGuid().ToString("N");
        var pipe = new NamedPipeServerStream(pipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous);
        try
        {
            // Process.Start returns only once the prompt is answered, so it runs off the UI thread.
            using var helper = await Task.Run(() => Process.Start(
                new ProcessStartInfo(Environment.ProcessPath!, "--administrator-input " + pipeName)
                {
                    UseShellExecute = true,
                    Verb = "runas"
                }));
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await pipe.WaitForConnectionAsync(timeout.Token);
            return new AdministratorInputSession(pipe);
        }
        catch
        {
            pipe.Dispose();
            throw;
        }
    }

    /// <summary>See MainWindow.SendMouseInput; false when the helper is gone.</summary>
    public bool SendMouse(int x, int y, uint flags, int data) =>
        Write(string.Create(CultureInfo.InvariantCulture, $"M {x} {y} {flags} {data}"));

    /// <summary>See MainWindow.SendKeyInput; false when the helper is gone.</summary>
    public bool SendKey(int key, bool down) =>
        Write(string.Create(CultureInfo.InvariantCulture, $"K {key} {(down ? 1 : 0)}"));

    private bool Write(string line)
    {
        try
        {
            _writer.WriteLine(line);
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            return false;
        }
    }

    /// <summary>The elevated helper side: "--administrator-input pipe".</summary>
    public static async Task RunHelperAsync(string pipeName)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.In,
                PipeOptions.Asynchronous);
            await pipe.ConnectAsync(10000);
            using var reader = new StreamReader(pipe);
            while (await reader.ReadLineAsync() is { } line)
            {
                var part = line.Split(' ');
                if (part[0] == "M")
                {
                    MainWindow.SendMouseInput(Number(part[1]), Number(part[2]),
                        uint.Parse(part[3], CultureInfo.InvariantCulture), Number(part[4]));
                }
                else
                {
                    MainWindow.SendKeyInput(Number(part[1]), part[2] == "1");
                }
            }
        }
        catch (Exception ex) when (ex is IOException or TimeoutException)
        {
            // Die Sitzung ist beendet oder hat sich nie verbunden.
        }
    }

    private static int Number(string text) => int.Parse(text, CultureInfo.InvariantCulture);

    public void Dispose() => _pipe.Dispose();
}
