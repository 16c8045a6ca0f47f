/*
 * Runs a setup wizard that moves through a folder page, a progress page and a done page, with all
 * three pages driven by one shared InstallJob. The constructor routes the job's log, progress and
 * phase events onto the UI thread, then starts a probe of the remote side. The Install button is
 * enabled once that probe succeeds. OnInstall validates the folder, runs the job with a fresh
 * cancellation token, and either shows the done page or returns to the folder page with an error.
 * The _busy, _done and _launched flags coordinate install, cancel, finish and close.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

using SolviMex;
using SolviMex.Updater;

namespace GardeTra;

public partial class SetupWindow : Window
{
    /// <summary>
    /// This one job serves the probe, the size estimates and the install run; its Remote and Info
    /// stay unset until ProbeAsync completes.
    /// </summary>
    private readonly InstallJob _job = new(App.BaseUrl, App.Version);
    private CancellationTokenSource? _cts;
    /// <summary>
    /// SelectionChanged and TextChanged can fire while the constructor is still filling controls,
    /// and both handlers return early until this flag is set.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Set while RunAsync is running, so a second click on Install is ignored and closing the
    /// window cancels the run.
    /// </summary>
    private bool _busy;
    private bool _done;
    /// <summary>
    /// Both OnFinish and OnClosing can start the launcher, and this flag lets only the first of
    /// them do it.
    /// </summary>
    private bool _launched;
    private string? _installedDir;
    /// <summary>
    /// Holds the last text sent by OnPhase, so download progress updates can restore it instead of
    /// showing a generic label.
    /// </summary>
    private string _phaseLabel = "";

    public SetupWindow()
    {
        InitializeComponent();

        _job.OnLog += App.Log;
        // The job may raise these events off the UI thread, for example inside the Task.Run in
        // ProbeAsync, so Invoke marshals each update onto the dispatcher.
        _job.OnProgress += p => Dispatcher.Invoke(() => ShowProgress(p));
        _job.OnPhase += t => Dispatcher.Invoke(() =>
        {
            _phaseLabel = t;
            PhaseText.Text = t;
        });

        FolderBox.Text = InstallTarget.DefaultDir;

        // "en" selects index 1 and any other language selects index 0; _ready is still false here,
        // so OnLangChanged does not write Strings.Lang back.
        LangCombo.SelectedIndex = Strings.Lang == "en" ? 1 : 0;
        _ready = true;

        ApplyTexts();
        // The task is discarded on purpose, because ProbeAsync catches and displays its own
        // exceptions.
        _ = ProbeAsync();
    }

    // ---- metinler ----

    private void ApplyTexts()
    {
        Title = Strings.T("setup.title");
        HeaderTitle.Text = Strings.T("setup.title");
        WelcomeText.Text = Strings.T("setup.welcome");
        FolderLabel.Text = Strings.T("setup.folder");
        BrowseButton.Content = Strings.T("btn.browse");
        DesktopBox.Content = Strings.T("setup.desktopShortcut");
        StartMenuBox.Content = Strings.T("setup.startMenuShortcut");
        InstallButton.Content = Strings.T("btn.install");
        UninstallButton.Content = Strings.T("btn.uninstall");
        CancelButton.Content = Strings.T("btn.cancel");
        DoneTitle.Text = Strings.T("setup.done.title");
        StartNowBox.Content = Strings.T("setup.startNow");
        FinishButton.Content = Strings.T("btn.finish");

        UpdateFolderInfo();
        UpdateSizes();
    }

    private void OnLangChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }
        // A missing or non-string Tag falls back to "tr".
        Strings.Lang = (LangCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "tr";
        ApplyTexts();
    }

    // ---- bağlantı kontrolü ----

    private async Task ProbeAsync()
    {
        ErrorText.Text = "";
        PhaseText.Text = Strings.T("phase.connecting");
        SizesText.Text = Strings.T("phase.connecting");
        try
        {
            // Task.Run keeps the probe work off the UI thread, and the await resumes on the UI
            // thread so the control updates below are allowed.
            await Task.Run(() => _job.ProbeAsync(CancellationToken.None));
            UpdateSizes();

            // Bakımda: açıklama gösterilir.
            if (_job.Info.status != "online")
            {
                InfoText.Text = Strings.T("setup.maintenance");
            }
            InstallButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            App.Log("raf okunamadi: " + ex);
            SizesText.Text = "";
            ErrorText.Text = Strings.F("phase.error", ex.Message);
        }
    }

    private void UpdateSizes()
    {
        // Remote stays null until a probe succeeds, so earlier calls from ApplyTexts or
        // OnFolderChanged show nothing.
        if (_job.Remote == null)
        {
            return;
        }

        long free = 0;
        try
        {
            // For example, "D:\Games\X" gives the root "D:\", and a relative path is first
            // resolved against the current directory; if an exception is thrown, free stays 0.
            string root = Path.GetPathRoot(Path.GetFullPath(FolderBox.Text.Trim())) ?? "C:\\";
            free = new DriveInfo(root).AvailableFreeSpace;
        }
        catch
        {
            // Sürücü okunamazsa boş alan gösterilmez.
        }

        SizesText.Text = Strings.F("setup.sizes",
            Fmt.Size(_job.DownloadEstimate(FolderBox.Text)),
            Fmt.Size(_job.InstalledBytes),
            Fmt.Size(free));

        VersionsText.Text = Strings.F("setup.versions",
            _job.Remote.version,
            _job.Info?.launcher?.version ?? "-",
            App.Version);
    }

    private void OnFolderChanged(object sender, TextChangedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }
        UpdateFolderInfo();
        UpdateSizes();
    }

    private void UpdateFolderInfo()
    {
        string dir = FolderBox.Text?.Trim() ?? "";
        // Texts of two characters or fewer, such as "C:", are never treated as an existing
        // install.
        bool existing = dir.Length > 2 && InstallTarget.IsInstalled(dir);

        UninstallButton.Visibility = existing ? Visibility.Visible : Visibility.Collapsed;

        if (existing)
        {
            string v = InstallTarget.ExistingVersion(dir) ?? "?";
            InfoText.Text = Strings.F("setup.existing", v);
            InstallButton.Content = Strings.T("btn.repair");
        }
        else
        {
            // A maintenance notice set by ProbeAsync is kept; only other info text, such as a
            // previous "existing install" message, is cleared.
            if ((InfoText.Text?.StartsWith(Strings.T("setup.maintenance"), StringComparison.Ordinal) ?? false) == false)
            {
                InfoText.Text = "";
            }
            InstallButton.Content = Strings.T("btn.install");
        }
    }

    // ---- akış ----

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        using var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            SelectedPath = FolderBox.Text,
            ShowNewFolderButton = true,
        };
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            FolderBox.Text = InstallTarget.Normalize(dlg.SelectedPath);
        }
    }

    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        ErrorText.Text = "";
        // The normalized path is written back only when it differs, which avoids a redundant
        // TextChanged round.
        string dir = InstallTarget.Normalize(FolderBox.Text.Trim());
        if (dir != FolderBox.Text.Trim())
        {
            FolderBox.Text = dir;
        }

        // A null result means the folder is acceptable; any other value is the message to show.
        string? problem = InstallTarget.Validate(dir);
        if (problem != null)
        {
            ErrorText.Text = problem;
            return;
        }

        _busy = true;
        _cts = new CancellationTokenSource();
        CancelButton.IsEnabled = true;

        PageFolder.Visibility = Visibility.Collapsed;
        PageProgress.Visibility = Visibility.Visible;
        PhaseText.Text = Strings.T("phase.connecting");
        TargetText.Text = dir;
        Bar.Value = 0;

        var options = new InstallJob.Options
        {
            TargetDir = dir,
            DesktopShortcut = DesktopBox.IsChecked == true,
            StartMenuShortcut = StartMenuBox.IsChecked == true,
            Language = Strings.Lang,
        };

        // Failure and cancellation come back in the result's Ok, Cancelled and Error fields.
        InstallJob.Result result = await _job.RunAsync(options, _cts.Token);
        // The flag is cleared before branching, so a failed run can be retried from the folder
        // page.
        _busy = false;

        if (result.Ok)
        {
            _done = true;
            // The full path is kept for the done text and for starting the launcher later.
            _installedDir = Path.GetFullPath(dir);

            PageProgress.Visibility = Visibility.Collapsed;
            PageDone.Visibility = Visibility.Visible;
            DoneText.Text = Strings.F("setup.done.text", _installedDir);
            WarnText.Text = string.Join(Environment.NewLine, result.Warnings);
            return;
        }

        // Başarısız: kullanıcı düzeltip tekrar deneyebilsin diye geri dön.
        PageProgress.Visibility = Visibility.Collapsed;
        PageFolder.Visibility = Visibility.Visible;
        UpdateFolderInfo();
        // A cancellation shows its message as it is, while other failures are wrapped in the
        // "setup.failed" text.
        ErrorText.Text = result.Cancelled
            ? result.Error
            : Strings.F("setup.failed", result.Error);
    }

    private void ShowProgress(Progress p)
    {
        Bar.IsIndeterminate = p.Indeterminate;
        if (!p.Indeterminate && p.Total > 0)
        {
            // For example, with Maximum 100, Done 30 MB and Total 120 MB the bar shows 25; Min
            // keeps it at Maximum if Done ever exceeds Total.
            Bar.Value = Math.Min(Bar.Maximum, p.Done * Bar.Maximum / p.Total);
        }

        // Any phase key other than these four leaves PhaseText unchanged.
        switch (p.Phase)
        {
            case "baglaniyor":
                PhaseText.Text = Strings.T("phase.connecting");
                break;
            case "dogrulaniyor":
                PhaseText.Text = Strings.F("phase.verifying", p.FilesDone, p.FilesTotal);
                break;
            case "indiriliyor":
                // While downloading, the label from OnPhase is kept if one has arrived.
                if (_phaseLabel.Length > 0)
                {
                    PhaseText.Text = _phaseLabel;
                }
                break;
            case "hazir":
                PhaseText.Text = Strings.T("setup.phase.finishing");
                break;
        }

        DetailText.Text = p.Detail ?? "";

        // Hız/ETA sadece gerçek indirme sırasında anlamlı — diğer safhalarda
        // eski sayılar ekrana kalmasın diye boşaltılır.
        StatsText.Text = p.Phase == "indiriliyor" && p.Total > 0
            ? Strings.F("setup.progress", Fmt.Size(p.Done), Fmt.Size(p.Total),
                Fmt.Speed(p.SpeedBytesPerSec), Fmt.Eta(p.Total - p.Done, p.SpeedBytesPerSec))
            : "";
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // The button is disabled right away to stop repeat clicks; the run sees the request
        // through the token passed to RunAsync.
        CancelButton.IsEnabled = false;
        _cts?.Cancel();
    }

    private void OnFinish(object sender, RoutedEventArgs e)
    {
        // "Start now" is honoured only after a successful install and only once.
        if (StartNowBox.IsChecked == true && _installedDir != null && !_launched)
        {
            _launched = true;
            try
            {
                InstallJob.StartLauncher(_installedDir);
            }
            catch (Exception ex)
            {
                App.Log("launcher baslatilamadi: " + ex.Message);
            }
        }
        Close();
    }

    private void OnUninstall(object sender, RoutedEventArgs e)
    {
        // The trimmed folder text is used as typed, without the Normalize step that OnInstall
        // applies.
        InstallTarget.RunUninstall(FolderBox.Text.Trim(), force: false);
        Close();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // İndirme sürüyorsa iptal et.
        if (_busy)
        {
            // Cancellation is only requested here, and the window goes on closing without waiting
            // for RunAsync to finish.
            _cts?.Cancel();
        }

        // Closing the window after success still honours "start now", and _launched prevents a
        // second start when OnFinish already did it.
        if (_done && _installedDir != null &&
            StartNowBox.IsChecked == true && !_launched)
        {
            _launched = true;
            try
            {
                InstallJob.StartLauncher(_installedDir);
            }
            catch (Exception ex)
            {
                App.Log("launcher baslatilamadi: " + ex.Message);
            }
        }
    }
}
