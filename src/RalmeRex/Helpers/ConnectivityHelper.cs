using Avalonia.Threading;
using RalmeRex.ViewModels;
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace RalmeRex.Helpers
{
    // Pauses uploads while this machine has no network. It reads the machine's own network state
    // (and counts a Microsoft address that the setting points at this machine as reachable); it probes no host.
    public static class ConnectivityHelper
    {
        private static readonly object _lock = new object();
        private static TaskCompletionSource _nextOnline = NewSignal();
        private static ExportProgressViewModel? _viewModel;
        private static string? _textBeforeOffline;
        private static bool _started;

        public static bool IsOnline => MicrosoftEndpoints.IsLocal || NetworkInterface.GetIsNetworkAvailable();

        /// <summary>
        /// Waiters resume off the network event thread instead of running inline inside
        /// TrySetResult.
        /// </summary>
        private static TaskCompletionSource NewSignal() => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        public static void Start(ExportProgressViewModel viewModel)
        {
            lock (_lock)
            {
                _viewModel = viewModel;
                // A repeated Start only swaps the view model; the handler stays subscribed once.
                if (_started)
                    return;
                _started = true;
                NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            }
        }

        public static void Stop()
        {
            lock (_lock)
            {
                if (_started)
                    NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
                _started = false;
                _viewModel = null;
            }
        }

        private static void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
        {
            var viewModel = _viewModel;
            if (IsOnline)
            {
                TaskCompletionSource signal;
                lock (_lock)
                {
                    // The signal is swapped under the lock and completed outside it. Each online
                    // event wakes every current waiter once, and later callers wait for the next
                    // event.
                    signal = _nextOnline;
                    _nextOnline = NewSignal();
                }
                signal.TrySetResult();
                // The status text is restored only if an offline event recorded it earlier.
                if (viewModel != null && _textBeforeOffline != null)
                    Dispatcher.UIThread.Post(() => viewModel.CurrentFolderName = _textBeforeOffline);
            }
            else if (viewModel != null)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    _textBeforeOffline = viewModel.CurrentFolderName;
                    viewModel.CurrentFolderName = "Waiting for the network connection...";
                });
            }
        }

        // Returns at once when online; else waits until the network is back.
        public static async Task WaitIfOfflineAsync(CancellationToken token)
        {
            while (!IsOnline)
            {
                token.ThrowIfCancellationRequested();
                // The 2-second delay re-checks IsOnline even if no event arrives. Cancellation is
                // raised by the checks rather than by WhenAny.
                await Task.WhenAny(WaitForNextOnlineAsync(token), Task.Delay(TimeSpan.FromSeconds(2), token));
            }
            token.ThrowIfCancellationRequested();
        }

        // Completes the next time the network comes back.
        public static Task WaitForNextOnlineAsync(CancellationToken token)
        {
            Task signal;
            lock (_lock)
                signal = _nextOnline.Task;
            // The token cancels only this caller's wait, never the shared signal.
            return signal.WaitAsync(token);
        }
    }
}
