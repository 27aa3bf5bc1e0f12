/*
 * Turns HTML strings into A4 PDF bytes with one shared headless Chromium, which is launched at
 * construction and relaunched when it disconnects. Each render gets its own browser context and
 * page, a semaphore caps how many run at once, and routes can abort requests that would leave the
 * machine. The launch task in _browserResourcesTask is read without a lock on the fast path and
 * replaced only under _initializationGate, so concurrent callers that find a dead browser share
 * one relaunch. A render that fails because its target closed is retried once on a forced
 * relaunch. DisposeAsync closes the browser and the driver and disposes both semaphores, after
 * which renders throw ObjectDisposedException.
 */
using Microsoft.Playwright;

namespace RalmeRex.Services;

public sealed class PlaywrightPdfService : IAsyncDisposable
{
    private const int DefaultMaxConcurrentTabs = 4;
    private const int DefaultSetContentTimeoutMs = 30_000;
    /// <summary>
    /// Passed to both the primary launch and the msedge fallback launch.
    /// </summary>
    private static readonly string[] ChromiumArguments =
    [
        "--disable-gpu",
        "--no-sandbox",
        "--disable-dev-shm-usage"
    ];

    // The browser to print with: NORDELIX_CHROMIUM_PATH, else the system's chromium where present, else Playwright's own.
    private static readonly string? ChromiumPath =
        Environment.GetEnvironmentVariable("NORDELIX_CHROMIUM_PATH") is { Length: > 0 } path ? path
        : File.Exists("/usr/bin/chromium") ? "/usr/bin/chromium" : null;

    /// <summary>
    /// Counts free tab slots, starting at maxConcurrentTabs; each render holds one slot from before
    /// its context opens until after its page and context close.
    /// </summary>
    private readonly SemaphoreSlim _concurrencyGate;
    private readonly SemaphoreSlim _initializationGate = new(1, 1);
    /// <summary>
    /// Replaced only inside _initializationGate, so a caller that captured the old task can detect
    /// a swap by reference.
    /// </summary>
    private Task<BrowserResources> _browserResourcesTask;
    private readonly int _setContentTimeoutMs;
    private readonly bool _blockExternalRequests;
    /// <summary>
    /// An int rather than a bool so Interlocked.Exchange can flip it from 0 to 1 exactly once.
    /// </summary>
    private int _disposed;

    public PlaywrightPdfService(
        int maxConcurrentTabs = DefaultMaxConcurrentTabs,
        int setContentTimeoutMs = DefaultSetContentTimeoutMs,
        bool blockExternalRequests = true)
    {
        if (maxConcurrentTabs < 1) throw new ArgumentOutOfRangeException(nameof(maxConcurrentTabs));
        if (setContentTimeoutMs < 1) throw new ArgumentOutOfRangeException(nameof(setContentTimeoutMs));

        _concurrencyGate = new SemaphoreSlim(maxConcurrentTabs, maxConcurrentTabs);
        _setContentTimeoutMs = setContentTimeoutMs;
        _blockExternalRequests = blockExternalRequests;
        // The launch starts here but is not awaited, so a failed launch surfaces on the first
        // EnsureInitializedAsync or render call.
        _browserResourcesTask = InitializeAsync();
    }

    /// <summary>
    /// Hands out whichever launch task is current, so after a relaunch it returns the new one.
    /// </summary>
    public Task EnsureInitializedAsync() => _browserResourcesTask;

