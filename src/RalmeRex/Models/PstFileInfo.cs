/*
 * Represents one PST file in processing and exposes its status, progress, timing, error and log
 * fields as observable properties for binding. The constructor reads the path, name, a readable
 * size and the last write time from the file system once. ItemsProcessed shows progress as a
 * processed/total string. Cancellation runs through a CancellationTokenSource that is assigned
 * from outside, signalled by CancelProcessing and released by Dispose.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using RalmeRex.Helpers;
using RalmeRex.Helpers.Enums;
using RalmeRex.ViewModels;
using static RalmeRex.Helpers.Utils;


namespace RalmeRex.Models;

public partial class PstFileInfo : ObservableObject
{
    [ObservableProperty]
    private Status status;
    public string FilePath { get; set; }
    public string FileName { get; set; }
    public string Size { get; set; }
    public DateTime LastModifiedDate { get; set; }
    [ObservableProperty]
    private int totalItems = 100;
    private int processedItems;

    /// <summary>
    /// The setter also raises a change for ItemsProcessed, because that property is computed and
    /// has no change notification of its own.
    /// </summary>
    public int ProcessedItems
    {
        get => processedItems;
        set
        {
            SetProperty(ref processedItems, value);
            OnPropertyChanged(nameof(ItemsProcessed));
        }
    }

    /// <summary>
    /// With the default TotalItems of 100 and 37 processed items, this shows "37/100".
    /// </summary>
    public string ItemsProcessed => $"{processedItems}/{TotalItems}";

    [ObservableProperty]
    private DateTime? startTime = DateTime.Now;
    [ObservableProperty]
    private DateTime? endTime = DateTime.Now;
    public IncrementalHelper Tracker { get; set; }
    public CancellationTokenSource ProcessingCancellationTokenSource { get; set; }
    /// <summary>
    /// ProcessingCancellationTokenSource must be assigned before this is read, otherwise reading
    /// Token throws NullReferenceException.
    /// </summary>
    public CancellationToken ProcessingCancellationToken => ProcessingCancellationTokenSource.Token;
    [ObservableProperty]
    private string error = string.Empty;
    [ObservableProperty]
    private string logPath = string.Empty;
    [ObservableProperty]
    private string logDirectory = string.Empty;

    public PstFileInfo(string filePath)
    {
        // The constructor reads FileInfo.Length through GetFileSize, which throws
        // FileNotFoundException if the path does not exist.
        var fileInfo = new System.IO.FileInfo(filePath);
        FilePath = filePath;
        FileName = System.IO.Path.GetFileName(filePath);
        Size = GetFileSize(fileInfo);
        LastModifiedDate = fileInfo.LastWriteTime;
    }
    /// <summary>
    /// Integer division truncates toward zero, so 1,572,864 bytes gives "1 MB" and 1023 bytes gives
    /// "1023 Bytes".
    /// </summary>
    private string GetFileSize(System.IO.FileInfo fileInfo)
    {
        var size = fileInfo.Length;
        if (size >= 1024 * 1024 * 1024) // GB
            return $"{size / (1024 * 1024 * 1024)} GB";
        if (size >= 1024 * 1024) // MB
            return $"{size / (1024 * 1024)} MB";
        if (size >= 1024) // KB
            return $"{size / 1024} KB";
        return $"{size} Bytes";
    }
    public async Task CancelProcessing()
    {
        await ProcessingCancellationTokenSource.CancelAsync();
    }
    public void Dispose()
    {
        // The null-conditional call makes this do nothing when no token source was ever assigned.
        ProcessingCancellationTokenSource?.Dispose();
    }
}
