/*
 * Tests CopyExecutor end to end against the robocopy.exe found in a stubs folder above the test
 * binaries and put first on PATH. The tests cover copying only the checked files, moving, a
 * failing exit code, cancelling during a retry wait, and per-file tracking. Each test writes files
 * under Root, loads them as a tree and plans jobs with CopyJobPlanner. It then checks the files on
 * disk, the result and the lines logged. Every test collects the executor's LineLogged lines in
 * _log.
 */
using CopyMoveTool.Models;
using CopyMoveTool.Services;

namespace CopyMoveTool.Tests;

/// <summary>
/// Runs jobs planned from a loaded tree through the stand-in stubs/robocopy.exe, which these tests
/// put first on PATH. The tests of this class run one at a time, as one changes the current folder.
/// </summary>
public class CopyExecutorTests : TempTree
{
    /// <summary>
    /// Walks up from the test output folder until stubs/robocopy.exe appears, and throws on
    /// reaching the top of the drive without it. The static constructor runs once, before the
    /// class's first test.
    /// </summary>
    static CopyExecutorTests()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "robocopy.exe")))
            dir = Path.GetDirectoryName(dir) ?? throw new InvalidOperationException("stubs/ not found");
        // Prepending puts stubs ahead of every other PATH entry for the rest of the process.
        Environment.SetEnvironmentVariable("PATH",
            Path.Combine(dir, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    private readonly CopyExecutor _executor = new();
    private readonly List<string> _log = new();

    /// <summary>
    /// Lines can be logged from pool threads, so each addition to _log is locked.
    /// </summary>
    public CopyExecutorTests() => _executor.LineLogged += line => { lock (_log) _log.Add(line); };

    /// <summary>
    /// Loads Root/src, unchecks the given slash-separated paths relative to src, and plans jobs
    /// into Root/dest.
    /// </summary>
    private (List<CopyJob> Jobs, string Source, string Dest) PlanTree(params string[] uncheckedPaths)
    {
        string source = Path.Combine(Root, "src"), dest = Path.Combine(Root, "dest");
        FileTreeItem root = Load(source);
        foreach (string path in uncheckedPaths) Find(root, path).IsChecked = false;
        return (CopyJobPlanner.Plan(root.Children, source, dest), source, dest);
    }

    [Fact]
    public async Task Copy_BringsTheCheckedFilesOnly_AndReportsProgress()
    {
        Write("src/a.txt", 10);
        Write("src/skip.txt", 10);
        Write("src/sub/b.txt", 20);
        // With skip.txt unchecked, two jobs come out: a file list holding a.txt and the sub folder
        // as a whole.
        var (jobs, _, dest) = PlanTree("skip.txt");
        (int Done, int Total) lastProgress = default;
        List<double> percents = new();
        _executor.ProgressChanged += (done, total) => lastProgress = (done, total);
        _executor.FileProgress += percents.Add;

        CopyExecutionResult result = await _executor.RunAsync(jobs, false, CancellationToken.None);

        Assert.True(File.Exists(Path.Combine(dest, "a.txt")));
        Assert.Equal(20, new FileInfo(Path.Combine(dest, "sub", "b.txt")).Length);
        Assert.False(File.Exists(Path.Combine(dest, "skip.txt")));
        Assert.True(result.Success);
        Assert.Equal(2, result.JobCount);
        // Log texts come in the default language, French, as LocTests shows, so the expected lines
        // are French.
        Assert.StartsWith("=== Copie : ", _log[0]);
        // Robocopy exit code 1 means files were copied, which counts as success.
        Assert.Contains("--- OK (code robocopy 1) ---", _log);
        Assert.Equal(lastProgress.Total, lastProgress.Done);
        // Two files, each reported at 0 then at 100 percent.
        Assert.Equal(new double[] { 0, 100, 0, 100 }, percents);
    }

    [Fact]
    public async Task Move_TakesTheFilesAwayFromTheSource()
    {
        Write("src/a.txt", 10);
        Write("src/sub/b.txt", 20);
        var (jobs, source, dest) = PlanTree();

        CopyExecutionResult result = await _executor.RunAsync(jobs, true, CancellationToken.None);

        Assert.True(result.Success);
        Assert.True(File.Exists(Path.Combine(dest, "a.txt")));
        Assert.True(File.Exists(Path.Combine(dest, "sub", "b.txt")));
        Assert.False(File.Exists(Path.Combine(source, "a.txt")));
        // Moving a whole folder removes the folder itself from the source.
        Assert.False(Directory.Exists(Path.Combine(source, "sub")));
        Assert.StartsWith("=== Déplacement : ", _log[0]);
    }

    [Fact]
    public async Task MissingSourceFolder_EndsInFailure()
    {
        Write("src/sub/b.txt", 20);
        var (jobs, source, _) = PlanTree();
        // The folder is deleted after planning, so its whole-folder job points at a missing
        // source, and robocopy returns 16, its fatal-error code.
        Directory.Delete(Path.Combine(source, "sub"), true);

        CopyExecutionResult result = await _executor.RunAsync(jobs, false, CancellationToken.None);

        Assert.False(result.Success);
        Assert.Contains("--- ERREUR (code robocopy 16) ---", _log);
    }

    [Fact]
    public async Task Stop_WhileRobocopyWaitsToRetry_CancelsTheRun()
    {
        Write("src/locked.txt", 10);
        var (jobs, _, dest) = PlanTree();
        // A folder with the file's name at the destination makes the copy fail, so robocopy logs
        // an ERROR line and waits to retry. Cancelling on that line tests Stop during the wait.
        Directory.CreateDirectory(Path.Combine(dest, "locked.txt"));
        using CancellationTokenSource cts = new();
        _executor.LineLogged += line => { if (line.StartsWith("ERROR")) cts.Cancel(); };

        // Cancellation surfaces as OperationCanceledException or a subclass, and the log still
        // gets its cancelled marker.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _executor.RunAsync(jobs, false, cts.Token));

        Assert.Contains("--- Annulé ---", _log);
    }

    [Fact]
    public async Task Tracking_ReportsEachFileAndTheBytesDone()
    {
        string previous = Directory.GetCurrentDirectory();
        // Relative "C:/..." paths now resolve under Root. The previous folder is restored in
        // finally.
        Directory.SetCurrentDirectory(Root);
        try
        {
            // Robocopy prints drive-letter paths, so the tree lies under a relative folder named "C:".
            Write("C:/src/a.txt", 1000);
            Write("C:/src/d/b.txt", 2000);
            FileTreeItem root = Load("C:/src");
            List<CopyJob> jobs = CopyJobPlanner.Plan(root.Children, "C:/src", "C:/dest");
            List<(string, string, long)> started = new();
            TransferStats? last = null;
            _executor.FileStarted += (source, dest, size) => started.Add((source, dest, size));
            _executor.TransferStatsChanged += stats => last = stats;

            await _executor.RunAsync(jobs, false, CancellationToken.None);

            // Each file is reported once, with its source, destination and size, in copy order.
            Assert.Equal(
                new[] { ("C:/src/a.txt", "C:/dest/a.txt", 1000L), ("C:/src/d/b.txt", "C:/dest/d/b.txt", 2000L) },
                started);
            // The last stats count all 1000 + 2000 bytes as done.
            Assert.Equal((3000, 3000), (last!.BytesDone, last.BytesTotal));
        }
        finally
        {
            Directory.SetCurrentDirectory(previous);
        }
    }
}
