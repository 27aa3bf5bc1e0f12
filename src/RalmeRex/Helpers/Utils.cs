namespace RalmeRex.Helpers
{
    // Imported statically by PstFileInfo; holds nothing that is called.
    public static class Utils
    {
    }
}

namespace RalmeRex.Helpers
{
    // Imported statically by GraphOfficeHelper.BatchedMigration.cs; holds nothing that is called.
    public static class CommonHelper
    {
    }
}
