// ResilientRetryHandler.GetBackoffDelay as MigrationHelper.cs holds it: that file stays out of the build
// (its other methods belong to another product, see README), and GraphOfficeHelper.Requests.cs calls this one.
namespace RalmeRex.Helpers
{
    public partial class GraphOfficeHelper
    {
        private sealed partial class ResilientRetryHandler
        {
            private TimeSpan GetBackoffDelay(int attempt)
            {
                // The upper bound is exclusive, so jitter is 50 to 249 ms.
                int jitterMs = new Random().Next(50, 250);
                double exponentialMs = _baseDelay.TotalMilliseconds * Math.Pow(2, attempt) + jitterMs;
                // The cap applies after jitter is added, so capped delays carry none. A 1 s base
                // at attempt 3 gives 8 s plus jitter.
                return TimeSpan.FromMilliseconds(Math.Min(_maxDelay.TotalMilliseconds, exponentialMs));
            }
        }
    }
}
