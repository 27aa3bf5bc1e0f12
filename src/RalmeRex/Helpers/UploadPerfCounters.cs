namespace RalmeRex.Helpers
{
    // Running totals of one upload (bytes counted before a request is sent).
    public struct UploadPerfCounters
    {
        public long size;
    }
}
