/*
 * Gives the whole app one shelf address and a version string. The address comes from the
 * GARDETRA_RAF environment variable, or localhost when it is unset. Log appends timestamped lines
 * to a file in the temp folder.
 */
using System.Windows;

namespace GardeTra;

public partial class App : Application
{
    public static readonly string BaseUrl =
        Environment.GetEnvironmentVariable("GARDETRA_RAF") ?? "http://localhost:8080/";

    public const string Version = "1.0.0";

    private static readonly object LogLock = new();

    // İş, işçi iş parçacıklarından da kayıt yazar.
    public static void Log(string line)
    {
        // The lock keeps two threads from appending to the log file at the same time.
        lock (LogLock)
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "GardeTra.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
    }
}
