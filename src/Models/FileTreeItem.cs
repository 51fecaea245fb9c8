/*
 * Holds one node of a tri-state checkbox tree. Checking a folder pushes the value down to all its
 * descendants, and every change makes the parent recompute from its children, climbing toward the
 * root. Items start checked and collapsed, and only IsChecked and IsExpanded raise change
 * notifications.
 */
using System.ComponentModel;

namespace CopyMoveTool.Models;

public class FileTreeItem : INotifyPropertyChanged
{
    private bool? _isChecked = true;
    private bool _isExpanded = false;

    public string Name { get; }
    public string FullPath { get; }
    public bool IsDirectory { get; }
    public long SizeBytes { get; init; }
    public FileTreeItem? Parent { get; }
    public List<FileTreeItem> Children { get; } = new List<FileTreeItem>();

    public FileTreeItem(string name, string fullPath, bool isDirectory, FileTreeItem? parent)
    {
        Name = name;
        FullPath = fullPath;
        IsDirectory = isDirectory;
        Parent = parent;
    }

    public bool? IsChecked
    {
        get => _isChecked;
        set => SetIsChecked(value, true, true);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set { _isExpanded = value; OnPropertyChanged(nameof(IsExpanded)); }
    }

    public string IconKind => IsDirectory ? "Folder" : "File";
    public string SizeDisplay => IsDirectory ? "" : FormatSize(SizeBytes);

    public void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
    {
        // Returning when nothing changes ends the upward climb once an ancestor already holds the
        // right state.
        if (value == _isChecked) return;
        _isChecked = value;
        // Children are updated with updateParent false, so the parent is recomputed once
        // afterwards instead of once per child; a null value leaves the children as they are.
        if (updateChildren && value.HasValue)
            foreach (var child in Children) child.SetIsChecked(value, true, false);
        if (updateParent) Parent?.VerifyCheckState();
        OnPropertyChanged(nameof(IsChecked));
    }

    private void VerifyCheckState()
    {
        // Yields the shared value when every child agrees and null otherwise; for example,
        // children true and false give null, which in turn makes the grandparent recompute.
        bool? state = null;
        for (int i = 0; i < Children.Count; i++)
        {
            var next = Children[i].IsChecked;
            if (i == 0) { state = next; continue; }
            if (state != next) { state = null; break; }
        }
        SetIsChecked(state, false, true);
    }

    internal static string FormatSize(long bytes)
    {
        string[] sizes = { "o", "Ko", "Mo", "Go", "To" };
        double len = bytes;
        int i = 0;
        // Divides by 1024 until the value is below 1024 or the last unit is reached; 1536 gives
        // 1.5 in the second unit, while values under 1024 print with no decimals.
        while (len >= 1024 && i < sizes.Length - 1) { len /= 1024; i++; }
        return i == 0 ? $"{len:0} {sizes[i]}" : $"{len:0.0} {sizes[i]}";
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new(name));
}