    public async Task<byte[]> RenderHtmlToPdfAsync(string html, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        if (html == null)
            throw new ArgumentNullException(nameof(html));

        // Retry once if the browser dies mid-session (e.g. crash under concurrency pressure).
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // The second pass forces a fresh browser, because the first pass only gets here after
            // a closed-target failure.
            BrowserResources resources = await GetBrowserResourcesAsync(forceRecreate: attempt > 0).ConfigureAwait(false);

            await _concurrencyGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // WaitAsync can succeed just as the token fires, so cancellation is checked again
                // before any browser work begins.
                cancellationToken.ThrowIfCancellationRequested();

                IBrowserContext? context = null;
                IPage? page = null;

                try
                {
                    // Isolate session state per request.
                    context = await resources.Browser.NewContextAsync(new BrowserNewContextOptions
                    {
                        ViewportSize = null
                    }).ConfigureAwait(false);

                    // Keep PDF rendering deterministic and offline-friendly.
                    if (_blockExternalRequests)
                    {
                        // Aborted requests fail inside the page, and loading carries on without
                        // them.
                        await context.RouteAsync("**/*", route => ShouldBlockRequest(route.Request.Url)
                            ? route.AbortAsync()
                            : route.ContinueAsync()).ConfigureAwait(false);
                    }

                    page = await context.NewPageAsync().ConfigureAwait(false);

                    // The load is capped at _setContentTimeoutMs; a timeout error is not a
                    // closed-target error, so it propagates without a retry.
                    await page.SetContentAsync(html, new PageSetContentOptions
                    {
                        // Chromium PDF generation needs the full page structure to be available.
                        // DOMContentLoaded returns too early for some OLM message HTML bodies.
                        WaitUntil = WaitUntilState.Load,
                        Timeout = _setContentTimeoutMs
                    }).ConfigureAwait(false);

                    // Produces an A4 page with 20px margins on every side and prints CSS
                    // backgrounds.
                    var pdfBytes = await page.PdfAsync(new PagePdfOptions
                    {
                        Format = "A4",
                        PrintBackground = true,
                        Margin = new Margin
                        {
                            Top = "20px",
                            Bottom = "20px",
                            Left = "20px",
                            Right = "20px"
                        }
                    }).ConfigureAwait(false);

                    return pdfBytes;
                }
                catch (Exception ex) when (attempt == 0 && IsTargetClosed(ex))
                {
                    // Browser died — fall through to retry.
                }
                finally
                {
                    if (page is not null)
                    {
                        // Closing can fail when the browser has already died, and cleanup must not
                        // hide the original result or error.
                        try { await page.CloseAsync().ConfigureAwait(false); } catch (Exception) { }
                    }

                    if (context is not null)
                    {
                        try { await context.CloseAsync().ConfigureAwait(false); } catch (Exception) { }
                    }
                }
            }
            finally
            {
                _concurrencyGate.Release();
            }
        }

        // Reports the same closed-target error that triggers the retry.
        throw new PlaywrightException("Target page, context or browser has been closed.");
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first caller proceeds; repeated or concurrent calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
            return;

        try
        {
            // A launch that is still pending is neither awaited nor closed here.
            if (_browserResourcesTask.IsCompletedSuccessfully)
            {
                var resources = await _browserResourcesTask.ConfigureAwait(false);
                await resources.Browser.CloseAsync().ConfigureAwait(false);
                resources.Playwright.Dispose();
            }
            else if (_browserResourcesTask.IsFaulted)
            {
                // Reading Exception marks the faulted task as observed, so it does not raise
                // TaskScheduler.UnobservedTaskException.
                _ = _browserResourcesTask.Exception;
            }
        }
        finally
        {
            _initializationGate.Dispose();
            _concurrencyGate.Dispose();
        }
    }

    /// <summary>
    /// Works like double-checked locking. The fast path reuses a connected browser without taking
    /// the gate, and a faulted launch task rethrows here on every call.
    /// </summary>
    private async Task<BrowserResources> GetBrowserResourcesAsync(bool forceRecreate)
    {
        Task<BrowserResources> current = _browserResourcesTask;

        if (!forceRecreate)
        {
            var resources = await current.ConfigureAwait(false);
            if (resources.Browser.IsConnected)
                return resources;
        }

        await _initializationGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Suppose two renders hit a crash at once. The first relaunches, and the second then
            // sees replaced true and reuses the new browser instead of launching a third.
            bool replaced = !ReferenceEquals(current, _browserResourcesTask);
            current = _browserResourcesTask;
            if (!forceRecreate || replaced)
            {
                var resources = await current.ConfigureAwait(false);
                if (resources.Browser.IsConnected)
                    return resources;
            }

            // The field is assigned before the await so later callers wait on the new launch; if
            // that launch fails, the field keeps the faulted task.
            _browserResourcesTask = InitializeAsync();
            var recreated = await _browserResourcesTask.ConfigureAwait(false);

            // The old browser is shut down only after its replacement is up, and errors are
            // ignored because it may already be dead.
            if (current.IsCompletedSuccessfully)
            {
                try
                {
                    var oldResources = await current.ConfigureAwait(false);
                    await oldResources.Browser.CloseAsync().ConfigureAwait(false);
                    oldResources.Playwright.Dispose();
                }
                catch { }
            }

            return recreated;
        }
        finally
        {
            _initializationGate.Release();
        }
    }

    /// <summary>
    /// A null ChromiumPath lets Playwright choose its own bundled browser.
    /// </summary>
    private async Task<BrowserResources> InitializeAsync()
    {
        IPlaywright playwright = await Microsoft.Playwright.Playwright.CreateAsync().ConfigureAwait(false);
        try
        {
            try
            {
                var browser = await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
                {
                    Headless = true,
                    ExecutablePath = ChromiumPath,
                    Args = ChromiumArguments
                }).ConfigureAwait(false);

                return new BrowserResources(playwright, browser);
            }
            catch (PlaywrightException ex) when (IsMissingBrowserExecutable(ex))
            {
                var fallbackBrowser = await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
                {
                    Headless = true,
                    Channel = "msedge",
                    Args = ChromiumArguments
                }).ConfigureAwait(false);

                return new BrowserResources(playwright, fallbackBrowser);
            }
        }
        catch
        {
            // Any launch failure, including one from the fallback, disposes the driver before
            // rethrowing so it is not left running.
            playwright.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Decides by case-insensitive substrings of the error message, so it depends on Playwright's
    /// wording.
    /// </summary>
    private static bool IsMissingBrowserExecutable(PlaywrightException ex)
    {
        var message = ex.Message ?? string.Empty;
        return message.Contains("Executable doesn't exist", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Looks like Playwright was just installed or updated", StringComparison.OrdinalIgnoreCase)
            || message.Contains("playwright install", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Please run the following command", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Also matched by message, so a crash reported through any exception type with this text
    /// starts the retry.
    /// </summary>
    private static bool IsTargetClosed(Exception ex)
    {
        var message = ex.Message ?? string.Empty;
        return message.Contains("Target page, context or browser has been closed", StringComparison.OrdinalIgnoreCase)
            || message.Contains("TargetClosedException", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ShouldBlockRequest(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return true;

        // Allow inline/local payloads so embedded resources can still render.
        if (url.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("//", StringComparison.Ordinal)
            || url.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase);
    }

    private void ThrowIfDisposed()
    {
        // Volatile.Read sees the value written by Interlocked.Exchange in DisposeAsync even from
        // another thread.
        if (Volatile.Read(ref _disposed) == 1)
            throw new ObjectDisposedException(nameof(PlaywrightPdfService));
    }

    /// <summary>
    /// Pairs the driver with the browser it launched so both can be shut down together when the
    /// browser is replaced or disposed.
    /// </summary>
    private sealed class BrowserResources
    {
        public BrowserResources(
            IPlaywright playwright,
            IBrowser browser)
        {
            Playwright = playwright;
            Browser = browser;
        }

        public IPlaywright Playwright { get; }
        public IBrowser Browser { get; }
    }
}
