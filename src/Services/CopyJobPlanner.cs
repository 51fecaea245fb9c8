/*
 * Turns a checked file tree into the list of robocopy jobs to run. Plan walks the top-level items
 * and CollectPartial repeats the same rules inside each partly checked folder: unchecked items are
 * skipped, fully checked folders become one FullTree job, and partly checked folders are descended
 * into. Checked files are grouped into one FileList job per folder. Each destination path is built
 * by joining the parent destination with the item's Name, one level at a time, so the source
 * layout is mirrored under destRoot.
 */
using System.IO;
using CopyMoveTool.Models;

namespace CopyMoveTool.Services;

/// <summary>
/// Convertit l'arborescence cochée en "jobs" de copie pour robocopy :
/// - un dossier entièrement coché = 1 job en récursif complet ;
/// - un dossier partiellement coché = descente dedans ;
/// - les fichiers cochés à la racine = 1 job regroupé.
/// </summary>
public static class CopyJobPlanner
{
    public static List<CopyJob> Plan(IReadOnlyList<FileTreeItem> rootItems, string sourceRoot, string destRoot)
    {
        var jobs = new List<CopyJob>();
        var rootFiles = new List<string>();

        foreach (FileTreeItem item in rootItems)
        {
            // IsChecked is a nullable bool, so this skips only items that are explicitly
            // unchecked; a null (partly checked) folder falls through to the descent below.
            if (item.IsChecked == false) continue;

            if (!item.IsDirectory)
            {
                rootFiles.Add(item.Name);
                continue;
            }

            string destDir = Path.Combine(destRoot, item.Name);

            // true means the whole subtree is selected, so robocopy copies it recursively; null
            // means the folder is entered through CollectPartial instead.
            if (item.IsChecked == true)
            {
                jobs.Add(new CopyJob { SourceDir = item.FullPath, DestDir = destDir, Mode = CopyJobMode.FullTree });
            }
            else
            {
                CollectPartial(item, destDir, jobs);
            }
        }

        if (rootFiles.Count > 0)
        {
            // Insert(0) puts the root-level files job ahead of every folder job that was added
            // during the loop.
            jobs.Insert(0, new CopyJob
            {
                SourceDir = sourceRoot,
                DestDir = destRoot,
                Mode = CopyJobMode.FileList,
                FileNames = rootFiles
            });
        }

        return jobs;
    }

    /// <summary>
    /// Recursive: for a partly checked folder, each checked subfolder becomes a job or is descended
    /// into first, and the folder's own checked files follow as one FileList job.
    /// </summary>
    private static void CollectPartial(FileTreeItem dir, string destDir, List<CopyJob> jobs)
    {
        var filesHere = new List<string>();

        foreach (FileTreeItem child in dir.Children)
        {
            if (child.IsChecked == false) continue;

            if (!child.IsDirectory)
            {
                filesHere.Add(child.Name);
                continue;
            }

            string childDest = Path.Combine(destDir, child.Name);

            if (child.IsChecked == true)
            {
                jobs.Add(new CopyJob { SourceDir = child.FullPath, DestDir = childDest, Mode = CopyJobMode.FullTree });
            }
            else
            {
                CollectPartial(child, childDest, jobs);
            }
        }

        // A folder whose checked children are all subfolders adds no job for itself, only the jobs
        // of those subfolders.
        if (filesHere.Count > 0)
        {
            jobs.Add(new CopyJob
            {
                SourceDir = dir.FullPath,
                DestDir = destDir,
                Mode = CopyJobMode.FileList,
                FileNames = filesHere
            });
        }
    }
}
