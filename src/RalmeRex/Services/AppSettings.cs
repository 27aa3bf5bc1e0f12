/*
 * Settings data holding the last opened file path, which may be null.
 */
namespace RalmeRex.Services
{
    public class AppSettings
    {
        public string? LastOpenedFile { get; set; }
    }

}
