/*
 * Holds one input file's run state and results for the window. Only State raises PropertyChanged,
 * so Output, MapId and Result are set before State changes.
 */
using System.ComponentModel;
using GarriLia.Anonymizer.Core;

namespace GarriLia.Anonymizer;

public enum JobState { Waiting, Running, Done, Blocked }

/// <summary>One file of a run and what became of it.</summary>
public sealed class Job(string input) : INotifyPropertyChanged
{
    private JobState _state;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Input { get; } = input;
    public string FileName => Path.GetFileName(Input);
    public string? Output { get; set; }
    public Guid? MapId { get; set; }
    public RunResult? Result { get; set; }
    public bool IsBlocked => State == JobState.Blocked;

    public JobState State
    {
        get => _state;
        set { _state = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State))); }
    }

    /// <summary>
    /// Divides by 1024 until the size is below 1024 or the unit is GB, and prints one decimal: 1536
    /// gives 1.5 KB, and 5 TB stays as 5120.0 GB.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        double size = bytes;
        var unit = 0;
        for (; size >= 1024 && unit < units.Length - 1; unit++) size /= 1024;
        return $"{size:0.0} {units[unit]}";
    }
}
