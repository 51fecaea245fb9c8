/*
 * Shows the build version in two localized headings and lets the user check for, download and
 * apply an update. The constructor reads the assembly version once into _versionString, and
 * RefreshVersionTexts rebuilds both headings from it whenever Loc.Current raises PropertyChanged.
 * The update button turns UpdateService results into status text. If a newer version is found, a
 * Yes/No prompt appears, and on Yes the update is downloaded and applied and the application shuts
 * down. Every failure lands in the status text and leaves the dialog usable.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace CopyMoveTool;

public partial class AboutWindow : Window
{
    private readonly string _versionString;
    private readonly Services.UpdateService _updateService = new();
    private Services.UpdateService.UpdateInfo? _pendingUpdate;

    public AboutWindow()
    {
        InitializeComponent();
        // DarkTitleBar.Apply needs a window handle, which exists only from SourceInitialized
        // onward; called directly in the constructor, the handle would be zero and Apply would do
        // nothing.
        SourceInitialized += (_, _) => DarkTitleBar.Apply(this);

        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        _versionString = version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "";

        // The handler re-renders both headings when the language changes while the dialog is open;
        // it is detached from Loc.Current when the window closes.
        PropertyChangedEventHandler onLanguageChanged = (_, _) => RefreshVersionTexts();
        Services.Loc.Current.PropertyChanged += onLanguageChanged;
        Closed += (_, _) => Services.Loc.Current.PropertyChanged -= onLanguageChanged;
        RefreshVersionTexts();
    }

    private void RefreshVersionTexts()
    {
        VersionText.Text = Services.Loc.Current.Format("AboutVersionFormat", _versionString);
        ChangelogTitleText.Text = Services.Loc.Current.Format("AboutChangelogTitleFormat", _versionString);
    }

    private async void CheckForUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Disabling blocks a second overlapping check; the finally block re-enables it on every
        // path, including the up-to-date return and a declined prompt.
        BtnCheckUpdate.IsEnabled = false;
        UpdateStatusText.Text = Services.Loc.Current["UpdateCheckingText"];

        try
        {
            var info = await _updateService.CheckForUpdateAsync();

            // A null result means no newer version, so only the current version is reported.
            if (info == null)
            {
                UpdateStatusText.Text = Services.Loc.Current.Format(
                    "UpdateUpToDateFormat", Services.UpdateService.CurrentVersion.ToString(3));
                return;
            }

            _pendingUpdate = info;
            var loc = Services.Loc.Current;
            var result = MessageBox.Show(this,
                loc.Format("UpdateAvailableFormat", info.LatestVersion),
                loc["UpdatesTitle"],
                MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) return;

            UpdateStatusText.Text = Services.Loc.Current["UpdateDownloadingText"];
            // Shutdown is reached only if this await completes without throwing; an exception
            // skips it and shows the message instead.
            await _updateService.DownloadAndApplyUpdateAsync(info);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            UpdateStatusText.Text = Services.Loc.Current.Format("UpdateFailedFormat", ex.Message);
        }
        finally
        {
            BtnCheckUpdate.IsEnabled = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
