/*
 * Tracks one source mailbox file in the UI. Its name, size and modified time are read once at
 * construction, and observable status, progress, timing, error and log fields are updated during
 * processing. Cancellation runs through a token source that must be assigned before the token is
 * read or CancelProcessing is called, and Dispose releases it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RalmeRex.Helpers;
using RalmeRex.Helpers.Enums;
using System;

namespace RalmeRex.Models
{
    public partial class OstFileInfo : ObservableObject
    {
        [ObservableProperty]
        private Status status;

        [ObservableProperty]
        private int totalItems = 100;

        private int processedItems = 0;

        /// <summary>
        /// Written by hand so that a change also notifies ItemsProcessed, which is computed from
        /// this value and TotalItems.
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
        /// With the defaults this reads "0/100".
        /// </summary>
        public string ItemsProcessed => $"{processedItems}/{TotalItems}";

        [ObservableProperty]
        private DateTime? startTime = DateTime.Now;

        [ObservableProperty]
        private DateTime? endTime = DateTime.Now;


        // Constructor
        public OstFileInfo(string filePath)
        {
            // FileInfo.Length throws FileNotFoundException if the path does not exist, so the file
            // must exist when this object is created.
            var fileInfo = new FileInfo(filePath);
            FilePath = filePath;
            FileName = Path.GetFileName(filePath);
            Size = GetFileSize(fileInfo);
            LastModifiedDate = fileInfo.LastWriteTime;
        }

        public string FilePath { get; set; }
        public string FileName { get; set; }
        public string Size { get; set; }
        public DateTime LastModifiedDate { get; set; }

       
        [ObservableProperty]
        private string error = string.Empty;

        [ObservableProperty]
        private string logPath = string.Empty;

        [ObservableProperty]
        private string logDirectory = string.Empty;

        public IncrementalHelper Tracker { get; set; }
        public CancellationTokenSource ProcessingCancellationTokenSource { get; set; }
        public CancellationToken ProcessingCancellationToken => ProcessingCancellationTokenSource.Token;

        // Display file size
        private string GetFileSize(FileInfo fileInfo)
        {
            // Integer division truncates, so 1,610,612,736 bytes shows as "1 GB". The thresholds
            // are 2^30, 2^20 and 2^10 bytes.
            var sizeInBytes = fileInfo.Length;

            if (sizeInBytes >= 1073741824)
                return $"{sizeInBytes / 1073741824} GB";
            if (sizeInBytes >= 1048576)
                return $"{sizeInBytes / 1048576} MB";
            if (sizeInBytes >= 1024)
                return $"{sizeInBytes / 1024} KB";
            return $"{sizeInBytes} Bytes";
        }
        public async Task CancelProcessing()
        {
            await ProcessingCancellationTokenSource.CancelAsync();
        }
        public void Dispose()
        {
            ProcessingCancellationTokenSource?.Dispose();
        }
    }
}
