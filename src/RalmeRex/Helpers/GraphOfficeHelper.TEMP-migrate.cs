// TEMPORARY (area branch migrate): GetBackoffDelay as MigrationHelper.cs holds it, while that file stays out of this branch's build.
namespace RalmeRex.Helpers
{
    public partial class GraphOfficeHelper
    {
        private sealed partial class ResilientRetryHandler
        {
            private TimeSpan GetBackoffDelay(int attempt)
            {
                int jitterMs = new Random().Next(50, 250);
                double exponentialMs = _baseDelay.TotalMilliseconds * Math.Pow(2, attempt) + jitterMs;
                return TimeSpan.FromMilliseconds(Math.Min(_maxDelay.TotalMilliseconds, exponentialMs));
            }
        }
    }
}
