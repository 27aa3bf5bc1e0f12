namespace RalmeRex.Helpers
{
    // What MainWindow hands to the licensing library when it starts it.
    public static class TLLIntegrationHelper
    {
        public const string InitChunk = "NordeLix OLM to Office 365 Migration Tool";
    }
}
