using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace CopyMoveTool.Services;

/// <summary>
/// Lance réellement robocopy en processus (<see cref="Process"/> + <see cref="ProcessStartInfo"/>,
/// exactement comme un .bat le ferait) et diffuse sa sortie ligne par ligne en temps réel.
/// </summary>
public static class RobocopyRunner
{
    /// <summary>
    /// Démarre robocopy pour un <see cref="CopyJob"/> et retourne son code de sortie.
    /// </summary>
    /// <param name="job">Travail de copie.</param>
    /// <param name="move">Si true, ajoute /MOVE : robocopy déplace les fichiers (et supprime les dossiers vides au retour).</param>
    /// <param name="onLine">Ligne de log à afficher.</param>
    /// <param name="onProgress">Pourcentage (0-100) extrait des lignes de progression de robocopy.</param>
    /// <param name="pauseController">Contrôleur de pause/reprise à attacher au processus.</param>
    public static async Task<int> RunAsync(
        CopyJob job,
        bool move,
        Action<string> onLine,
        Action<double>? onProgress,
        PauseController? pauseController,
        CancellationToken ct)
    {
        ProcessStartInfo psi = new()
        {
            FileName = "robocopy.exe",
            Arguments = BuildArguments(job, move),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            // UseShellExecute = false est OBLIGATOIRE pour pouvoir rediriger stdout/stderr.
            UseShellExecute = false,
            CreateNoWindow = true,
            // robocopy écrit dans le code page console de Windows (ex: 850/437), pas en UTF-8.
            StandardOutputEncoding = Encoding.GetEncoding(850),
            StandardErrorEncoding = Encoding.GetEncoding(850),
        };

        using Process process = new() { StartInfo = psi };
        // Attached right after start, so a pause requested earlier suspends the process at once.
        process.Start();
        pauseController?.AttachProcess(process);

        // On lit stdout ET stderr en parallèle, caractère par caractère.
        // Important : robocopy rafraîchit son pourcentage de progression en ré-écrivant
        // sur place avec un retour chariot ("\r") SANS saut de ligne final. Un ReadLineAsync
        // classique n'émet donc rien tant qu'un "\n" n'est pas arrivé, ce qui reste bloqué
        // sur un pourcentage figé pendant toute la durée de la copie (état "Scanning...").
        Task stdoutTask = PumpStreamAsync(process.StandardOutput, onLine, onProgress, ct);
        Task stderrTask = PumpStreamAsync(process.StandardError, onLine, onProgress, ct);

        try
        {
            // With a paused process the wait only ends on cancel, and Kill then works on the
            // suspended tree.
            await process.WaitForExitAsync(ct);
            await Task.WhenAll(stdoutTask, stderrTask);
        }
        catch (OperationCanceledException)
        {
            // Kills the whole tree so no robocopy keeps copying after cancel; a kill that fails,
            // for example on a process already gone, is ignored.
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
            throw;
        }
        finally
        {
            // Always detached, even on failure, so later pause calls don't act on a dead handle.
            pauseController?.DetachProcess(process);
        }

        // Only reached once the process has exited; on cancel the exception is thrown instead.
        return process.ExitCode;
    }

    /// <summary>
    /// Lit un stream caractère par caractère et remonte chaque "ligne" selon deux terminateurs :
    /// - vrai saut de ligne ("\n", "\r\n") : ligne normale, journalisée telle quelle ;
    /// - retour chariot seul ("\r") : ligne de progression qui se rafraîchit sur place, on la
    ///   traite comme une ligne à part entière pour parser le pourcentage en temps réel.
    /// </summary>
    private static async Task PumpStreamAsync(
        StreamReader reader,
        Action<string> onLine,
        Action<double>? onProgress,
        CancellationToken ct)
    {
        char[] buffer = new char[4096];
        StringBuilder current = new();

        while (true)
        {
            int read;
            try
            {
                // On cancel the read loop just stops, and whatever text is buffered is still
                // emitted below.
                read = await reader.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }

            if (read == 0) break;

            for (int i = 0; i < read; i++)
            {
                char c = buffer[i];
                if (c == '\n')
                {
                    Emit(current, onLine, onProgress);
                    continue;
                }

                if (c == '\r')
                {
                    // "\r\n" : le "\n" qui suit émettra la ligne ; seul un "\r" isolé sert de séparateur.
                    if (i + 1 < read && buffer[i + 1] == '\n') continue;

                    Emit(current, onLine, onProgress);
                    continue;
                }

                current.Append(c);
            }
        }

        Emit(current, onLine, onProgress);
    }

    private static void Emit(StringBuilder sb, Action<string> onLine, Action<double>? onProgress)
    {
        // Empty segments between back-to-back separators are dropped.
        if (sb.Length == 0) return;

        string line = sb.ToString();
        sb.Clear();

        string trimmed = line.Trim();
        // A line that is a bare number followed by "%", such as "42.5%", is treated as progress
        // and left out of the log; a lone "%" is not matched.
        if (trimmed.Length > 1 && trimmed[^1] == '%' &&
            double.TryParse(trimmed[..^1], NumberStyles.Any, CultureInfo.InvariantCulture, out double pct))
        {
            onProgress?.Invoke(pct);
            return;
        }

        onLine(line);
    }

    private static string BuildArguments(CopyJob job, bool move)
    {
        List<string> parts = new() { Quote(job.SourceDir), Quote(job.DestDir) };

        if (job.Mode == CopyJobMode.FullTree)
        {
            parts.Add("/E"); // récursif incluant les dossiers vides
        }
        else
        {
            // In FileList mode the file names come after the two folders, as filters on the source
            // folder itself.
            parts.AddRange(job.FileNames.Select(Quote));
        }

        if (move) parts.Add("/MOVE");

        // /R: et /W: évitent qu'un fichier verrouillé bloque des minutes
        // (par défaut robocopy fait 1 000 000 de tentatives espacées de 30 s).
        parts.Add("/R:2");
        parts.Add("/W:2");

        // Journal lisible riche + progression.
        parts.Add("/V");   // mode verbeux : affiche les fichiers SAUTÉS (même inchangés) aux côtés de ceux copiés.
                           // Sans /V, robocopy ne journalise en détail que les copies, ce qui donne l'impression
                           // que le log saute directement de la source à la destination sans préciser ce qui est
                           // vraiment transféré.
        parts.Add("/NDL");   // pas de ligne par dossier examiné ; côté CopyExecutor on ne regarde que les fichiers
        // Those headers and summaries would otherwise count as processed lines in CopyExecutor.
        parts.Add("/NJH"); // pas d'en-tête de job robocopy
        parts.Add("/NJS"); // pas de résumé de fin de job robocopy

        return string.Join(" ", parts);
    }

    /// <summary>
    /// Envoie un argument à robocopy entre guillemets.
    /// Un antislash final placé juste avant le guillemet fermant serait lu comme un guillemet
    /// échappé (ex : "C:\Dossier\" avalerait l'argument suivant). On double donc l'antislash
    /// final pour que le guillemet ferme bien la valeur.
    /// </summary>
    private static string Quote(string value)
    {
        string trimmed = value.Trim();
        // "C:\" becomes "\"C:\\\"" so the closing quote stays a real quote.
        if (trimmed.EndsWith('\\'))
            trimmed += "\\";

        return "\"" + trimmed + "\"";
    }
}
