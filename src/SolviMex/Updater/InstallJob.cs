/*
 * Brings a target folder in line with a signed file list (the shelf) served over HTTP. ProbeAsync
 * fetches info.json, raf.json and raf.json.sig, checks the ECDSA signature, and keeps the parsed
 * list and its raw bytes. RunAsync probes first if that has not happened yet. It then hashes each
 * listed file already in the folder and downloads only those whose size or SHA-256 differs. Last,
 * it writes the raw list as the install record, plus lang.txt and any chosen .url shortcuts.
 * Progress goes out through events raised on a pool thread, and failures and cancellation come
 * back in a Result, not as exceptions.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace SolviMex.Updater
{
    /// <summary>
    /// Rafı okur ve imzasını doğrular; SolviMex'i kurar ya da onarır.
    /// </summary>
    public class InstallJob
    {
        /// <summary>Kurulumun seçenekleri.</summary>
        public class Options
        {
            /// <summary>
            /// Used as given; RunAsync neither normalizes nor validates it, and creates it if
            /// needed.
            /// </summary>
            public string TargetDir { get; set; } = "";
            public bool DesktopShortcut { get; set; }
            public bool StartMenuShortcut { get; set; }
            /// <summary>
            /// Written unchanged into lang.txt in the target folder.
            /// </summary>
            public string Language { get; set; } = "tr";
        }

        /// <summary>Kurulumun sonucu.</summary>
        public class Result
        {
            /// <summary>
            /// Set only after every file checks out and the record is written; shortcut failures
            /// still leave it true.
            /// </summary>
            public bool Ok { get; set; }
            /// <summary>
            /// Set only when the caller's own token was cancelled.
            /// </summary>
            public bool Cancelled { get; set; }
            public string? Error { get; set; }
            /// <summary>
            /// Holds one entry per shortcut that could not be written, as "folder: message".
            /// </summary>
            public List<string> Warnings { get; } = new();
        }

        /// <summary>
        /// One client serves both the probe and every download for this job.
        /// </summary>
        private readonly HttpClient _http = new();
        private readonly string _baseUrl;
        private readonly string _publicKeyPem;
        /// <summary>
        /// The exact verified bytes, written later as the install record so it stays byte-identical
        /// to the signed file.
        /// </summary>
        private byte[]? _raf;

        public event Action<string>? OnLog;
        public event Action<Progress>? OnProgress;
        /// <summary>
        /// Raised once, just before the download pass, even when nothing needs downloading.
        /// </summary>
        public event Action<string>? OnPhase;

        /// <summary>
        /// info.json is not covered by the signature, and it is replaced even when the later
        /// signature check fails.
        /// </summary>
        public ShelfInfo Info { get; private set; } = new();
        public Shelf? Remote { get; private set; }
        /// <summary>
        /// Sum of the listed file sizes, or 0 before a probe.
        /// </summary>
        public long InstalledBytes => Remote?.files.Sum(f => f.size) ?? 0;

        // Pencere anahtar vermez: program her zaman SigningKey ile doğrular.
        public InstallJob(string baseUrl, string version, string publicKeyPem = SigningKey.PublicKeyPem)
        {
            _baseUrl = baseUrl.TrimEnd('/') + "/";
            _publicKeyPem = publicKeyPem;
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("GardeTra/" + version);
        }

        public async Task ProbeAsync(CancellationToken ct)
        {
            // JSON null yields an empty ShelfInfo instead of null.
            Info = JsonSerializer.Deserialize<ShelfInfo>(await _http.GetByteArrayAsync(_baseUrl + "info.json", ct)) ?? new();
            byte[] raf = await _http.GetByteArrayAsync(_baseUrl + "raf.json", ct);
            byte[] sig = await _http.GetByteArrayAsync(_baseUrl + "raf.json.sig", ct);
            using var key = ECDsa.Create();
            key.ImportFromPem(_publicKeyPem);
            // Only a DER-encoded SHA-256 signature by the configured key passes. On failure,
            // Remote and _raf keep their earlier values.
            if (!key.VerifyData(raf, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            {
                throw new InvalidDataException(Strings.T("phase.badSignature"));
            }
            // Remote is set only after the signature has been verified.
            Remote = JsonSerializer.Deserialize<Shelf>(raf);
            _raf = raf;
        }

        // Her tuşta çalışır: özet alınmaz.
        public long DownloadEstimate(string dir) =>
            Remote?.files.Where(f => !HasSize(Path.Combine(dir, f.path), f.size)).Sum(f => f.size) ?? 0;

        /// <summary>
        /// The whole job runs on the thread pool, so event handlers are called off the caller's
        /// thread.
        /// </summary>
        public Task<Result> RunAsync(Options options, CancellationToken ct) => Task.Run(async () =>
        {
            var result = new Result();
            string dir = options.TargetDir;
            try
            {
                // Phase codes such as "baglaniyor" are fixed identifiers, not localized texts; the
                // tests match them.
                OnProgress?.Invoke(new Progress("baglaniyor", Indeterminate: true));
                // A job probed earlier reuses that list, even if the shelf has changed since.
                if (Remote == null)
                {
                    await ProbeAsync(ct);
                }

                // Boyu ve özeti tutan dosya kalır; diğerleri indirilir.
                var missing = new List<ShelfFile>();
                long done = 0;
                long total = InstalledBytes;
                var files = Remote!.files;
                for (int i = 0; i < files.Count; i++)
                {
                    if (!await IsIntactAsync(Path.Combine(dir, files[i].path), files[i], ct))
                    {
                        missing.Add(files[i]);
                    }
                    // Grows by the listed size whether or not the file is intact, so the verify
                    // bar always ends at total.
                    done += files[i].size;
                    OnProgress?.Invoke(new Progress("dogrulaniyor", done, total, files[i].path, FilesDone: i + 1, FilesTotal: files.Count));
                }

                OnPhase?.Invoke(Strings.T("phase.downloading"));
                // The download pass counts only missing bytes; done now counts bytes actually
                // read.
                total = missing.Sum(f => f.size);
                done = 0;
                var clock = Stopwatch.StartNew();
                // One 80 KB buffer is reused for every file.
                byte[] buffer = new byte[81920];
                foreach (ShelfFile file in missing)
                {
                    string path = Path.Combine(dir, file.path);
                    // Data goes to a .part file first, so an existing file is replaced only by a
                    // download that passes the check.
                    string part = path + ".part";
                    // Creates subfolders for paths like data/a.bin, and the target folder itself.
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    // Streams the body instead of buffering it. A non-success status throws and
                    // ends the run with that error.
                    using (var response = await _http.GetAsync(_baseUrl + file.path, HttpCompletionOption.ResponseHeadersRead, ct))
                    await using (var source = await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync(ct))
                    await using (var target = File.Create(part))
                    {
                        int read;
                        while ((read = await source.ReadAsync(buffer, ct)) > 0)
                        {
                            await target.WriteAsync(buffer.AsMemory(0, read), ct);
                            done += read;
                            // Speed is bytes so far over time since the download pass began, an
                            // average across all files.
                            OnProgress?.Invoke(new Progress("indiriliyor", done, total, file.path, done / clock.Elapsed.TotalSeconds));
                        }
                    }
                    // Runs after the using blocks close the .part file, so the hash reads complete
                    // data. On a mismatch the .part stays and the old file is untouched.
                    if (!await IsIntactAsync(part, file, ct))
                    {
                        throw new InvalidDataException(Strings.F("phase.badFile", file.path));
                    }
                    // Overwriting replaces a damaged file that the verify pass flagged.
                    File.Move(part, path, true);
                }

                OnProgress?.Invoke(new Progress("hazir", 1, 1));
                // Written only after every file is intact, so IsInstalled turns true only after a
                // complete run.
                File.WriteAllBytes(Path.Combine(dir, InstallTarget.Record), _raf!);
                File.WriteAllText(Path.Combine(dir, "lang.txt"), options.Language);
                // A file URI of the launcher, used as both URL and IconFile in the .url shortcut.
                string exe = new Uri(Path.Combine(Path.GetFullPath(dir), "SolviMex.exe")).AbsoluteUri;
                foreach (var (wanted, folder) in new[] { (options.DesktopShortcut, Environment.SpecialFolder.DesktopDirectory), (options.StartMenuShortcut, Environment.SpecialFolder.Programs) })
                {
                    // Kısayol yazılamazsa kurulum yine başarılıdır; uyarı olur.
                    try
                    {
                        if (wanted)
                        {
                            // Both shortcuts are named SolviMex.url. A folder with no path makes
                            // ShortcutPath give null, which throws here and ends as a warning.
                            File.WriteAllText(InstallTarget.ShortcutPath(folder) ?? throw new DirectoryNotFoundException(folder.ToString()),
                                $"[InternetShortcut]\r\nURL={exe}\r\nIconFile={exe}\r\n");
                        }
                    }
                    catch (Exception ex)
                    {
                        OnLog?.Invoke("kisayol yazilamadi: " + ex.Message);
                        result.Warnings.Add(folder + ": " + ex.Message);
                    }
                }
                result.Ok = true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                result.Cancelled = true;
                result.Error = Strings.T("phase.cancelled");
            }
            catch (Exception ex)
            {
                OnLog?.Invoke("kurulum basarisiz: " + ex);
                // For a bad file this is the localized "Damaged file: <path>" text.
                result.Error = ex.Message;
            }
            return result;
        });

        /// <summary>
        /// The size check comes first, so a missing or wrongly sized file is rejected without
        /// hashing.
        /// </summary>
        private static async Task<bool> IsIntactAsync(string path, ShelfFile file, CancellationToken ct)
        {
            if (!HasSize(path, file.size))
            {
                return false;
            }
            await using var stream = File.OpenRead(path);
            // Convert.ToHexString gives uppercase, so the comparison ignores case to accept
            // lowercase digests too.
            return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).Equals(file.sha256, StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasSize(string path, long size) => new FileInfo(path) is { Exists: true } info && info.Length == size;

        /// <summary>
        /// Dispose only releases the process handle; the launcher keeps running.
        /// </summary>
        public static void StartLauncher(string dir) =>
            Process.Start(new ProcessStartInfo(Path.Combine(dir, "SolviMex.exe")) { WorkingDirectory = dir })?.Dispose();
    }
}
