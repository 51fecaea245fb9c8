/*
 * Scans a directory recursively into a tree of FileTreeItem nodes, listing subfolders before
 * files, with each group sorted by path regardless of case. BuildChildren creates one
 * ScanProgress, and the recursive core updates it in place, so counts and the current path build
 * up across the whole scan. The callback receives it at the start and at the end of every
 * directory.
 */
using System.IO;

namespace CopyMoveTool.Models;

public class ScanProgress
{
    public int DirCount;
    public int FileCount;
    public string CurrentPath = "";
}

public static class FileTreeBuilder
{
    public static List<FileTreeItem> BuildChildren(
        string directoryPath,
        FileTreeItem parent,
        Action<ScanProgress>? onProgress = null)
    {
        return BuildChildrenCore(directoryPath, parent, onProgress, new ScanProgress());
    }

    private static List<FileTreeItem> BuildChildrenCore(
        string directoryPath,
        FileTreeItem parent,
        Action<ScanProgress>? onProgress,
        ScanProgress progress)
    {
        var items = new List<FileTreeItem>();
        try
        {
            // The same ScanProgress instance is passed on every call, so a callback that keeps the
            // reference sees later values rather than a snapshot.
            progress.CurrentPath = directoryPath;
            onProgress?.Invoke(progress);

            foreach (var dir in Directory.GetDirectories(directoryPath).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                progress.DirCount++;
                var item = new FileTreeItem(Path.GetFileName(dir), dir, true, parent);
                // Each subfolder is filled before the next sibling is visited, which makes the
                // tree build depth-first.
                item.Children.AddRange(BuildChildrenCore(dir, item, onProgress, progress));
                items.Add(item);
            }
            foreach (var file in Directory.GetFiles(directoryPath).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                var fi = new FileInfo(file);
                items.Add(new FileTreeItem(fi.Name, file, false, parent) { SizeBytes = fi.Length });
                progress.FileCount++;
            }
            onProgress?.Invoke(progress);
        }
        catch (UnauthorizedAccessException) { }
        catch (IOException) { }
        return items;
    }
}
