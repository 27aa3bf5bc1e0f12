/*
 * Holds bindable counters and file paths for one processing run over an OST or PST file. Refresh
 * pulls the success, skipped, failed and failed-attachment counts from an attached
 * IncrementalHelper. The two retry counters feed formatted progress strings. Two cancellation
 * sources give separate tokens for failed-item and failed-attachment processing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RalmeRex.Helpers;
using RalmeRex.ViewModels;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace RalmeRex.Models
{
    public class Email : ViewModelBase
    {
        public string To { get; set; }
        public string From { get; set; }
        public string Subject { get; set; }
    }

    public partial class HistoryInfo : ViewModelBase
    {
        /// <summary>
        /// The toolkit's generator turns each [ObservableProperty] field into a PascalCase
        /// property, such as TotalItems, that raises change notifications. Set values through those
        /// properties so bindings update.
        /// </summary>
        [ObservableProperty]
        public int totalItems = 0;
        [ObservableProperty]
        public int successCount = 0;
        [ObservableProperty]
        public int skippedCount = 0;
        [ObservableProperty]
        public int failedCount = 0;

        [ObservableProperty]
        public int retryFailedCount = 0;

        [ObservableProperty]
        public int retryAttachFailedCount = 0;

        [ObservableProperty]
        public bool isFailedProcessing = false;

        [ObservableProperty]
        public int failedAttachmentCount = 0;

        [ObservableProperty]
        public bool isFailedAttachmentProcessing = false;

        /// <summary>
        /// Optional; while it is null, Refresh leaves every count unchanged.
        /// </summary>
        public IncrementalHelper tracker;
        public CancellationTokenSource FailedCancellationTokenSource;
        public CancellationTokenSource FailedAttachmentCancellationTokenSource;
        public required string OstFileName { get; set; }
        public required string OstFilePath { get; set; }
        /// <summary>
        /// Alias of OstFileName that shares the same storage, so setting either one changes both;
        /// PstFilePath does the same for OstFilePath.
        /// </summary>
        public string PstFileName
        {
            get => OstFileName;
            set => OstFileName = value;
        }
        public string PstFilePath
        {
            get => OstFilePath;
            set => OstFilePath = value;
        }
        public required string UserEmail { get; set; }
        public required string LogFilePath { get; set; }

        /// <summary>
        /// Example: RetryFailedCount 3 and FailedCount 10 give "(3/10)".
        /// </summary>
        public string RetrySuccessCount => $"({RetryFailedCount}/{FailedCount})";

        public string AttachmentSuccessCount => $"({RetryAttachFailedCount}/{FailedAttachmentCount})";
        public string DbFolderPath { get; set; }

        public DateTime? Date { get; set; }

        /// <summary>
        /// Falls back to CancellationToken.None when no source is attached, giving a token that can
        /// never be cancelled.
        /// </summary>
        public CancellationToken FailedCancellationToken => FailedCancellationTokenSource?.Token ?? CancellationToken.None;

        public CancellationToken FailedAttachmentCancellationToken => FailedAttachmentCancellationTokenSource?.Token ?? CancellationToken.None;

        public void Refresh()
        {
            if (tracker != null)
            {
                SuccessCount = tracker.GetSuccessEntryCount();
                SkippedCount = tracker.GetSkippedCount();
                FailedCount = tracker.GetFailedEntryCount();
                FailedAttachmentCount = tracker.GetFailedAttachmentCount();
            }

        }

        public async Task CancelProcessing()
        {
            // Cancels only the failed-item source; the attachment source is left as it is.
            await FailedCancellationTokenSource.CancelAsync();
        }

        /// <summary>
        /// Raises the notification for the derived RetrySuccessCount, which has no setter and would
        /// otherwise never notify bindings.
        /// </summary>
        partial void OnRetryFailedCountChanged(int value)
        {
            OnPropertyChanged(nameof(RetrySuccessCount));
        }

        partial void OnRetryAttachFailedCountChanged(int value)
        {
            OnPropertyChanged(nameof(AttachmentSuccessCount));
        }
    }
}
