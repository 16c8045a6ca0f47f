/*
 * Keeps two tables of user-interface texts, one Turkish and one English, under the same dotted
 * keys. The shared static Lang setting picks between them. T looks the key up in whichever table
 * Lang selects at the moment of the call, so changing Lang affects every later lookup at once. F
 * then fills the text's numbered placeholders with string.Format.
 */
namespace SolviMex
{
    /// <summary>
    /// Kurulum penceresinin Türkçe ve İngilizce metinleri.
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// Only the exact string "en" selects English; any other value, such as "EN" or "de", falls
        /// to the Turkish table.
        /// </summary>
        public static string Lang { get; set; } = "tr";

        /// <summary>
        /// The keys must match those in En. A key missing from the chosen table comes back as the
        /// key text itself, with no fallback to the other language.
        /// </summary>
        private static readonly Dictionary<string, string> Tr = new()
        {
            ["setup.title"] = "SolviMex Kurulumu",
            ["setup.welcome"] = "SolviMex bu bilgisayara kurulacak.",
            ["setup.folder"] = "Kurulum klasörü:",
            ["setup.desktopShortcut"] = "Masaüstü kısayolu",
            ["setup.startMenuShortcut"] = "Başlat menüsü kısayolu",
            ["setup.startNow"] = "SolviMex'i şimdi başlat",
            ["setup.done.title"] = "Kurulum tamamlandı",
            ["setup.done.text"] = "SolviMex şuraya kuruldu: {0}",
            ["setup.maintenance"] = "Sunucu bakımda; yine de kurulabilir.",
            ["setup.existing"] = "Bu klasörde SolviMex {0} kurulu.",
            ["setup.sizes"] = "İndirilecek: {0} · Kurulu boyut: {1} · Boş alan: {2}",
            ["setup.versions"] = "Raf: {0} · Başlatıcı: {1} · Kurulum: {2}",
            ["setup.failed"] = "Kurulum başarısız: {0}",
            ["setup.progress"] = "{0} / {1} · {2} · kalan {3}",
            ["setup.phase.finishing"] = "Tamamlanıyor...",
            ["setup.err.folder"] = "Geçerli bir klasör girin.",
            ["phase.connecting"] = "Bağlanılıyor...",
            ["phase.verifying"] = "Doğrulanıyor ({0}/{1})...",
            ["phase.downloading"] = "İndiriliyor...",
            ["phase.cancelled"] = "Kurulum iptal edildi.",
            ["phase.badSignature"] = "Raf imzası geçersiz.",
            ["phase.badFile"] = "Bozuk dosya: {0}",
            ["phase.error"] = "Hata: {0}",
            ["btn.browse"] = "Gözat...",
            ["btn.install"] = "Kur",
            ["btn.repair"] = "Onar",
            ["btn.uninstall"] = "Kaldır",
            ["btn.cancel"] = "İptal",
            ["btn.finish"] = "Bitir",
        };

        /// <summary>
        /// Each entry must use the same placeholder indexes as its Turkish twin, because callers
        /// pass one argument list for either language; for example, setup.sizes and setup.versions
        /// each take three.
        /// </summary>
        private static readonly Dictionary<string, string> En = new()
        {
            ["setup.title"] = "SolviMex Setup",
            ["setup.welcome"] = "SolviMex will be installed on this computer.",
            ["setup.folder"] = "Install folder:",
            ["setup.desktopShortcut"] = "Desktop shortcut",
            ["setup.startMenuShortcut"] = "Start menu shortcut",
            ["setup.startNow"] = "Start SolviMex now",
            ["setup.done.title"] = "Setup complete",
            ["setup.done.text"] = "SolviMex was installed in {0}",
            ["setup.maintenance"] = "Server under maintenance; you can still install.",
            ["setup.existing"] = "SolviMex {0} is installed in this folder.",
            ["setup.sizes"] = "Download: {0} · Installed size: {1} · Free space: {2}",
            ["setup.versions"] = "Shelf: {0} · Launcher: {1} · Setup: {2}",
            ["setup.failed"] = "Setup failed: {0}",
            ["setup.progress"] = "{0} / {1} · {2} · {3} left",
            ["setup.phase.finishing"] = "Finishing...",
            ["setup.err.folder"] = "Enter a valid folder.",
            ["phase.connecting"] = "Connecting...",
            ["phase.verifying"] = "Verifying ({0}/{1})...",
            ["phase.downloading"] = "Downloading...",
            ["phase.cancelled"] = "Setup cancelled.",
            ["phase.badSignature"] = "Invalid shelf signature.",
            ["phase.badFile"] = "Damaged file: {0}",
            ["phase.error"] = "Error: {0}",
            ["btn.browse"] = "Browse...",
            ["btn.install"] = "Install",
            ["btn.repair"] = "Repair",
            ["btn.uninstall"] = "Uninstall",
            ["btn.cancel"] = "Cancel",
            ["btn.finish"] = "Finish",
        };

        // Bilinmeyen anahtar için anahtarın kendisi döner.
        public static string T(string key) =>
            (Lang == "en" ? En : Tr).TryGetValue(key, out string? text) ? text : key;

        /// <summary>
        /// string.Format throws when a text names more placeholders than args holds. For example,
        /// F("setup.existing", "1.4.0") in English gives "SolviMex 1.4.0 is installed in this
        /// folder.".
        /// </summary>
        public static string F(string key, params object?[] args) => string.Format(T(key), args);
    }
}
