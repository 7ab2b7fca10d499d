/*
 * Mirrors the plugin's Settings into WPF controls, writes user edits back, and calls the plugin's
 * ApplySettings after each accepted change. The _loading flag silences every change handler while
 * code itself sets control values, both in the initial fill and when the track-map refresh resyncs
 * a checkbox. Text fields commit only on Enter or focus loss and are parsed through SettingsInput,
 * while the rate combo boxes map index 0 and 1 to the lower and higher rate. A one-second
 * DispatcherTimer polls the plugin for clients, send counters, dump and recording paths, track-map
 * progress and update availability, and it is stopped while the control is unloaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using DorriVio.Net;

namespace DorriVio
{
    /// <summary>
    /// Sidebar settings panel. WPF event handlers and live status update run on the UI thread; no
    /// extra synchronization is needed.
    /// </summary>
    public partial class SettingsControl : UserControl
    {
        /// <summary>
        /// The plugin owns Settings and the runtime objects. The panel reads them on each tick and
        /// changes Settings in place before calling ApplySettings.
        /// </summary>
        private readonly DorriVioPlugin _plugin;
        /// <summary>
        /// True while code assigns control values. Each handler returns early when it is set, so
        /// those assignments never write back or reach ApplySettings.
        /// </summary>
        private bool _loading;

        private readonly DispatcherTimer _timer;

        /// <summary>
        /// Bound once as the list view's ItemsSource and refilled in place on each tick, so the
        /// binding never has to be replaced.
        /// </summary>
        private readonly ObservableCollection<ClientRow> _rows = new ObservableCollection<ClientRow>();

        public SettingsControl(DorriVioPlugin plugin)
        {
            InitializeComponent();
            _plugin = plugin;
            ClientsListView.ItemsSource = _rows;

            // Set the flag before the first render; otherwise the programmatic SelectedIndex
            // assignments inside load would mark Settings dirty prematurely.
            LoadFromSettings();
            VersionText.Text = "Version " + _plugin.PluginVersion;

            // 1 Hz is plenty for counters, client freshness, and recording state.
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += Timer_Tick;
            _timer.Start();
            // Loaded restarts the timer after Unloaded has stopped it, so polling runs only while
            // the panel is in the visual tree.
            Loaded += SettingsControl_Loaded;
            Unloaded += SettingsControl_Unloaded;
        }

        private void SettingsControl_Loaded(object sender, RoutedEventArgs e)
        {
            _timer.Start();
        }

        private void SettingsControl_Unloaded(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
        }

        // Fills the controls from the settings without the change handlers writing back.
        private void LoadFromSettings()
        {
            _loading = true;
            // The finally clears the flag even if filling throws; otherwise every later user edit
            // would be ignored.
            try { FillFromSettings(); }
            finally { _loading = false; }
        }

        private void FillFromSettings()
            {
            Settings settings = _plugin.Settings;
            DataPortBox.Text = settings.DataPort.ToString();
            HelloPortBox.Text = settings.HelloPort.ToString();
            BroadcastPortBox.Text = settings.BroadcastPort.ToString();
            ManualIpBox.Text = settings.ManualIp;
            // Index 0 is the low rate and 1 the high. Any stored value other than 30 shows as 60,
            // and any value other than 5 shows as 10.
            TelemetryHzBox.SelectedIndex = settings.TelemetryHz == 30 ? 0 : 1;
            LeaderboardHzBox.SelectedIndex = settings.LeaderboardHz == 5 ? 0 : 1;
            CheckForUpdatesBox.IsChecked = settings.CheckForUpdates;
            LogSendErrorsBox.IsChecked = settings.LogSendErrors;
            RecordSessionsBox.IsChecked = settings.RecordSessions;
            RerecordTrackMapBox.IsChecked = settings.RerecordTrackMap;
            ReadLmuRestBox.IsChecked = settings.ReadLmuRest;
            LmuRestPortBox.Text = settings.LmuRestPort.ToString();
            }

        // --- Refresh ---

        private void Timer_Tick(object sender, EventArgs e)
        {
            RefreshClients();
            RefreshCounters();
            RefreshLastDump();
            RefreshRecording();
            RefreshTrackMap();
            RefreshUpdate();
        }

        private void RefreshUpdate()
        {
            DorriVio.Update.LatestRelease update = _plugin.AvailableUpdate;
            // With no update offered, the banner is hidden. Otherwise the title, the notes (hidden
            // when empty), the status text and the button state are all refreshed together.
            if (update == null)
            {
                UpdateBanner.Visibility = Visibility.Collapsed;
                return;
            }
            UpdateBanner.Visibility = Visibility.Visible;
            UpdateTitleText.Text = "Version " + update.Version + " available";
            UpdateNotesText.Text = update.Notes;
            UpdateNotesText.Visibility = string.IsNullOrEmpty(update.Notes)
                ? Visibility.Collapsed : Visibility.Visible;
            UpdateStatusText.Text = _plugin.UpdateStatus ?? "";
            // Disabled while an install is running, so the panel cannot start a second
            // InstallUpdate.
            UpdateNowButton.IsEnabled = !_plugin.UpdateBusy;
        }

        private void UpdateNowButton_Click(object sender, RoutedEventArgs e)
        {
            _plugin.InstallUpdate();
            // Refreshes immediately so the button reflects the busy state without waiting up to a
            // second for the next tick.
            RefreshUpdate();
        }

        private void RefreshClients()
        {
            // Cleared before the null check, so a missing registry shows an empty list rather than
            // stale rows.
            _rows.Clear();

            if (_plugin.Registry == null) return;

            DateTime now = DateTime.UtcNow;
            foreach (ClientInfo client in _plugin.Registry.Snapshot())
            {
                ClientRow row = new ClientRow();
                row.Ip = client.Address.ToString();
                row.Port = client.ListenPort;
                row.Name = client.DeviceName;
                // Whole seconds, truncated: a client last seen 2.9 s ago shows 2.
                row.AgeSeconds = (int)(now - client.LastSeenUtc).TotalSeconds;
                _rows.Add(row);
            }
        }

        private void RefreshCounters()
        {
            // Without a sender, the counters keep whatever text they last showed.
            if (_plugin.Sender == null) return;
            CountersText.Text = string.Format(
                "sent={0} bytes={1} drops={2} errors={3}",
                _plugin.Sender.PacketsSent,
                _plugin.Sender.BytesSent,
                _plugin.Sender.Drops,
                _plugin.Sender.Errors);
        }

        // --- Handlers ---

        private void CheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;

            Settings settings = _plugin.Settings;
            // IsChecked is nullable and only true counts, so an indeterminate box reads as false.
            bool value = ((CheckBox)sender).IsChecked == true;

            // Checkboxes share this handler and are told apart by reference. A sender not listed
            // changes nothing and skips ApplySettings.
            if (sender == CheckForUpdatesBox)
                settings.CheckForUpdates = value;
            else if (sender == LogSendErrorsBox)
                settings.LogSendErrors = value;
            else if (sender == RecordSessionsBox)
                settings.RecordSessions = value;
            else if (sender == RerecordTrackMapBox)
                settings.RerecordTrackMap = value;
            else if (sender == ReadLmuRestBox)
                settings.ReadLmuRest = value;
            else
                return;

            _plugin.ApplySettings();
        }

        private void Rate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            ComboBox box = (ComboBox)sender;
            // SelectedIndex is -1 when nothing is selected, and ignoring that keeps the current
            // rate.
            if (box.SelectedIndex < 0) return;

            // Any box other than the telemetry one is treated as the leaderboard box.
            if (box == TelemetryHzBox)
                _plugin.Settings.TelemetryHz = box.SelectedIndex == 0 ? 30 : 60;
            else
                _plugin.Settings.LeaderboardHz = box.SelectedIndex == 0 ? 5 : 10;

            _plugin.ApplySettings();
        }

        /// <summary>
        /// Text boxes validate on commit, Enter or focus loss, rather than per keystroke, so a
        /// half-typed port is not rejected mid-edit. Unparseable input keeps the settings that are
        /// still in effect and shows an error.
        /// </summary>
        private void TextField_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                CommitTextFields();
                // Marking the key handled stops Enter from routing further once the commit has
                // run.
                e.Handled = true;
            }
        }

        private void TextField_LostFocus(object sender, RoutedEventArgs e)
        {
            // Commits every text field, not just the one losing focus. Unchanged values store
            // nothing, so this does no harm.
            CommitTextFields();
        }

        private void CommitTextFields()
        {
            if (_loading) return;

            Settings settings = _plugin.Settings;
            bool changed = false;
            string portError = null;

            // Each port commits on its own, so a bad Data port does not block a valid Hello port.
            // Only the first error is kept because CommitPort writes error only while it is null:
            // with both Data and Hello invalid, only the Data port message appears.
            changed |= CommitPort(DataPortBox, "Data port", settings.DataPort, v => settings.DataPort = v, ref portError);
            changed |= CommitPort(HelloPortBox, "Hello port", settings.HelloPort, v => settings.HelloPort = v, ref portError);
            changed |= CommitPort(BroadcastPortBox, "Broadcast port", settings.BroadcastPort, v => settings.BroadcastPort = v, ref portError);
            ShowError(PortsErrorText, portError);

            // A separate error variable lets the LMU REST port message show beside its own box,
            // independent of the network ports.
            string lmuRestError = null;
            changed |= CommitPort(LmuRestPortBox, "Port", settings.LmuRestPort, v => settings.LmuRestPort = v, ref lmuRestError);
            ShowError(LmuRestErrorText, lmuRestError);

            // Empty or whitespace parses successfully to "", which switches back to broadcast
            // discovery.
            if (SettingsInput.TryParseManualIp(ManualIpBox.Text, out string ip))
            {
                ShowError(ManualIpErrorText, null);
                if (ip != settings.ManualIp)
                {
                    settings.ManualIp = ip;
                    changed = true;
                }
            }
            else
            {
                ShowError(ManualIpErrorText,
                    "Not a valid IP address (for instance 192.168.1.42). Keeping " +
                    (settings.ManualIp.Length == 0 ? "automatic discovery" : settings.ManualIp) + ".");
            }

            // ApplySettings runs at most once per commit, and only when some value actually
            // differs.
            if (changed) _plugin.ApplySettings();
        }

        /// <summary>
        /// Returns true only when a parsed port differs from current and has been stored through
        /// the delegate. On parse failure the setting is untouched, false is returned, and error is
        /// set unless an earlier field already set it.
        /// </summary>
        private static bool CommitPort(TextBox box, string label, int current, Action<int> store, ref string error)
        {
            if (SettingsInput.TryParsePort(box.Text, out int port))
            {
                if (port != current)
                {
                    store(port);
                    return true;
                }
                return false;
            }
            if (error == null)
                error = label + ": enter a number from 1 to 65535. Keeping " + current + ".";
            return false;
        }

        private static void ShowError(TextBlock block, string message)
        {
            // A null or empty message clears the text and collapses the block, so one call both
            // shows and hides errors.
            block.Text = message ?? "";
            block.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void SendTestPacketButton_Click(object sender, RoutedEventArgs e)
        {
            _plugin.SendTestPacket();
        }

        private void DumpPropertiesButton_Click(object sender, RoutedEventArgs e)
        {
            _plugin.DumpProperties();
        }

        private void RefreshLastDump()
        {
            string path = _plugin.LastDumpPath;
            LastDumpText.Text = "Last dump: " + (string.IsNullOrEmpty(path) ? "(none)" : path);
        }

        private void RefreshRecording()
        {
            if (_plugin.Sender == null) return;
            string path = _plugin.Sender.ActiveRecordingPath;
            RecordingText.Text = "Recording: " + (string.IsNullOrEmpty(path) ? "(not recording)" : path);
        }

        private void RefreshTrackMap()
        {
            // A null track id means no session, and it is checked before the recorder is read.
            if (_plugin.TrackMapTrackId == null)
            {
                TrackMapText.Text = "Track map: (no session)";
                return;
            }

            Mapping.TrackRecorder track = _plugin.TrackMapRecorder;
            // Ready is tested first, so a completed map reports ready even though recording had
            // started.
            if (track.Ready)
                TrackMapText.Text = "Track map: ready" + (_plugin.TrackMapReadyFromFile ? " (from file)" : "");
            else if (track.Started)
                TrackMapText.Text = "Track map: recording " + track.FillPercent + " %";
            else
                TrackMapText.Text = "Track map: waiting for start/finish line";

            // The setting can change underneath a panel that is open; show what the plugin will
            // actually do, without making the checkbox fire a handler in return.
            bool requested = _plugin.Settings.RerecordTrackMap;
            // Compared first, so the guarded assignment happens only when the checkbox is out of
            // step with the setting.
            if (RerecordTrackMapBox.IsChecked != requested)
            {
                _loading = true;
                try { RerecordTrackMapBox.IsChecked = requested; }
                finally { _loading = false; }
            }
        }

        /// <summary>
        /// One row of the client list view. These are properties, not fields, because WPF data
        /// binding reads properties.
        /// </summary>
        private sealed class ClientRow
        {
            public string Ip { get; set; }
            public int Port { get; set; }
            public string Name { get; set; }
            public int AgeSeconds { get; set; }
        }
    }
}
