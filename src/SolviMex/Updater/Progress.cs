namespace SolviMex.Updater
{
    /// <summary>
    /// Kurulumun ilerleme bildirimi.
    /// </summary>
    public record Progress(string Phase, long Done = 0, long Total = 0, string? Detail = null, double SpeedBytesPerSec = 0,
        bool Indeterminate = false, int FilesDone = 0, int FilesTotal = 0);
}
