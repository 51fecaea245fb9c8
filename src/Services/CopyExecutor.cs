using System.Diagnostics;
using System.IO;

namespace CopyMoveTool.Services;

/// <summary>Résultat d'une exécution (copie ou déplacement) complète.</summary>
public class CopyExecutionResult
{
    public bool Success { get; init; }
    public int FilesProcessed { get; init; }
    public int JobCount { get; init; }
}

/// <summary>
/// Vitesse de transfert observée en direct + ETA, pour l'affichage type "station de train".
/// </summary>
public class TransferStats
{
    public long BytesDone { get; init; }
    public long BytesTotal { get; init; }
    public double BytesPerSecond { get; init; }
    public TimeSpan? Eta { get; init; }
}

/// <summary>
/// Orchestrateur haut niveau : exécute un ou plusieurs <see cref="CopyJob"/> via
/// <see cref="RobocopyRunner"/> en remontant une progression globale.
/// </summary>
public class CopyExecutor
{
    /// <summary>Permet au ViewModel de suspendre/reprendre le robocopy en cours.</summary>
    public PauseController PauseController { get; } = new();

    /// <summary>Ligne brute envoyée par robocopy (pour le journal interactif).</summary>
    public event Action<string>? LineLogged;

    /// <summary>Progression globale : fichiers traités sur le total estimé.</summary>
    public event Action<int, int>? ProgressChanged;

    /// <summary>Fichier en cours de copie détecté dans le log robocopy, avec sa taille (en octets).</summary>
    public event Action<string, string, long>? FileStarted;

    /// <summary>Pourcentage de copie du fichier en cours (0 – 100).</summary>
    public event Action<double>? FileProgress;

    /// <summary>Statistiques de débit + ETA, recalculées en continu pendant la copie.</summary>
    public event Action<TransferStats>? TransferStatsChanged;

    /// <summary>
    /// Runs the jobs in order, one robocopy process at a time; cancellation ends the loop at the
    /// next job boundary or inside the running process and rethrows, so no result is returned on
    /// cancel.
    /// </summary>
    public async Task<CopyExecutionResult> RunAsync(
        List<CopyJob> jobs,
        bool move,
        CancellationToken ct)
    {
        // Clears any pause left from an earlier run, so a new run never starts with its process
        // suspended.
        PauseController.Reset();

        // Carte "chemin complet source → taille" pour enrichir chaque opération
        // affichée dans le journal avec la taille réelle du fichier.
        Dictionary<string, long> sizeIndex =
            await Task.Run(() => BuildSizeIndex(jobs), ct);

        // The total counts indexed files only, while handleLine counts every non-blank log line,
        // so processed can exceed total; the progress calls below widen the total to processed to
        // keep the ratio at or under 1.
        int total = sizeIndex.Count;
        long totalBytes = sizeIndex.Values.Sum();
        int processed = 0;
        bool allSuccess = true;

        // Suivi du débit global (tous fichiers confondus).
        var sw = Stopwatch.StartNew();
        double bytesCompleted = 0;      // octets des fichiers déjà copiés
        double currentFileSize = 0;
        double currentFilePercent = 0;  // 0-100
        double lastSampleSeconds = 0;
        double lastSampleBytes = 0;
        double smoothedSpeed = 0;

        void PublishStats()
        {
            // Bytes done are the completed files plus the share of the current file, e.g. 10 MB
            // committed plus 40% of a 5 MB file gives 12 MB.
            double done = bytesCompleted + currentFileSize * currentFilePercent / 100.0;
            double now = sw.Elapsed.TotalSeconds;
            double dt = now - lastSampleSeconds;

            // Samples closer than 0.2 s apart are dropped unless the transfer has reached the
            // total, so the final figure always gets published.
            if (dt < 0.2 && done < totalBytes) return; // évite les recalculs trop fréquents

            // Guards the division when two samples land at the same instant.
            if (dt <= 0.001) dt = 0.001;
            double speed = (done - lastSampleBytes) / dt;
            // Exponential smoothing with weight 0.3 on the newest sample: a previous 10 MB/s and a
            // new 20 MB/s give 13 MB/s. The first positive sample is taken as is.
            smoothedSpeed = smoothedSpeed <= 0 ? speed : smoothedSpeed * 0.7 + speed * 0.3;
            lastSampleBytes = done;
            lastSampleSeconds = now;

            // No time left is given below 1 KB/s, where the estimate would swing wildly, or once
            // nothing remains.
            TimeSpan? eta = smoothedSpeed > 1024 && totalBytes > done
                ? TimeSpan.FromSeconds((totalBytes - done) / smoothedSpeed)
                : null;

            TransferStatsChanged?.Invoke(new TransferStats
            {
                BytesDone = (long)done,
                BytesTotal = totalBytes,
                BytesPerSecond = Math.Max(0, smoothedSpeed),
                Eta = eta
            });
        }

        // Moves the current file's full size into the completed bytes, whatever percentage
        // robocopy last reported, and clears the current-file state.
        void CommitCurrentFile()
        {
            bytesCompleted += currentFileSize;
            currentFileSize = 0;
            currentFilePercent = 0;
        }

        void HandlePercent(double pct)
        {
            currentFilePercent = pct;
            FileProgress?.Invoke(pct);
            PublishStats();
        }

        foreach (CopyJob job in jobs)
        {
            ct.ThrowIfCancellationRequested();

            string label = job.Mode == CopyJobMode.FullTree
                ? $"{job.SourceDir} -> {job.DestDir} (dossier complet)"
                : $"{job.SourceDir} -> {job.DestDir} ({job.FileNames.Count} fichier(s))";
            LineLogged?.Invoke($"=== {(move ? "Déplacement" : "Copie")} : {label} ===");

            void handleLine(string line)
            {
                LineLogged?.Invoke(line);
                if (string.IsNullOrWhiteSpace(line)) return;

                // Every non-blank line counts, including skipped-file lines shown by /V, so this
                // is a count of log lines rather than of files copied.
                processed++;
                ProgressChanged?.Invoke(processed, Math.Max(total, processed));

                // Robocopy affiche le chemin complet du fichier sur ses lignes d'opération : on en profite
                // pour retrouver sa taille et suivre la progression des octets tous fichiers confondus.
                string? sourcePath = ExtractTrailingPath(line);
                // A path found in the index marks the start of a new file, so the previous file is
                // counted as finished; paths the index lacks leave the byte tracking as it is.
                if (sourcePath is not null && sizeIndex.TryGetValue(sourcePath, out long size))
                {
                    CommitCurrentFile();
                    currentFileSize = size;

                    // Chemin relatif depuis le dossier source du job, reporté sous sa destination.
                    string relative = Path.GetRelativePath(job.SourceDir, sourcePath);
                    string destPath = Path.Combine(job.DestDir, relative);
                    FileStarted?.Invoke(sourcePath, destPath, size);
                    PublishStats();
                }
            }

            try
            {
                int code = await RobocopyRunner.RunAsync(job, move, handleLine, HandlePercent, PauseController, ct);

                // After the process ends, the last file is committed so the bytes done reach their
                // final value for this job.
                CommitCurrentFile();
                PublishStats();

                // Robocopy exit codes of 8 and above mean failures; lower codes are treated as
                // success here.
                if (code >= 8)
                {
                    allSuccess = false;
                    LineLogged?.Invoke($"--- ERREUR (code robocopy {code}) ---");
                }
                else
                {
                    LineLogged?.Invoke($"--- OK (code robocopy {code}) ---");
                }
            }
            catch (OperationCanceledException)
            {
                LineLogged?.Invoke("--- Annulé ---");
                throw;
            }
        }

        // Forces the bar to its end state, since the running count may have stopped short of the
        // estimated total.
        ProgressChanged?.Invoke(Math.Max(total, processed), Math.Max(total, processed));

        return new CopyExecutionResult
        {
            Success = allSuccess,
            FilesProcessed = processed,
            JobCount = jobs.Count
        };
    }

