/*
 * Keeps a small always-on-top list of file transfers, driven entirely by Update calls that replace
 * or prepend one row per transfer id. The window shows itself when an active transfer reports. It
 * hides six seconds after no active row remains. A cancel click passes the row's id to the
 * delegate given at construction.
 */
namespace IxnoLix.Soforthilfe;

using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

public partial class FileTransferStatusWindow : Window
{
    /// <summary>
    /// The rows are immutable records, so a changed transfer is replaced whole and the bound list
    /// redraws that item.
    /// </summary>
    private sealed record TransferRow(string Id, string Name, int Percent, bool Active, string Detail);

    private readonly Action<string> _cancel;
    private readonly ObservableCollection<TransferRow> _rows = [];
    private readonly DispatcherTimer _hideTimer = new() { Interval = TimeSpan.FromSeconds(6) };

    internal FileTransferStatusWindow(Action<string> cancel)
    {
        InitializeComponent();
        _cancel = cancel;
        Transfers.ItemsSource = _rows;
        // The timer stops itself, so each start produces at most one hide.
        _hideTimer.Tick += (_, _) =>
        {
            _hideTimer.Stop();
            Hide();
        };
        Closed += (_, _) => _hideTimer.Stop();
    }

    internal void Update(CustomerFileTransferProgress progress)
    {
        // Rows are matched by id with a linear scan; -1 means the transfer is new.
        var existingIndex = -1;
        for (var index = 0; index < _rows.Count; index++)
        {
            if (_rows[index].Id == progress.Id)
            {
                existingIndex = index;
                break;
            }
        }

        var row = new TransferRow(progress.Id, progress.Name, progress.Percent, progress.Active,
            $"{progress.Status} · {progress.Percent}% · {FormatBytes(progress.Bytes)} / {FormatBytes(progress.Total)}");
        if (existingIndex >= 0)
        {
            _rows[existingIndex] = row;
        }
        else
        {
            // New transfers are inserted at the top.
            _rows.Insert(0, row);
        }

        // Keep the panel compact: beyond the first five rows only active transfers stay.
        for (var index = _rows.Count - 1; index >= 5; index--)
        {
            if (!_rows[index].Active)
            {
                _rows.RemoveAt(index);
            }
        }

        if (!IsVisible && progress.Active)
        {
            Show();
        }

        // Every update cancels a pending hide. The hide is restarted only while the window is
        // visible and no row is active.
        _hideTimer.Stop();
        if (IsVisible && !_rows.Any(item => item.Active))
        {
            _hideTimer.Start();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // The id comes from the button's CommandParameter, which is bound to the row's Id.
        if (sender is Button { CommandParameter: string transferId })
        {
            _cancel(transferId);
        }
    }

    /// <summary>
    /// For example, 1,572,864 bytes gives "1.5 MB" and 1,023 bytes gives "1023 B".
    /// </summary>
    private static string FormatBytes(long bytes)
        => bytes switch
        {
            >= 1024L * 1024L => $"{bytes / 1048576.0:0.0} MB",
            >= 1024L => $"{bytes / 1024.0:0.0} KB",
            _ => $"{bytes} B"
        };
}
