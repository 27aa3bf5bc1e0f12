namespace RalmeRex.Helpers
{
    // Imported statically by PstFileInfo; holds nothing that is called.
    public static class Utils
    {
    }
}