    /// <summary>
    /// Construit un index "chemin complet" → taille (en octets) de tous les fichiers couverts par les jobs.
    /// </summary>
    private static Dictionary<string, long> BuildSizeIndex(List<CopyJob> jobs)
    {
        // Case-insensitive keys, because Windows paths are matched against robocopy's output
        // regardless of case.
        var index = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        foreach (CopyJob job in jobs)
        {
            if (job.Mode == CopyJobMode.FileList)
            {
                foreach (string name in job.FileNames)
                {
                    string fullPath = Path.Combine(job.SourceDir, name);
                    // Files that can't be read get size 0, so they count as files but add no
                    // bytes.
                    index[fullPath] = TryGetLength(fullPath);
                }
                continue;
            }

            IndexFilesRecursive(job.SourceDir, index);
        }

        return index;
    }

    private static void IndexFilesRecursive(string dir, Dictionary<string, long> index)
    {
        try
        {
            foreach (string file in Directory.GetFiles(dir))
                index[file] = TryGetLength(file);

            foreach (string sub in Directory.GetDirectories(dir))
                IndexFilesRecursive(sub, index);
        }
        catch (UnauthorizedAccessException) { }
        catch (IOException) { }
    }

    private static long TryGetLength(string path)
    {
        try { return new FileInfo(path).Length; }
        catch { return 0; }
    }

    /// <summary>
    /// Robocopy termine ses lignes d'opération (fichier copié, dossier scanné...) par un chemin absolu
    /// suivi du pourcentage. On récupère ce chemin s'il existe, sinon <c>null</c>.
    /// </summary>
    private static string? ExtractTrailingPath(string line)
    {
        string[] tokens = line.Split('\t', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0) return null;

        string last = tokens[^1];
        // Accepts only drive-letter paths such as "C:..." or UNC paths starting with "\\"; any
        // other last field returns null.
        return last.Length > 2 && (last[1] == ':' || last.StartsWith(@"\\")) ? last : null;
    }
}

public class CopyJob
{
    public required string SourceDir { get; init; }
    public required string DestDir { get; init; }
    public required CopyJobMode Mode { get; init; }

    /// <summary>Noms de fichiers isolés à la racine (mode <see cref="CopyJobMode.FileList"/>).</summary>
    public List<string> FileNames { get; init; } = new();
}
