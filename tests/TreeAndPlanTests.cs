/*
 * Tests FileTreeBuilder and CopyJobPlanner on real folders under Root. The tests cover the order,
 * sizes and counts of a scan, the three-state check cascade, and how checked items turn into copy
 * jobs.
 */
using CopyMoveTool.Models;
using CopyMoveTool.Services;

namespace CopyMoveTool.Tests;

public class TreeAndPlanTests : TempTree
{
    [Fact]
    public void Loading_ListsFoldersThenFilesIgnoringCase_WithSizesAndCounts()
    {
        Write("Beta/inner/x.bin", 5);
        Directory.CreateDirectory(Path.Combine(Root, "alpha"));
        Write("B.txt", 3);
        Write("a.txt", 1200);
        FileTreeItem root = new("root", Root, true, null);
        ScanProgress? last = null;

        List<FileTreeItem> items = FileTreeBuilder.BuildChildren(Root, root, p => last = p);

        // Folders come before files, each group sorted ignoring case, so "alpha" precedes "Beta"
        // and "a.txt" precedes "B.txt".
        Assert.Equal(new[] { "alpha", "Beta", "a.txt", "B.txt" }, items.Select(i => i.Name));
        Assert.Equal(new[] { true, true, false, false }, items.Select(i => i.IsDirectory));
        Assert.Equal(1200, items[2].SizeBytes);
        // 1200 bytes shows as 1.2 Ko. The comma is swapped so the assertion holds whatever decimal
        // separator the culture uses.
        Assert.Equal("1.2 Ko", items[2].SizeDisplay.Replace(',', '.'));
        Assert.Equal(5, items[1].Children.Single().Children.Single().SizeBytes);
        // The last progress report counts three folders (alpha, Beta, Beta/inner) and three files.
        Assert.Equal((3, 3), (last!.DirCount, last.FileCount));
        // A missing folder gives an empty list rather than an exception.
        Assert.Empty(FileTreeBuilder.BuildChildren(Path.Combine(Root, "missing"), root));
    }

    [Fact]
    public void Ticking_UncheckedFileLeavesFoldersAboveIndeterminate_CheckedFolderChecksAllUnder()
    {
        Write("top/sub/f1.txt", 1);
        Write("top/sub/f2.txt", 1);
        Write("top/g.txt", 1);
        FileTreeItem root = Load(Root);

        Find(root, "top/sub/f1.txt").IsChecked = false;

        // One unchecked file makes every folder above it indeterminate (null), while its siblings
        // stay checked.
        Assert.Null(Find(root, "top/sub").IsChecked);
        Assert.Null(Find(root, "top").IsChecked);
        Assert.True(Find(root, "top/g.txt").IsChecked);

        // Checking a folder pushes true down to every item below it.
        Find(root, "top").IsChecked = true;

        Assert.True(Find(root, "top/sub").IsChecked);
        Assert.True(Find(root, "top/sub/f1.txt").IsChecked);
    }

    [Fact]
    public void Planning_MakesRootFilesFirst_FullFoldersWhole_PartFoldersDescended()
    {
        Write("r1.txt", 1);
        Write("r2.txt", 1);
        Write("full/f.txt", 1);
        Write("none/n.txt", 1);
        Write("part/inner/i.txt", 1);
        Write("part/loose1.txt", 1);
        Write("part/loose2.txt", 1);
        FileTreeItem root = Load(Root);
        Find(root, "r2.txt").IsChecked = false;
        Find(root, "none").IsChecked = false;
        Find(root, "part/loose2.txt").IsChecked = false;
        string dest = Path.Combine(Root, "dest");

        // The expected jobs come in this order: the checked root files as one list, the fully
        // checked folder whole, nothing for the unchecked folder, and for the partly checked
        // folder first its full subfolder whole, then its remaining checked files as a list.
        List<CopyJob> jobs = CopyJobPlanner.Plan(root.Children, Root, dest);

        Assert.Equal(
            new[]
            {
                (CopyJobMode.FileList, Root, dest, "r1.txt"),
                (CopyJobMode.FullTree, Path.Combine(Root, "full"), Path.Combine(dest, "full"), ""),
                (CopyJobMode.FullTree, Path.Combine(Root, "part", "inner"), Path.Combine(dest, "part", "inner"), ""),
                (CopyJobMode.FileList, Path.Combine(Root, "part"), Path.Combine(dest, "part"), "loose1.txt"),
            },
            jobs.Select(j => (j.Mode, j.SourceDir, j.DestDir, string.Join(",", j.FileNames))));
    }
}
