// Stand-in for System.Windows.Forms.Application (Windows only under .NET 10): only Restart(), which the
// licence windows call after an activation. It starts this program again with the arguments it was
// started with, then ends this process. (The licensing stand-in refuses every activation, so the
// program itself never reaches it.)

using System.Diagnostics;
using System.Reflection;

namespace System.Windows.Forms;

/// <summary>The application-wide call the program makes.</summary>
public static class Application
{
    /// <summary>Starts this program again with its original arguments and ends this process.</summary>
    /// <exception cref="InvalidOperationException">The program's executable can't be found or started; this process goes on.</exception>
    public static void Restart()
    {
        var start = BuildRestartInfo();
        using (var process = Process.Start(start))
        {
            if (process is null)
                throw new InvalidOperationException("The program could not be started again.");
        }
        Environment.Exit(0);
    }

    private static ProcessStartInfo BuildRestartInfo()
    {
        var processPath = Environment.ProcessPath
            ?? throw new InvalidOperationException("The program's executable is not known.");

        // Element 0 is the program itself; the rest are the arguments it was given.
        var arguments = Environment.GetCommandLineArgs().Skip(1).ToList();

        var start = new ProcessStartInfo(processPath)
        {
            UseShellExecute = false,
            WorkingDirectory = Environment.CurrentDirectory,
        };

        // Started as "dotnet Program.dll ...": the host needs the entry assembly named again.
        if (string.Equals(Path.GetFileNameWithoutExtension(processPath), "dotnet", StringComparison.OrdinalIgnoreCase))
        {
            var entry = Assembly.GetEntryAssembly()?.Location;
            if (string.IsNullOrEmpty(entry))
                throw new InvalidOperationException("The program's entry assembly is not known.");
            start.ArgumentList.Add(entry);
        }

        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        return start;
    }
}
