/*
 * Gives each test instance a fresh temporary folder. Helpers write zero-filled files, load trees
 * the way the main window does and find items by path, and Dispose deletes the whole folder.
 */
using CopyMoveTool.Models;

namespace CopyMoveTool.Tests;

/// <summary>A temporary folder per test, and trees loaded from it as the main window loads them.</summary>
public abstract class TempTree : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("copymovetool-").FullName;

    protected TempTree() => Services.Encodings.EnsureRegistered();

    protected string Write(string relative, int size)
    {
        string path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[size]);
        return path;
    }

    protected static FileTreeItem Load(string source)
    {
        FileTreeItem root = new(Path.GetFileName(source), source, true, null);
        root.Children.AddRange(FileTreeBuilder.BuildChildren(source, root));
        return root;
    }

    protected static FileTreeItem Find(FileTreeItem root, string relative) =>
        relative.Split('/').Aggregate(root, (item, name) => item.Children.Single(c => c.Name == name));

    public void Dispose() => Directory.Delete(Root, true);
}
