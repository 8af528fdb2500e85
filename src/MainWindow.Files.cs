/*
 * Receives the files a technician sends during a session. The first file command creates the
 * session's data channel, which saves into the user's Downloads folder. Its reports go to one
 * transfer window, whose cancel buttons reach back to the channel, and DataTransferNotice stays
 * visible while any transfer is active. Everything here runs on the UI thread, so the session's
 * end, which disposes the channel there, cannot race the creation.
 */
using System.IO;
using System.Windows;

namespace IxnoLix.Soforthilfe;

public partial class MainWindow : Window
{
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
}
