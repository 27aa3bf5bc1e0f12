using Avalonia.Platform;
using System;
using System.IO;

namespace RalmeRex.Helpers
{
    public static class ResourceHelper
    {
        // Opens a file shipped as an Avalonia resource, e.g. "Assets/Aspose.Email.NET.lic".
        public static Stream GetResourceStream(string path)
        {
            var assemblyName = typeof(ResourceHelper).Assembly.GetName().Name;
            return AssetLoader.Open(new Uri($"avares://{assemblyName}/{path.TrimStart('/')}"));
        }
    }
}
