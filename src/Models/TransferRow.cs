/*
 * Progress row for one transferred file. The name, destination and size are fixed when the row is
 * created, while every set of Percent raises PropertyChanged so that bound views refresh.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CopyMoveTool.Models;

public class TransferRow : INotifyPropertyChanged
{
    private double _percent;

    public required string FileName { get; init; }
    public required string DestPath { get; init; }
    public required long SizeBytes { get; init; }

    public double Percent
    {
        get => _percent;
        set { _percent = value; Notify(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
