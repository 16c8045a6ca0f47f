namespace SolviMex.Updater
{
    /// <summary>
    /// Rafın info.json dosyası.
    /// </summary>
    public record ShelfInfo(string? status = null, LauncherInfo? launcher = null);

    /// <summary>
    /// Raftaki başlatıcının sürümü.
    /// </summary>
    public record LauncherInfo(string? version);

    /// <summary>
    /// İmzalı raf.json; klasörde kurulum kaydıdır.
    /// </summary>
    public record Shelf(string version, List<ShelfFile> files);

    /// <summary>
    /// Raftaki bir dosya; yol "/" ile göreli.
    /// </summary>
    public record ShelfFile(string path, long size, string sha256);
}
