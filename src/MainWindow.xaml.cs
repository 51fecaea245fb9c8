/*
 * Loads a source folder into a checkable tree, plans copy jobs from the checked items and runs
 * them through CopyExecutor, while it shows overall progress, the current file, speed, ETA, a
 * speed chart and a log. Loading scans on a pool thread and sets _root only once the scan
 * succeeds. CheckAll, UncheckAll and RunTransferAsync read _root, so a copy or move needs a tree
 * loaded first. While a run is going, _cts and _runningStatusKey hold its state for Stop and
 * Resume, and SetRunning switches which buttons work. Executor events arrive off the UI thread and
 * reach the controls through the Dispatcher.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using CopyMoveTool.Models;
using CopyMoveTool.Services;
using Microsoft.Win32;

namespace CopyMoveTool;

public partial class MainWindow : Window
{
    /// <summary>How many speed samples the throughput chart keeps, newest on the right.</summary>
    private const int ChartSamples = 60;

    /// <summary>
    /// One executor for the window's whole life, so its events are wired once in the constructor,
    /// and its PauseController is the one that Pause, Resume and ShowStats consult.
    /// </summary>
    private readonly CopyExecutor _executor = new();
    /// <summary>
    /// Bound to ActiveTransfersList. It holds at most one row, the file being copied now, because
    /// the FileStarted handler clears the list before it adds.
    /// </summary>
    private readonly ObservableCollection<TransferRow> _activeTransfers = new();
    /// <summary>
    /// Speeds in bytes per second for the chart, oldest first. The queue is cleared at the start of
    /// each run and trimmed to ChartSamples in ShowStats.
    /// </summary>
    private readonly Queue<double> _speedSamples = new();

    /// <summary>
    /// Hidden root of the loaded tree: its children are the TreeView's items, and checking it
    /// checks them all. Null until a tree is loaded.
    /// </summary>
    private FileTreeItem? _root;
    /// <summary>
    /// Set only while a run is in progress. Stop cancels it, and RunTransferAsync disposes and
    /// nulls it at the end, so Stop after a run does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Resource key of the running status, kept so Resume can restore the copying or moving text
    /// after the paused text replaced it.
    /// </summary>
    private string _runningStatusKey = "StatusCopying";

    public MainWindow()
    {
        InitializeComponent();
        // WPF raises SourceInitialized once the window's native handle has been created, and only
        // then does DarkTitleBar.Apply run.
        SourceInitialized += (_, _) => DarkTitleBar.Apply(this);
        ActiveTransfersList.ItemsSource = _activeTransfers;
        StatusText.Text = Loc.Current["StatusReady"];

        // The executor raises its events from the pool threads that read robocopy's output, so each
        // one is brought back to the UI thread, in the order raised.
        _executor.LineLogged += line => Dispatcher.InvokeAsync(() => AppendLog(line));
        _executor.ProgressChanged += (done, total) => Dispatcher.InvokeAsync(() =>
        {
            OverallProgress.Maximum = total;
            OverallProgress.Value = done;
            // The format takes done, then total. In English, 3 and 4 give "3 / 4 file(s)", as
            // LocTests checks.
            ProgressText.Text = Loc.Current.Format("ProgressCountFormat", done, total);
        });
        _executor.FileStarted += (source, dest, size) => Dispatcher.InvokeAsync(() =>
        {
            // Robocopy copies one file at a time, so the previous row is done once the next starts.
            _activeTransfers.Clear();
            _activeTransfers.Add(new TransferRow { FileName = Path.GetFileName(source), DestPath = dest, SizeBytes = size });
            NoTransfersText.Visibility = Visibility.Collapsed;
        });
        _executor.FileProgress += percent => Dispatcher.InvokeAsync(() =>
        {
            // A progress update queued before the run's finally cleared the list can still run
            // after it, so an empty list is skipped rather than indexed.
            if (_activeTransfers.Count > 0) _activeTransfers[^1].Percent = percent;
        });
        _executor.TransferStatsChanged += stats => Dispatcher.InvokeAsync(() => ShowStats(stats));
    }

    /// <summary>
    /// The combo's item order must match the AppLanguage values, because the selected index is cast
    /// straight to the enum.
    /// </summary>
    private void Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => Loc.Current.Language = (AppLanguage)((ComboBox)sender).SelectedIndex;

    // Show rather than ShowDialog, so the language can still be switched while About is open.
    private void About_Click(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.Show();

    private void BrowseSource_Click(object sender, RoutedEventArgs e)
        => PickFolder(SourceBox, "ChooseSourceDialogTitle");

    private void BrowseDestination_Click(object sender, RoutedEventArgs e)
        => PickFolder(DestinationBox, "ChooseDestinationDialogTitle");

    private void PickFolder(TextBox box, string titleKey)
    {
        OpenFolderDialog dialog = new() { Title = Loc.Current[titleKey] };
        // ShowDialog gives false or null when the dialog is cancelled, and then the box keeps its
        // text.
        if (dialog.ShowDialog(this) == true) box.Text = dialog.FolderName;
    }

    private async void Load_Click(object sender, RoutedEventArgs e)
    {
        var loc = Loc.Current;
        // Returns early when the source box doesn't name an existing folder; ValidSource has
        // already warned.
        if (ValidSource() is not string source) return;

        StatusText.Text = loc["StatusLoadingTree"];
        EmptyTreeText.Visibility = Visibility.Collapsed;
        ScanPanel.Visibility = Visibility.Visible;
        try
        {
            // The new root goes into _root only after the scan returns, so a failed load keeps the
            // previous tree.
            FileTreeItem root = new(Path.GetFileName(source), source, true, null);
            int found = 0;
            // The scan runs off the UI thread; ScanProgress is one object that it keeps updating, so
            // its counts are copied before they are handed to the Dispatcher.
            List<FileTreeItem> children = await Task.Run(() => FileTreeBuilder.BuildChildren(source, root, p =>
            {
                int dirs = p.DirCount, files = p.FileCount;
                string path = p.CurrentPath;
                // found ends as the totals of the last progress report, for example 6 for 3
                // folders and 3 files, and stays 0 if no report came. It is written on the pool
                // thread and read after the await, which orders the two.
                found = dirs + files;
                Dispatcher.InvokeAsync(() =>
                {
                    ScanCountText.Text = loc.Format("ScanCountFormat", dirs, files);
                    ScanPathText.Text = path;
                });
            }));
            root.Children.AddRange(children);
            _root = root;
            FileTree.ItemsSource = root.Children;
            StatusText.Text = loc.Format("StatusFoundItemsFormat", found);
        }
        catch (Exception ex)
        {
            // A failed scan leaves _root and the TreeView as they were.
            MessageBox.Show(this, loc.Format("MsgLoadTreeErrorFormat", ex.Message), loc["ErrorTitle"],
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            ScanPanel.Visibility = Visibility.Collapsed;
            // The empty-tree placeholder comes back only when no tree has loaded yet, since a
            // failure doesn't clear _root.
            EmptyTreeText.Visibility = _root == null ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void CheckAll_Click(object sender, RoutedEventArgs e)
    {
        // Setting the hidden root cascades to every item. With no tree loaded there is nothing to
        // check.
        if (_root != null) _root.IsChecked = true;
    }

    private void UncheckAll_Click(object sender, RoutedEventArgs e)
    {
        if (_root != null) _root.IsChecked = false;
    }

    /// <summary>
    /// Copy and Move share RunTransferAsync and differ only in the move flag.
    /// </summary>
    private async void Copy_Click(object sender, RoutedEventArgs e) => await RunTransferAsync(false);

    private async void Move_Click(object sender, RoutedEventArgs e) => await RunTransferAsync(true);

    private async Task RunTransferAsync(bool move)
    {
        var loc = Loc.Current;
        string dest = DestinationBox.Text.Trim();
        if (ValidSource() == null) return;
        if (dest.Length == 0)
        {
            Warn("MsgInvalidDestination", "MissingFolderTitle");
            return;
        }
        if (_root == null)
        {
            Warn("MsgLoadTreeFirst", "NothingToCopyTitle");
            return;
        }
        // The tree's own folder is what gets transferred, whatever the source box holds since.
        if (string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(_root.FullPath)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(dest)), StringComparison.OrdinalIgnoreCase))
        {
            // Reached when both folders match after full-path resolution, trailing-separator
            // trimming and a case-insensitive compare, so "C:\Data\" and "c:\data" count as the
            // same folder.
            Warn("MsgSamePaths", "SamePathsTitle");
            return;
        }

        // Plans from the top-level items against the tree's own folder. TreeAndPlanTests shows
        // which jobs come out and in what order.
        List<CopyJob> jobs = CopyJobPlanner.Plan(_root.Children, _root.FullPath, dest);
        if (jobs.Count == 0)
        {
            Warn("MsgNothingChecked", "NothingToDoTitle");
            return;
        }
        // Only a move asks for confirmation, and only once planning has found checked items.
        if (move && MessageBox.Show(this, loc["MsgConfirmMove"], loc["ConfirmMoveTitle"],
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        _runningStatusKey = move ? "StatusMoving" : "StatusCopying";
        StatusText.Text = loc[_runningStatusKey];
        // Each run's chart starts empty.
        _speedSamples.Clear();
        SetRunning(true);
        _cts = new CancellationTokenSource();
        try
        {
            // The await resumes on the UI thread, so the status text is set directly.
            CopyExecutionResult result = await _executor.RunAsync(jobs, move, _cts.Token);
            StatusText.Text = result.Success
                ? loc.Format("StatusFinishedFormat", result.FilesProcessed, result.JobCount)
                : loc["StatusFinishedWithErrors"];
        }
        catch (OperationCanceledException)
        {
            // Stop cancels the token, and the executor ends the run with
            // OperationCanceledException, as CopyExecutorTests expects.
            StatusText.Text = loc["StatusCancelled"];
        }
        catch (Exception ex)
        {
            // Robocopy missing from the machine ends up here, among others.
            AppendLog(loc.Format("LogFailurePrefixFormat", ex.Message));
            StatusText.Text = loc["StatusFailed"];
        }
        finally
        {
            _cts.Dispose();
            _cts = null;
            // The transfer row and its placeholder are reset whatever the outcome, and
            // SetRunning(false) re-enables the start buttons.
            _activeTransfers.Clear();
            NoTransfersText.Visibility = Visibility.Visible;
            SetRunning(false);
        }
    }

    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        // Pausing leaves the run and its token in place. ShowStats keeps showing the paused speed
        // text for as long as IsPaused holds.
        _executor.PauseController.Pause();
        StatusText.Text = Loc.Current["StatusPaused"];
        SpeedText.Text = Loc.Current["SpeedPaused"];
        PauseButton.Visibility = Visibility.Collapsed;
        ResumeButton.Visibility = Visibility.Visible;
    }

    private void Resume_Click(object sender, RoutedEventArgs e)
    {
        _executor.PauseController.Resume();
        // The speed text stays on the paused text until the next stats update replaces it.
        StatusText.Text = Loc.Current[_runningStatusKey];
        PauseButton.Visibility = Visibility.Visible;
        ResumeButton.Visibility = Visibility.Collapsed;
    }

    private void Stop_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private void SetRunning(bool running)
    {
        // Starting another run or loading another tree is blocked while a run is going. Pause,
        // Resume and Stop work only during a run.
        CopyButton.IsEnabled = MoveButton.IsEnabled = LoadButton.IsEnabled = !running;
        PauseButton.IsEnabled = ResumeButton.IsEnabled = StopButton.IsEnabled = running;
        // At both start and end Pause is the button shown, so a run that ends while paused doesn't
        // leave Resume visible for the next run.
        PauseButton.Visibility = Visibility.Visible;
        ResumeButton.Visibility = Visibility.Collapsed;
    }

    private void ShowStats(TransferStats stats)
    {
        var loc = Loc.Current;
        SpeedText.Text = _executor.PauseController.IsPaused
            ? loc["SpeedPaused"]
            : FileTreeItem.FormatSize((long)stats.BytesPerSecond) + "/s";
        EtaText.Text = stats.Eta is TimeSpan eta
            ? loc.Format("EtaRemainingFormat", $"{(int)eta.TotalHours}:{eta:mm\\:ss}")
            : "";

        _speedSamples.Enqueue(stats.BytesPerSecond);
        // Keeps only the newest ChartSamples speeds.
        if (_speedSamples.Count > ChartSamples) _speedSamples.Dequeue();
        // The chart scales to the fastest sample in view. The floor of 1 avoids dividing by zero
        // when every sample is 0.
        double max = Math.Max(1, _speedSamples.Max());
        // The canvas size is read on each update, so a resize shows from the next sample.
        double width = ChartCanvas.ActualWidth, height = ChartCanvas.ActualHeight;
        PointCollection points = new();
        int i = 0;
        foreach (double speed in _speedSamples)
            points.Add(new Point(i++ * width / (ChartSamples - 1), height - speed / max * height));
        SpeedLine.Points = points;
    }

    private void AppendLog(string line)
    {
        LogBox.AppendText(line + Environment.NewLine);
        LogBox.ScrollToEnd();
    }

    /// <summary>The source box's folder, or null once the user is told that it doesn't exist.</summary>
    private string? ValidSource()
    {
        // Directory.Exists is false for an empty string, so an empty box warns too.
        string source = SourceBox.Text.Trim();
        if (Directory.Exists(source)) return source;
        Warn("MsgInvalidSource", "MissingFolderTitle");
        return null;
    }

    /// <summary>
    /// Both arguments are resource keys, looked up in the current language.
    /// </summary>
    private void Warn(string messageKey, string titleKey)
        => MessageBox.Show(this, Loc.Current[messageKey], Loc.Current[titleKey],
            MessageBoxButton.OK, MessageBoxImage.Warning);
}

/// <summary>Shows a byte count in the units of <see cref="FileTreeItem.SizeDisplay"/>.</summary>
public class SizeConverter : IValueConverter
{
    /// <summary>
    /// The bound value must be a boxed long, because unboxing an int or any other type throws
    /// InvalidCastException.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => FileTreeItem.FormatSize((long)value);

    /// <summary>
    /// Display only, so bindings that use this converter must be one-way.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
