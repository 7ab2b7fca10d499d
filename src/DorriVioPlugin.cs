/*
 * Bridges SimHub's per-tick game data to tablet clients over UDP. Each DataUpdate call picks a
 * game adapter, detects session boundaries, builds status, telemetry, leaderboard, roster and
 * track-map packets, serializes each into its own reused MsgPack writer and hands the bytes to the
 * UdpSender. The HelloListener and the sender share one ClientRegistry. Track maps, pit geometry
 * and refuel rates are loaded and saved by stores that work in the background; their results are
 * taken up at the start of a later tick and dropped when their track id or generation no longer
 * matches. Init must run before DataUpdate, since Settings, Sender, Registry and the REST poller
 * are created there.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorriVio.Mapping;
using DorriVio.Mapping.Adapters;
using DorriVio.Net;
using DorriVio.Packets;
using DorriVio.Perf;
using DorriVio.Update;
using GameReaderCommon;
using SimHub;
using SimHub.Plugins;

namespace DorriVio
{
    /// <summary>
    /// The attributes give the plugin's name, description and author text. The two settings
    /// interfaces let SimHub ask GetWPFSettingsControl for the settings view.
    /// </summary>
    [PluginName("GALRANIA Pitboard Bridge")]
    [PluginDescription("Sends telemetry to GALRANIA Pitboard tablets over UDP")]
    [PluginAuthor("GALRANIA")]
    public class DorriVioPlugin : IPlugin, IDataPlugin, IWPFSettingsV2, IWPFSettings
    {
        /// <summary>
        /// Key under which ReadCommonSettings and SaveCommonSettings keep the Settings object.
        /// Reading with a different key would fall back to the factory's fresh Settings, so stored
        /// values would no longer be found.
        /// </summary>
        public const string SettingsName = "DorriVio";
        /// <summary>
        /// Status heartbeat: the status snapshot is rebuilt at least once per second, even when
        /// none of the fields watched by DetectStatusCoreChangeRaw changed.
        /// </summary>
        private const int StatusIntervalMs = 1000;

        // GameData.GameName values handled by their own adapters. Everything else
        // (AC, ACC, raceroom, any game without an adapter) uses GenericAdapter.
        private const string GameNameIRacing = "IRacing";
        /// <summary>
        /// Compared with ordinal == in EnsureAdapter, so the case must match GameData.GameName
        /// exactly. This value also gates the REST poller, the REST pit menu and the REST standings
        /// join in DataUpdateCore.
        /// </summary>
        private const string GameNameLmu = "LMU";
        private const string GameNameAms2 = "Automobilista2";

        // WPF BitmapImage is STA/UI-thread-bound; shared across all sidebar-tab instances.
        private static ImageSource _pictureIcon;

        // The installed version, read from this DLL's assembly version. GitHub
        // release tags (v0.2.7 -> 0.2.7, v0.3 -> 0.3.0) are already valid SemVer, so
        // the update check compares it directly and AssemblyVersion stays a plain
        // 0.y.z; build metadata keeps the full tag (0.2.7+abc1234).
        private readonly string _pluginVersion;

        /// <summary>
        /// Serializes ApplySettings' stop-and-replace of Listener with End's Stop, so End never
        /// stops a listener that is being swapped out while the new one keeps running.
        /// </summary>
        private readonly object _listenerLock = new object();
        private readonly object _settingsSaveLock = new object();
        /// <summary>
        /// Started at construction and restarted each time the status packet is rebuilt; its
        /// elapsed time decides the heartbeat.
        /// </summary>
        private readonly Stopwatch _statusTimer = Stopwatch.StartNew();
        /// <summary>
        /// Each packet type has its own writer. Each writer is Reset right before Serialize, and
        /// its Buffer and Length are passed to the Sender.
        /// </summary>
        private readonly MsgPackWriter _statusWriter = new MsgPackWriter();
        private readonly StatusPacket _statusPacket = new StatusPacket();
        private readonly TelemetryPacket _telemetryPacket = new TelemetryPacket();
        private readonly MsgPackWriter _telemetryWriter = new MsgPackWriter();
        /// <summary>
        /// Player lap log. A non-null PitStopElapsedS is read throughout DataUpdateCore as "a pit
        /// stop is in progress" by the refuel, tyre-set, pit-geometry and pit-loss logic.
        /// </summary>
        private readonly PlayerLapLog _lapLog = new PlayerLapLog();
        private readonly TyreCompoundCache _tyreCompoundCache = new TyreCompoundCache();
        private readonly DeltaCalculator _deltaCalculator = new DeltaCalculator();

        private readonly LeaderboardBuilder _leaderboardBuilder = new LeaderboardBuilder();
        private readonly LeaderboardPacket _leaderboardPacket = new LeaderboardPacket();
        private readonly RosterPacket _rosterPacket = new RosterPacket();
        private readonly MsgPackWriter _leaderboardWriter = new MsgPackWriter();
        private readonly MsgPackWriter _rosterWriter = new MsgPackWriter();
        /// <summary>
        /// Fixed-size scratch of LeaderboardBuilder.MaxCars entries. BuildCarInputs fills it each
        /// leaderboard tick and returns the count, and only the first carCount entries are passed
        /// on to the join, builder and roster.
        /// </summary>
        private readonly CarInput[] _carInputScratch = new CarInput[LeaderboardBuilder.MaxCars];
        /// <summary>
        /// Runs from construction. Its milliseconds pace leaderboard sends and serve as the clock
        /// passed to BuildLeaderboard.
        /// </summary>
        private readonly Stopwatch _leaderboardTimer = Stopwatch.StartNew();
        private readonly Stopwatch _rosterTimer = Stopwatch.StartNew();
        /// <summary>
        /// Counts DataUpdateCore failures in a row. Only the first failure of a run is logged, and
        /// any tick that completes sets it back to 0, so a later failure run is logged again.
        /// </summary>
        private int _consecutiveErrors;
        /// <summary>
        /// Next send deadline in _leaderboardTimer milliseconds. It starts at 0, so the first
        /// active leaderboard tick sends at once.
        /// </summary>
        private long _nextLeaderboardAtMs;

        private const int RosterIntervalMs = 1000;
        /// <summary>
        /// Smallest gap allowed for an early roster triggered by a newly seen car. It is also the
        /// leaderboard interval when LeaderboardHz is below 10.
        /// </summary>
        private const int RosterMinIntervalMs = 200;

        private readonly TrackRecorder _trackRecorder = new TrackRecorder();
        private readonly TrackMapStore _trackMapStore = new TrackMapStore();
        private readonly TrackMapPacket _trackMapPacket = new TrackMapPacket();
        private readonly MsgPackWriter _trackMapWriter = new MsgPackWriter();
        /// <summary>
        /// Slug of the form "game-track", at most MaxTrackSlugLength characters. Null outside a
        /// session, which stops track-map publishing and makes ApplyTrackMapLoadResult drop any
        /// late load result.
        /// </summary>
        private string _trackMapTrackId;
        /// <summary>
        /// Recorder version and registry join generation seen at the last publish. A differing
        /// value triggers a resend, and a new join generation means the map is resent for newly
        /// joined clients.
        /// </summary>
        private int _lastPublishedTrackMapVersion = -1;
        private int _lastPublishedTrackMapJoinGeneration = -1;
        /// <summary>
        /// True while the map must be recorded because there is no stored map or a rerecord was
        /// asked for. The first tick where the recorder is Ready saves the points once and clears
        /// it.
        /// </summary>
        private bool _trackMapAwaitingRecordedSave;
        /// <summary>
        /// Set only for a rerecord asked for in the settings. After the recorded save it turns
        /// Settings.RerecordTrackMap back off, so the next session loads the stored map again.
        /// </summary>
        private bool _trackMapForcedRerecord;
        private bool _trackMapReadyFromFile;
        /// <summary>
        /// Not started here; StartTrackMapForCurrentSession and each publish restart it. It paces
        /// both the heartbeat resends and the 2 s limit on pit updates.
        /// </summary>
        private readonly Stopwatch _trackMapHeartbeatTimer = new Stopwatch();
        private const int TrackMapNotReadyHeartbeatMs = 10000;
        /// <summary>
        /// An unready map is resent every 10 s and a ready one every 30 s, along with any
        /// change-driven sends.
        /// </summary>
        private const int TrackMapReadyHeartbeatMs = 30000;
        /// <summary>
        /// Caps both the track part of recording file names and the whole track-map/pit-geometry
        /// id.
        /// </summary>
        private const int MaxTrackSlugLength = 48;

        private readonly PitGeometry _pitGeometry = new PitGeometry();
        private readonly PitLaneRecorder _pitLane = new PitLaneRecorder();
        private readonly PitLossTracker _pitLoss = new PitLossTracker();
        private readonly Stopwatch _pitLossClock = new Stopwatch();
        /// <summary>
        /// Built in the constructor with a path lambda that reads PluginManager when it is called,
        /// not when the store is built. Paths therefore resolve only once Init has set
        /// PluginManager.
        /// </summary>
        private readonly PitGeometryStore _pitGeometryStore;
        private string _pitGeometryTrackId;
        /// <summary>
        /// Value returned by the last BeginLoad. ApplyPitGeometryLoadResult drops any result with
        /// another generation, so a slow load for a previous track cannot seed the current one.
        /// </summary>
        private int _pitGeometryLoadGeneration;
        /// <summary>
        /// Pit geometry and pit lane versions seen at the last track-map publish. A difference lets
        /// a pit update go out before the heartbeat is due, though no sooner than 2 s after the
        /// last publish.
        /// </summary>
        private int _lastPublishedPitGeometryVersion;
        private int _lastPublishedPitLaneVersion;
        /// <summary>
        /// Makes the "pit lane outside frame" warning appear once per session. It is cleared in
        /// StartTrackMapForCurrentSession.
        /// </summary>
        private bool _pitLaneOutOfFrameLogged;
        private const int PitGeometryMinResendMs = 2000;
        private const int PitGeometrySaveIntervalMs = 10000;
        /// <summary>
        /// Created in Init and switched on or off every tick through SetActive; End disposes it.
        /// </summary>
        private LmuRestPoller _lmuRestPoller;
        private readonly LmuRestStore _lmuRestStore = new LmuRestStore();
        private readonly LmuRestStopEstimate _lmuRestStop = new LmuRestStopEstimate();
        /// <summary>
        /// Restarted by FlushPitGeometrySave. Periodic saves in the leaderboard block wait
        /// PitGeometrySaveIntervalMs since the last flush.
        /// </summary>
        private readonly Stopwatch _pitGeometrySaveTimer = Stopwatch.StartNew();
        private readonly RefuelRateTracker _refuel = new RefuelRateTracker();
        private readonly PitExitPredictor _pitExit = new PitExitPredictor();
        /// <summary>
        /// Last logged REST join state. int.MinValue means nothing is logged yet, and it is set
        /// back to that whenever REST is not wanted, so the next join is logged again.
        /// </summary>
        private int _lmuRestJoinState = int.MinValue;
        private SessionKeyTracker _sessionKeyTracker;
        private readonly TyreSetTracker _tyreSet = new TyreSetTracker();

        /// <summary>
        /// Starts as the generic adapter with _adapterGameName null. A tick whose GameName is also
        /// null therefore matches in EnsureAdapter and keeps this instance, and _adaptersCreated
        /// stays 0.
        /// </summary>
        private IGameAdapter _adapter = new GenericAdapter();
        private string _adapterGameName;
        private bool _wasSessionActive;

        // Performance self-measurement. Histogram fills from the
        // DataUpdate thread, the publish lands in the sender thread's snapshot.
        private readonly DataUpdateTimer _perfTimer = new DataUpdateTimer();
        /// <summary>
        /// Number of adapter switches, published as perf counter slot 7.
        /// </summary>
        private int _adaptersCreated;

        /// <summary>
        /// Only advanced when TelemetryHz is below 60. Its parity halves the telemetry rate.
        /// </summary>
        private int _telemetryTickCounter;

        /// <summary>
        /// Values from the previous tick, kept by DetectStatusCoreChangeRaw to spot changes in the
        /// status core fields.
        /// </summary>
        private string _lastGameName;
        private string _lastTrackId;
        private string _lastSessionTypeName;
        private string _lastTrackName;
        private string _lastTrackConfig;
        private bool _lastGameRunningFlag;

        // Latest game snapshot for the manual property dump action. May be read from
        // the dashboard thread; the dump itself runs on a pool thread on its own copy.
        private volatile GameData _lastGameData;
        /// <summary>
        /// 0 or 1, flipped with Interlocked, so only one property dump runs at a time.
        /// </summary>
        private int _dumpInProgress;
        /// <summary>
        /// Either the last dump path or a failure text. It is written from the pool thread and read
        /// through LastDumpPath.
        /// </summary>
        private volatile string _lastDumpPath;

        // Auto-update. Only the check starts on plugin init; the
        // installer only ever runs by explicit click.
        private int _updateInProgress;
        /// <summary>
        /// Set by the update-check callback and read by InstallUpdate; volatile because the writer
        /// and reader threads differ.
        /// </summary>
        internal volatile LatestRelease AvailableUpdate;
        /// <summary>
        /// Progress text written by the installer's callback.
        /// </summary>
        internal volatile string UpdateStatus;

        internal bool UpdateBusy => Volatile.Read(ref _updateInProgress) != 0;

        /// <summary>
        /// Built on the first get and cached in a static. BitmapCacheOption.OnLoad reads the whole
        /// image during EndInit, and Freeze makes the bitmap read-only so WPF lets other threads
        /// use it. If loading throws, the warning is logged, null is returned and the next get
        /// tries again.
        /// </summary>
        public ImageSource PictureIcon
        {
            get
            {
                if (_pictureIcon != null) return _pictureIcon;
                try
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri("pack://application:,,,/DorriVio;component/Resources/menu_icon.png");
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();
                    _pictureIcon = bmp;
                }
                catch (Exception ex)
                {
                    Logging.Current.Warn($"DorriVio: menu icon not loaded: {ex.Message}");
                }
                return _pictureIcon;
            }
        }

        public string LeftMenuTitle => "GALRANIA Pitboard";

        /// <summary>
        /// Null until Init assigns it; the settings control and ApplySettings use these.
        /// </summary>
        internal Settings Settings { get; private set; }
        internal ClientRegistry Registry { get; private set; }
        internal UdpSender Sender { get; private set; }
        internal HelloListener Listener { get; private set; }
        internal TrackRecorder TrackMapRecorder => _trackRecorder;
        internal string TrackMapTrackId => _trackMapTrackId;
        internal bool TrackMapReadyFromFile => _trackMapReadyFromFile;
        internal string LastDumpPath => _lastDumpPath;
        internal string PluginVersion => _pluginVersion;

        /// <summary>
        /// Assigned by Init. The pit geometry store's path lambda, ConfigurePerfLog, the recording
        /// path and the track-map store all read it.
        /// </summary>
        public PluginManager PluginManager { get; set; }

        /// <summary>
        /// Runs before Init, so PluginManager is not set yet. Only the store is built and the
        /// refuel-rate load begun; DataUpdateCore hands any loaded rates to _refuel each tick
        /// through TryConsumeRefuelRates.
        /// </summary>
        public DorriVioPlugin()
        {
            // Each track's pit data goes to a file named trackId + ".json" under the store's
            // folders in SimHub's common storage; GetFullPath normalizes the result.
            _pitGeometryStore = new PitGeometryStore(trackId => System.IO.Path.GetFullPath(
                PluginManager.GetCommonStoragePath(true, PitGeometryStore.StorageFolder, PitGeometryStore.PitFolder, trackId + ".json")), true);

            _pitGeometryStore.BeginLoadRefuelRates();

            var asm = Assembly.GetExecutingAssembly();
            var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            if (info != null && !string.IsNullOrEmpty(info.InformationalVersion))
            {
                _pluginVersion = info.InformationalVersion;
            }
            else
            {
                var version = asm.GetName().Version;
                _pluginVersion = version != null ? version.ToString(3) : "0.0.0";
            }
        }

        /// <summary>
        /// The order matters. PluginManager must be set before the store starts and settings are
        /// read, settings are validated before any port is used, and the Sender must exist before
        /// ConfigurePerfLog. The self-tests only log, and the update check is begun last.
        /// </summary>
        public void Init(PluginManager pluginManager)
        {
            // Uptime stamped into every serialized packet counts from here.
            Protocol.ResetUptime();
            PluginManager = pluginManager;
            // Started only after PluginManager is assigned, because the store's path lambda reads
            // it.
            _pitGeometryStore.Start();
            Settings = this.ReadCommonSettings(SettingsName, () => new Settings());
            // Validated before the ports reach Sender and Listener, which are used unchanged.
            Settings.Validate();
            _lmuRestPoller = new LmuRestPoller(_lmuRestStore);

            Registry = new ClientRegistry();
            Sender = new UdpSender(Registry, _pluginVersion);
            Sender.Configure(Settings.DataPort, Settings.HelloPort, Settings.BroadcastPort, Settings.ManualIp);
            Sender.LogSendErrors = Settings.LogSendErrors;
            // Must follow Sender's creation, since it calls Sender.ConfigurePerfLog, and it comes
            // before Sender.Start.
            ConfigurePerfLog();
            Sender.Start();

            Listener = new HelloListener(Settings.HelloPort, Registry);
            Listener.Start();

            // Exposes the test packet and the property dump as named SimHub actions.
            this.AddAction("SendTestPacket", (a, b) => SendTestPacket());
            this.AddAction("DumpProperties", (a, b) => DumpProperties());
            Actions.Register(this);

            // Each self-test has its own try, so one that throws is logged and the rest still run.
            // A failed test only writes an error line and never stops the plugin.
            try { if (DeltaCalculator.SelfTest()) Logging.Current.Info("DorriVio: DeltaCalculator self-test passed"); else Logging.Current.Error("DorriVio: DeltaCalculator self-test FAILED - delta_best fallback may be unreliable"); } catch (Exception ex) { Logging.Current.Error($"DorriVio: DeltaCalculator self-test threw: {ex.Message}"); }
            try { if (LeaderboardBuilder.SelfTest()) Logging.Current.Info("DorriVio: LeaderboardBuilder self-test passed"); else Logging.Current.Error("DorriVio: LeaderboardBuilder self-test FAILED - leaderboard/roster may be unreliable"); } catch (Exception ex) { Logging.Current.Error($"DorriVio: LeaderboardBuilder self-test threw: {ex.Message}"); }
            try { if (TrackMapPacket.SelfTest()) Logging.Current.Info("DorriVio: TrackMapPacket self-test passed"); else Logging.Current.Error("DorriVio: TrackMapPacket self-test FAILED - track map may be unreliable"); } catch (Exception ex) { Logging.Current.Error($"DorriVio: TrackMapPacket self-test threw: {ex.Message}"); }
            try { if (FuelStrategy.SelfTest()) Logging.Current.Info("DorriVio: FuelStrategy self-test passed"); else Logging.Current.Error("DorriVio: FuelStrategy self-test FAILED - fuel/stint/pit window may be unreliable"); } catch (Exception ex) { Logging.Current.Error($"DorriVio: FuelStrategy self-test threw: {ex.Message}"); }
            try { if (PitLaneRecorder.SelfTest()) Logging.Current.Info("DorriVio: PitLaneRecorder self-test passed"); else Logging.Current.Error("DorriVio: PitLaneRecorder self-test FAILED - pit lane on the map may be unreliable"); } catch (Exception ex) { Logging.Current.Error($"DorriVio: PitLaneRecorder self-test threw: {ex.Message}"); }
            try { if (PitGeometry.SelfTest()) Logging.Current.Info("DorriVio: PitGeometry self-test passed"); else Logging.Current.Error("DorriVio: PitGeometry self-test FAILED - pit entry/exit may be unreliable"); } catch (Exception ex) { Logging.Current.Error($"DorriVio: PitGeometry self-test threw: {ex.Message}"); }
            try { if (PitLossTracker.SelfTest()) Logging.Current.Info("DorriVio: PitLossTracker self-test passed"); else Logging.Current.Error("DorriVio: PitLossTracker self-test FAILED - pit loss may be unreliable"); } catch (Exception ex) { Logging.Current.Error($"DorriVio: PitLossTracker self-test threw: {ex.Message}"); }
            try { if (PitExitPredictor.SelfTest()) Logging.Current.Info("DorriVio: PitExitPredictor self-test passed"); else Logging.Current.Error("DorriVio: PitExitPredictor self-test FAILED - pit exit prediction may be unreliable"); } catch (Exception ex) { Logging.Current.Error($"DorriVio: PitExitPredictor self-test threw: {ex.Message}"); }
            try { if (RefuelRateTracker.SelfTest()) Logging.Current.Info("DorriVio: RefuelRateTracker self-test passed"); else Logging.Current.Error("DorriVio: RefuelRateTracker self-test FAILED - refuel rate may be unreliable"); } catch (Exception ex) { Logging.Current.Error($"DorriVio: RefuelRateTracker self-test threw: {ex.Message}"); }
            try { if (TyreSetTracker.SelfTest()) Logging.Current.Info("DorriVio: TyreSetTracker self-test passed"); else Logging.Current.Error("DorriVio: TyreSetTracker self-test FAILED - laps on set may be unreliable"); } catch (Exception ex) { Logging.Current.Error($"DorriVio: TyreSetTracker self-test threw: {ex.Message}"); }
            try { if (LmuAdapter.SelfTest()) Logging.Current.Info("DorriVio: LmuAdapter self-test passed"); else Logging.Current.Error("DorriVio: LmuAdapter self-test FAILED - LMU tyre temperature may be unreliable"); } catch (Exception ex) { Logging.Current.Error($"DorriVio: LmuAdapter self-test threw: {ex.Message}"); }
            try { if (LmuRestSelfTest.SelfTest()) Logging.Current.Info("DorriVio: LmuRest self-test passed"); else Logging.Current.Error("DorriVio: LmuRest self-test FAILED - LMU stop estimate may be unreliable"); } catch (Exception ex) { Logging.Current.Error($"DorriVio: LmuRest self-test threw: {ex.Message}"); }
            try { if (IRacingAdapter.SelfTest()) Logging.Current.Info("DorriVio: IRacingAdapter self-test passed"); else Logging.Current.Error("DorriVio: IRacingAdapter self-test FAILED - pit menu may be unreliable"); } catch (Exception ex) { Logging.Current.Error($"DorriVio: IRacingAdapter self-test threw: {ex.Message}"); }
            try { if (DurationHistogram.SelfTest()) Logging.Current.Info("DorriVio: DurationHistogram self-test passed"); else Logging.Current.Error("DorriVio: DurationHistogram self-test FAILED - perf percentiles may be wrong"); } catch (Exception ex) { Logging.Current.Error($"DorriVio: DurationHistogram self-test threw: {ex.Message}"); }
            try { if (SemVer.SelfTest() && UpdateChecker.SelfTest()) Logging.Current.Info("DorriVio: Update self-test passed"); else Logging.Current.Error("DorriVio: Update self-test FAILED - update check may misjudge versions"); } catch (Exception ex) { Logging.Current.Error($"DorriVio: Update self-test threw: {ex.Message}"); }

            Logging.Current.Info($"DorriVio: initialized (data_port={Settings.DataPort}, " +
                                 $"hello_port={Settings.HelloPort}, broadcast_port={Settings.BroadcastPort})");

            StartUpdateCheck();
        }

        /// <summary>
        /// Warns about an update-URL override even when checks are turned off, then returns early
        /// when CheckForUpdates is false. The callback stores the release in AvailableUpdate, where
        /// InstallUpdate finds it, and shows a toast. Any exception while starting the check is
        /// only logged.
        /// </summary>
        private void StartUpdateCheck()
        {
            try
            {
                if (UpdateChecker.OverrideUrl != null)
                {
                    Logging.Current.Warn($"DorriVio: update check override active (RALLAREN_UPDATE_URL={UpdateChecker.OverrideUrl})");
                }
                if (!Settings.CheckForUpdates)
                {
                    return;
                }
                UpdateChecker.BeginCheck(_pluginVersion, release =>
                {
                    AvailableUpdate = release;
                    Logging.Current.Info($"DorriVio: update available: {release.Version} (installed {_pluginVersion})");
                    ShowUpdateToast(release);
                });
            }
            catch (Exception ex)
            {
                Logging.Current.Warn($"DorriVio: update check not started: {ex.Message}");
            }
        }

        /// <summary>
        /// Skips the toast when SimHub has no toast manager or there is no WPF Application.
        /// Otherwise it queues the call on the UI dispatcher. The inner try is needed because the
        /// queued delegate runs after this method has returned, outside the outer catch.
        /// </summary>
        private void ShowUpdateToast(LatestRelease release)
        {
            try
            {
                var toasts = PluginManager?.ToastManager;
                var app = Application.Current;
                if (toasts == null || app == null)
                {
                    Logging.Current.Info("DorriVio: update toast skipped (no toast manager or UI thread)");
                    return;
                }
                var message = $"GALRANIA Pitboard Bridge {release.Version} is available - open the GALRANIA Pitboard settings to update.";
                app.Dispatcher.BeginInvoke((Action)(() =>
                {
                    try { toasts.ShowInformation(message); }
                    catch (Exception ex) { Logging.Current.Warn($"DorriVio: update toast failed: {ex.Message}"); }
                }));
            }
            catch (Exception ex)
            {
                Logging.Current.Warn($"DorriVio: update toast failed: {ex.Message}");
            }
        }

        /// <summary>
        /// The volatile field is read once into a local so the whole install uses one release.
        /// CompareExchange from 0 to 1 makes a second click a no-op while an install runs. The flag
        /// returns to 0 only when the task faults or reports false, so after a success UpdateBusy
        /// stays true.
        /// </summary>
        internal void InstallUpdate()
        {
            var update = AvailableUpdate;
            if (update == null)
            {
                return;
            }
            if (Interlocked.CompareExchange(ref _updateInProgress, 1, 0) != 0)
            {
                return;
            }
            // Shown until the installer's progress callback sends its first text.
            UpdateStatus = "Downloading 0 %";
            UpdateInstaller.BeginInstall(update, UpdateChecker.BaseOrigin, text => UpdateStatus = text)
                .ContinueWith(t =>
                {
                    if (t.IsFaulted || !t.Result)
                    {
                        Interlocked.Exchange(ref _updateInProgress, 0);
                    }
                });
        }

        /// <summary>
        /// The poller, listener and sender are stopped inside one try. SaveSettings sits outside
        /// it, so settings are still written when stopping throws.
        /// </summary>
        public void End(PluginManager pluginManager)
        {
            try
            {
                _lmuRestPoller?.Dispose();
                lock (_listenerLock)
                {
                    Listener?.Stop();
                }
                Sender?.Stop();
            }
            catch (Exception ex)
            {
                Logging.Current.Error($"DorriVio: error while stopping: {ex.Message}");
            }
            SaveSettings();
            Logging.Current.Info("DorriVio: stopped");
        }

        /// <summary>
        /// A new control, bound to this plugin, is returned on each call.
        /// </summary>
        public Control GetWPFSettingsControl(PluginManager pluginManager)
        {
            return new SettingsControl(this);
        }

        private void SaveSettings() // the lock keeps concurrent saves from overlapping
        {
            // Callers include End, ApplySettings and the data thread once a forced rerecord has
            // been saved.
            lock (_settingsSaveLock)
                this.SaveCommonSettings(SettingsName, Settings);
        }

        /// <summary>
        /// Settings are validated before use. The sender is reconfigured in place, but the listener
        /// is replaced only when HelloPort differs from the running listener's port. The new
        /// listener gets the same Registry, so known clients are kept. Settings are saved last.
        /// </summary>
        internal void ApplySettings()
        {
            Settings.Validate();
            Sender.Configure(Settings.DataPort, Settings.HelloPort, Settings.BroadcastPort, Settings.ManualIp);
            Sender.LogSendErrors = Settings.LogSendErrors;

            lock (_listenerLock)
            {
                if (Listener != null && Listener.Port != Settings.HelloPort)
                {
                    Listener.Stop();
                    Listener = new HelloListener(Settings.HelloPort, Registry);
                    Listener.Start();
                }
            }

            SaveSettings();
        }

        /// <summary>
        /// Timing wrapper around every tick. Elapsed ticks and this thread's allocated bytes are
        /// measured in the finally. Once the perf window has elapsed, a sample is published from
        /// the same thread.
        /// </summary>
        public void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            long tickStart = Stopwatch.GetTimestamp();
            long allocStart = GC.GetAllocatedBytesForCurrentThread();
            try
            {
                DataUpdateCore(pluginManager, ref data);
            }
            finally
            {
                _perfTimer.EndTick(tickStart, allocStart);
                if (_perfTimer.WindowElapsed())
                {
                    PublishPerfSample(data);
                }
            }
        }

        /// <summary>
        /// A tick runs through fixed stages: background results are taken up, status is rebuilt
        /// when dirty, then telemetry, leaderboard and roster are sent, then the track map is
        /// published. Later stages read values the earlier ones filled in. Any exception aborts the
        /// rest of the tick and is counted in _consecutiveErrors.
        /// </summary>
        private void DataUpdateCore(PluginManager pluginManager, ref GameData data)
        {
            try
            {
                // Stored first so a property dump sees the newest snapshot even when a later stage
                // throws.
                _lastGameData = data;
                // Runs before any Enrich call, so this tick already uses the adapter for its game.
                EnsureAdapter(data?.GameName);
                // Background load results are applied before this tick records or publishes, so
                // recording builds on a stored map or seeded pit data.
                ApplyTrackMapLoadResult();
                ApplyPitGeometryLoadResult();
                _refuel.Seed(_pitGeometryStore.TryConsumeRefuelRates());
                // The pit-loss clock stops while the game is paused, so the refuel, pit-loss and
                // pit-exit timings that read it do not count paused time. With null data the clock
                // keeps running.
                if (data != null && data.GamePaused)
                    _pitLossClock.Stop();
                else
                    _pitLossClock.Start();

                // Called unconditionally and before the heartbeat check, because it also stores
                // this tick's values for the next comparison.
                bool statusDirty = DetectStatusCoreChangeRaw(data);
                bool heartbeatDue = _statusTimer.ElapsedMilliseconds >= StatusIntervalMs;
                statusDirty |= heartbeatDue;

                // A session counts as active only when the game runs and NewData has a non-empty
                // TrackId; every per-session stage below needs this.
                bool sessionActive = data != null && data.GameRunning && data.NewData != null && !string.IsNullOrEmpty(data.NewData.TrackId);

                bool lmuRestWanted = sessionActive && Settings.ReadLmuRest && data.GameName == GameNameLmu;
                // Called every tick, including with false, so the poller follows the session, the
                // setting and the port.
                _lmuRestPoller.SetActive(lmuRestWanted, Settings.LmuRestPort);

                // The boundary check only runs while a session is active, so the key tracker is
                // never asked about a null NewData. The tracker is a struct, so the field needs no
                // assignment; its first call reports a change.
                bool sessionBoundary = sessionActive && _sessionKeyTracker.Changed(data, data.NewData);
                // Set on the inactive-to-active edge. Recording starts on either this or a
                // boundary, but the per-session resets run only on a boundary.
                bool sessionStarted = sessionActive && !_wasSessionActive;
                if (sessionBoundary)
                {
                    _lapLog.Reset();
                    _tyreSet.Reset();  // the session totals reset with the new baseline
                    _deltaCalculator.Reset();
                    _leaderboardBuilder.Reset();
                    _refuel.ResetStopInProgress();
                    _lmuRestStop.Reset();
                    FlushPitGeometrySave();  // never drop unsaved measurements across a track switch
                    StartTrackMapForCurrentSession(data);
                }

                // Example: after a session ends and the same track becomes active again, the key
                // tracker may report no boundary. sessionStarted still opens a new recording file.
                if ((sessionBoundary | sessionStarted) && Settings.RecordSessions)
                {
                    StartRecordingForCurrentSession(data);
                }

                // On the active-to-inactive edge, recording stops and unsaved pit data is flushed.
                // Nulling _trackMapTrackId ends map publishing and rejects map loads still in
                // flight.
                if (_wasSessionActive && !sessionActive)
                {
                    Sender.StopRecording();
                    _leaderboardBuilder.MarkPitCountGap();
                    _trackMapTrackId = null;
                    _refuel.ResetStopInProgress();
                    FlushPitGeometrySave();
                }
                _wasSessionActive = sessionActive;

                if (statusDirty)
                {
                    _statusPacket.Clear();
                    GameDataMapper.MapStatusGeneric(data, _statusPacket);
                    // Set from the mapped status before the adapter runs. Because it changes only
                    // when status is rebuilt, it holds the last value between rebuilds.
                    _leaderboardBuilder.IsRaceSession = _statusPacket.SessionType.HasValue && _statusPacket.SessionType.Value == Protocol.SessionType.Race;
                    if (sessionActive)
                    {
                        _adapter.EnrichStatus(pluginManager, data, _statusPacket);
                        // Cleared right before EnrichLeaderboard, so only this call can set it.
                        // The result is then copied into the tyre-set tracker.
                        _leaderboardBuilder.TrustedRestartSeen = false;
                        _adapter.EnrichLeaderboard(pluginManager, data, _leaderboardBuilder);
                        _tyreSet.PreGreen = _leaderboardBuilder.TrustedRestartSeen;
                    }
                    // The heartbeat restarts only when status is actually rebuilt.
                    _statusTimer.Restart();

                    _statusWriter.Reset();
                    _statusPacket.Serialize(_statusWriter, Protocol.UptimeMs());
                    Sender.SetStatusSnapshot(_statusWriter.Buffer, _statusWriter.Length);
                }

                if (sessionActive && ShouldSendTelemetryThisTick())
                {
                    _telemetryPacket.Clear();
                    // The generic mapping runs first, and the adapter then adds or replaces values
                    // for its game.
                    GameDataMapper.MapTelemetryGeneric(data, _telemetryPacket, _tyreCompoundCache, _deltaCalculator, _leaderboardBuilder);
                    _adapter.EnrichTelemetry(pluginManager, data, _telemetryPacket);
                    if (lmuRestWanted)
                    {                    // the REST pit menu values take precedence
                        // The game's own capacity is kept as the ceiling the REST values are
                        // resolved against.
                        float? ceiling = _telemetryPacket.FuelCapacityL;
                        _telemetryPacket.FuelCapacityL = LmuRestFuelCapacity.Resolve(_lmuRestStore.PitMenu, LmuRestClock.NowMs, ceiling);
                        _telemetryPacket.FuelTankL = LmuRestFuelCapacity.TankIfDiffers(_telemetryPacket.FuelCapacityL, ceiling);
                        LmuRestPitMenu.Fill(_lmuRestStore.PitMenu, _lmuRestStore.RepairAndRefuel, LmuRestClock.NowMs, ceiling, _telemetryPacket.PitMenu);
                    }
                    // Runs after the fuel capacity is settled. It reads _statusPacket, which may
                    // still be from an earlier tick when status was not rebuilt this tick.
                    GameDataMapper.MapFuelAndStint(data, _telemetryPacket, _statusPacket, _lapLog);

                    // Pit-loss and pit-exit values come from the tracker's last Observe. That call
                    // happens in the leaderboard stage below, so these lag by up to one
                    // leaderboard interval.
                    _telemetryPacket.PitLaneLossS = _pitLoss.LossS;
                    _telemetryPacket.PitLossSamples = _pitLoss.Samples;
                    _telemetryPacket.PitLossSource = _pitLoss.Source;

                    _refuel.SetContext(data.GameName, _statusPacket.CarModel);
                    // Fed the pit-loss clock in seconds, the fuel level and whether a stop is in
                    // progress. A true result means a new rate was measured, which is logged and
                    // saved.
                    if (_refuel.Update(_pitLossClock.Elapsed.TotalSeconds, _telemetryPacket.FuelL, _lapLog.PitStopElapsedS != null))
                    {
                        Logging.Current.Info($"DorriVio: refuel rate {_refuel.LastMeasuredLps.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} L/s measured for {_refuel.Key}");
                        _pitGeometryStore.BeginSaveRefuelRates(_refuel.TakeSnapshotForSave());
                    }
                    _telemetryPacket.RefuelRateLps = _refuel.RateLps;
                    _refuel.Predict(_telemetryPacket.FuelAddMinL, out var fuelS, out var tyresS);
                    // With REST wanted, both the rate and the fuel and tyre stop times from the
                    // game's data are replaced by values taken from the REST snapshot and pit
                    // menu.
                    if (lmuRestWanted)
                    {
                        long now = LmuRestClock.NowMs;
                        var snapshot = _lmuRestStore.RepairAndRefuel;
                        var menu = _lmuRestStore.PitMenu;
                        _telemetryPacket.RefuelRateLps = LmuRestPitStop.EffectiveRateLps(snapshot, menu, now);
                        LmuRestPitStop.Predict(snapshot, menu, now, _telemetryPacket.FuelAddMinL, out fuelS, out tyresS);
                    }
                    _telemetryPacket.PitStopFuelS = fuelS;
                    _telemetryPacket.PitStopTyresS = tyresS;

                    _telemetryPacket.ExitTrackPos = _pitExit.ExitTrackPos;
                    _telemetryPacket.ExitPosClass = _pitExit.ExitPosClass;
                    _telemetryPacket.ExitPosOverall = _pitExit.ExitPosOverall;
                    _telemetryPacket.ExitPlacesLostClass = _pitExit.ExitPlacesLostClass;
                    _telemetryPacket.ExitStopS = _pitExit.ExitStopS;
                    _telemetryPacket.ExitRemainingS = _pitExit.ExitRemainingS;
                    _telemetryPacket.ExitPlacesLostReal = _pitExit.ExitPlacesLostReal;

                    _tyreSet.SetGame(data.GameName);
                    var tyres = _telemetryPacket.Tyres;
                    // A tyre change is counted as in the pit only when the car is in the pit box
                    // and a stop is timed.
                    if (_tyreSet.Update(data.NewData.CompletedLaps,
                                        _telemetryPacket.InPit == true && _lapLog.PitStopElapsedS != null,
                                        _leaderboardBuilder.IsRaceSession,
                                        tyres[0].Wear, tyres[1].Wear, tyres[2].Wear, tyres[3].Wear))
                    {
                        Logging.Current.Info("DorriVio: new tyre set detected (four wheels new at a stop)");
                    }
                    _telemetryPacket.TyreSetLaps = _tyreSet.LapsOnSet;
                    // Wear at the flag is worked out only for tyres marked Present; absent tyres
                    // get null.
                    for (int i = 0; i < tyres.Length; i++)
                        tyres[i].WearAtFlag = tyres[i].Present ? _tyreSet.WearAtFlag(i, tyres[i].Wear, _telemetryPacket.LapsToFlag) : null;

                    _telemetryWriter.Reset();
                    _telemetryPacket.Serialize(_telemetryWriter, Protocol.UptimeMs());
                    Sender.PublishTelemetry(_telemetryWriter.Buffer, _telemetryWriter.Length);

                    // Recorded after telemetry is published, using the TrackPos the mapping filled
                    // in and the raw pit flags.
                    _trackRecorder.RecordTick(_telemetryPacket.TrackPos,
                                              data.NewData.CurrentSectorIndex,
                                              data.NewData.IsInPitLane > 0,
                                              data.NewData.IsInPit > 0,
                                              _adapter, pluginManager, data);

                    // Saved exactly once per recording, on the first Ready tick, with the
                    // recorder's points, sector boundaries and frame.
                    if (_trackMapAwaitingRecordedSave && _trackRecorder.Ready)
                    {
                        _trackMapAwaitingRecordedSave = false;
                        _trackMapStore.BeginSave(pluginManager, _trackMapTrackId,
                                                 _trackRecorder.Points,
                                                 _trackRecorder.SectorBoundaries,
                                                 _trackRecorder.Frame);
                        if (_trackMapForcedRerecord)
                        {
                            _trackMapForcedRerecord = false;
                            Settings.RerecordTrackMap = false;
                            SaveSettings();
                        }
                    }

                    // Uses the track recorder's frame and points, plus the entry and exit
                    // positions learned so far, to record a pit lane pass.
                    var passResult = _pitLane.RecordTick(_telemetryPacket.TrackPos,
                                                    data.NewData.IsInPitLane > 0,
                                                    data.NewData.IsInPit > 0,
                                                    _telemetryPacket.Speed,
                                                    _pitLossClock.Elapsed.TotalSeconds,
                                                    _trackRecorder.Frame,
                                                    _trackRecorder.Points,
                                                    _pitGeometry.EntryPos,
                                                    _pitGeometry.ExitPos,
                                                    _adapter, pluginManager, data);
                    if (passResult != PitLaneRecorder.Outcome.None)
                        Logging.Current.Info($"DorriVio: pit lane pass {passResult} (span {_pitLane.LastSpanBins}/1000 lap, filled {_pitLane.LastFillPercent} %{(_pitLane.LastClosurePercent >= 0 ? $", closure {_pitLane.LastClosurePercent.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} % of lane" : string.Empty)})");
                }

                if (sessionActive && ShouldSendLeaderboardThisTick())
                {
                    // Fills the scratch array from NewData and returns how many entries are valid.
                    int carCount = GameDataMapper.BuildCarInputs(data.NewData, _carInputScratch);
                    // The finish status is refreshed before the REST join and the build, so both
                    // see it.
                    if (_adapter is LmuAdapter lmuAdapter)
                        lmuAdapter.RefreshPlayerFinishStatus(pluginManager, _carInputScratch, carCount, _leaderboardBuilder);
                    if (lmuRestWanted)
                    {
                        // Returns a negative code (NoSnapshot or PlayerMismatch) or the number of
                        // cars joined. The REST snapshot counts as fresh for anything but
                        // NoSnapshot, including a player mismatch.
                        int joined = LmuRestJoin.Apply(_lmuRestStore.Standings, LmuRestClock.NowMs, _carInputScratch, carCount);
                        _leaderboardBuilder.RestSnapshotFresh = joined != LmuRestJoin.NoSnapshot;
                        LogLmuRestJoin(joined, carCount);
                    }
                    else
                    {
                        _lmuRestJoinState = int.MinValue;
                        _leaderboardBuilder.RestSnapshotFresh = false;
                    }
                    _leaderboardBuilder.BuildLeaderboard(_carInputScratch, carCount, _leaderboardPacket, _leaderboardTimer.ElapsedMilliseconds);
                    // Pit geometry observes first, so the pit-loss and pit-exit observers get this
                    // tick's entry, exit and box positions.
                    _pitGeometry.Observe(_leaderboardPacket.Entries, _leaderboardPacket.EntryCount, _lapLog.PitStopElapsedS != null);
                    _pitGeometry.SetReadBox(LmuRestPitBox.ForTick(lmuRestWanted, _lmuRestStore, LmuRestClock.NowMs));
                    _pitLoss.Observe(_leaderboardPacket, _pitLossClock.ElapsedMilliseconds, _lapLog.PitStopElapsedS, _pitGeometry.EntryPos, _pitGeometry.ExitPos);
                    // Pit stop times come from the last telemetry tick. UpdateLmuRestStop is
                    // called only when REST is wanted, and null is passed otherwise.
                    _pitExit.Observe(_leaderboardPacket, _pitLossClock.ElapsedMilliseconds,
                                     PitExitPredictor.GameOf(data.GameName),
                                     _pitLoss.LossS, _pitGeometry.EntryPos, _pitGeometry.ExitPos, _pitGeometry.BoxPos,
                                     _telemetryPacket.PitStopFuelS, _telemetryPacket.PitStopTyresS, _telemetryPacket.PitMenu,
                                     _pitLoss.LastPlayerStopS, _lapLog.PitStopElapsedS,
                                     lmuRestWanted ? UpdateLmuRestStop(_leaderboardPacket) : null,
                                     lmuRestWanted && _lmuRestStop.IsDriveThrough, _pitLoss, _leaderboardBuilder.IsRaceSession);
                    // Dirty pit data is saved at most every 10 s during a session. Boundaries and
                    // session ends flush at once.
                    if ((_pitGeometry.Dirty || _pitLoss.Dirty || _pitLane.Dirty) && _pitGeometrySaveTimer.ElapsedMilliseconds >= PitGeometrySaveIntervalMs)
                        FlushPitGeometrySave();

                    _leaderboardWriter.Reset();
                    _leaderboardPacket.Serialize(_leaderboardWriter, Protocol.UptimeMs());
                    Sender.PublishLeaderboard(_leaderboardWriter.Buffer, _leaderboardWriter.Length);

                    // A roster goes out every second. When a new car appears it is sent early, but
                    // only if 200 ms have passed since the last one. Example: a car seen 150 ms
                    // after a roster is built but not sent, and goes out with a later new car
                    // after 200 ms or with the 1 s roster.
                    bool periodicRoster = _rosterTimer.ElapsedMilliseconds >= RosterIntervalMs;
                    if (periodicRoster || _leaderboardBuilder.NewCarSeenThisTick)
                    {
                        bool anyNew = _leaderboardBuilder.BuildRoster(_carInputScratch, carCount, _rosterPacket);
                        bool canSend = _rosterTimer.ElapsedMilliseconds >= RosterMinIntervalMs;
                        if (periodicRoster || (anyNew && canSend))
                        {
                            _rosterTimer.Restart();
                            _rosterWriter.Reset();
                            _rosterPacket.Serialize(_rosterWriter, Protocol.UptimeMs());
                            Sender.Enqueue(Protocol.PacketType.Roster, _rosterWriter.Buffer, _rosterWriter.Length);
                        }
                    }
                }

                // Publishes when the recorder version changes, a client joins, the heartbeat is
                // due, or pit data changed at least 2 s after the last publish. Since every
                // publish restarts the heartbeat timer, pit updates go out at most once per 2 s.
                if (sessionActive && _trackMapTrackId != null)
                {
                    bool versionChanged = _trackRecorder.Version != _lastPublishedTrackMapVersion;
                    bool joinGenerationChanged = Registry.JoinGeneration != _lastPublishedTrackMapJoinGeneration;
                    int heartbeatMs = _trackRecorder.Ready ? TrackMapReadyHeartbeatMs : TrackMapNotReadyHeartbeatMs;
                    bool heartbeatElapsed = _trackMapHeartbeatTimer.ElapsedMilliseconds >= heartbeatMs;
                    // Pit geometry and pit lane keep changing while they are learned;
                    // resend them at most every 2 s.
                    bool pitBuildUpChanged = (_pitGeometry.Version != _lastPublishedPitGeometryVersion
                                              || _pitLane.Version != _lastPublishedPitLaneVersion)
                                             && _trackMapHeartbeatTimer.ElapsedMilliseconds >= PitGeometryMinResendMs;
                    if (versionChanged || joinGenerationChanged || heartbeatElapsed || pitBuildUpChanged)
                    {
                        PublishTrackMap();
                        // The versions are recorded after PublishTrackMap has run, so a change
                        // made later is seen by the next comparison.
                        _lastPublishedTrackMapVersion = _trackRecorder.Version;
                        _lastPublishedTrackMapJoinGeneration = Registry.JoinGeneration;
                        _lastPublishedPitGeometryVersion = _pitGeometry.Version;
                        _lastPublishedPitLaneVersion = _pitLane.Version;
                        _trackMapHeartbeatTimer.Restart();
                    }
                }

                _consecutiveErrors = 0;
            }
            catch (Exception ex)
            {
                // Only the first failure in a run is logged, which keeps a failure that repeats
                // every tick from flooding the log.
                _consecutiveErrors++;
                if (_consecutiveErrors == 1) Logging.Current.Error("DorriVio: DataUpdate failed, will keep retrying silently: " + ex.Message);
            }
        }

        // One JSON line a minute to SimHub's common storage
        // (%APPDATA%\SimHub\RallaRen\perf\<date-time>.jsonl, 20 newest kept).
        private void ConfigurePerfLog()
        {
            try
            {
                // The count appears only in the log line here.
                const int fileCount = 20;
                // The name is a UTC timestamp, so every plugin start begins a new file.
                string file = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".jsonl";
                string path = System.IO.Path.GetFullPath(
                    PluginManager.GetCommonStoragePath(true, "RallaRen", "perf", file));
                Sender.ConfigurePerfLog(path);
                Logging.Current.Info($"DorriVio: perf log -> {path} (one line per minute, newest {fileCount} files kept)");
            }
            catch (Exception ex) { Logging.Current.Warn($"DorriVio: perf log off, could not resolve its path: {ex.Message}"); }
        }

        /// <summary>
        /// Called from DataUpdate's finally once the perf window has elapsed. Restart returns the
        /// window length and begins the next window. If building the sample throws, the window is
        /// still restarted so sampling goes on.
        /// </summary>
        private void PublishPerfSample(GameData data)
        {
            try
            {
                DurationHistogram hist = _perfTimer.Histogram;
                var s = new PerfSample();
                s.UtcNow = DateTime.UtcNow;
                s.UptimeS = Protocol.UptimeMs() / 1000.0;
                s.Game = _adapterGameName;
                s.Active = _wasSessionActive;
                s.DuTicks = hist.Count;
                s.DuP50Us = hist.Percentile(0.50);
                s.DuP99Us = hist.Percentile(0.99);
                s.DuMaxUs = hist.MaxUs;
                s.DuAllocBytes = _perfTimer.AllocBytes;
                s.GcHeapBytes = GC.GetTotalMemory(false);
                s.Gc0 = GC.CollectionCount(0);
                s.Gc1 = GC.CollectionCount(1);
                s.Gc2 = GC.CollectionCount(2);
                // Zero when there is no data or no opponent list. The value goes into both Cars
                // and counter slot 6.
                int cars = data != null && data.NewData != null && data.NewData.Opponents != null ? data.NewData.Opponents.Count : 0;
                s.Cars = cars;
                // Fixed slots: 0 to 2 are leaderboard builder map sizes, 3 and 4 are refuel
                // counts, 5 is REST standings cars, 6 is opponents and 7 is adapter switches.
                long[] counters = s.Counters;
                counters[0] = _leaderboardBuilder.IdxByOpponentCount;
                counters[1] = _leaderboardBuilder.ClassIdByKeyCount;
                counters[2] = _leaderboardBuilder.ClassSofOverrideCount;
                counters[3] = _refuel.RatesCount;
                counters[4] = _refuel.MeasuredHereCount;
                counters[5] = _lmuRestStore.StandingsCarCount;
                counters[6] = cars;
                counters[7] = _adaptersCreated;
                s.WindowS = _perfTimer.Restart();
                Sender.SetPerfSample(s);
            }
            catch (Exception) { _perfTimer.Restart(); }
        }

        /// <summary>
        /// Uses ordinal equality, where null equals null. A change of game always builds a fresh
        /// adapter, so going back to an earlier game does not restore that adapter's state.
        /// Example: a change from the GameNameLmu value to any unlisted name creates a
        /// GenericAdapter and copies its CountsPitStops into the builder.
        /// </summary>
        private void EnsureAdapter(string gameName)
        {
            if (string.Equals(_adapterGameName, gameName, StringComparison.Ordinal))
            {
                return;
            }
            _adapterGameName = gameName;
            _adaptersCreated++;
            if (gameName == GameNameIRacing)
            {
                _adapter = new IRacingAdapter();
            }
            else if (gameName == GameNameLmu)
            {
                _adapter = new LmuAdapter();
            }
            else if (gameName == GameNameAms2)
            {
                _adapter = new Ams2Adapter();
            }
            else
            {
                _adapter = new GenericAdapter();
            }
            _leaderboardBuilder.CountPitStops = _adapter.CountsPitStops;
        }

        // Below 60 Hz, telemetry goes out on every other tick.
        private bool ShouldSendTelemetryThisTick()
        {
            // At 60 Hz or more, every tick sends. Below that the counter's parity is used, for
            // example at 30 Hz the ticks with counter 1, 2, 3, 4 send false, true, false, true.
            if (Settings.TelemetryHz >= 60)
            {
                return true;
            }
            _telemetryTickCounter++;
            return (_telemetryTickCounter & 1) == 0;
        }

        /// <summary>
        /// Keeps a fixed cadence by moving the deadline forward by one interval rather than from
        /// now. Example at 100 ms: elapsed 350 with a deadline of 300 sends and sets the deadline
        /// to 400. After a stall at elapsed 5000 with a deadline of 1000, the deadline becomes 1100
        /// and then 5100, since 3900 exceeds 200.
        /// </summary>
        private bool ShouldSendLeaderboardThisTick()
        {
            int intervalMs = Settings.LeaderboardHz >= 10 ? 100 : RosterMinIntervalMs;
            long elapsed = _leaderboardTimer.ElapsedMilliseconds;
            if (elapsed < _nextLeaderboardAtMs)
            {
                return false;
            }
            _nextLeaderboardAtMs += intervalMs;
            if (elapsed - _nextLeaderboardAtMs > 2 * intervalMs)
            {
                // Stalled far behind (e.g. alt-tab pause): resume immediately, do not burst-send to catch up.
                _nextLeaderboardAtMs = elapsed + intervalMs;
            }
            return true;
        }


        /// <summary>
        /// Returns the first entry marked IsPlayer, or null when no row is the player's.
        /// </summary>
        private static LeaderboardPacket.Entry PlayerRow(LeaderboardPacket packet)
        {
            for (int i = 0; i < packet.EntryCount; i++)
                if (packet.Entries[i].IsPlayer) return packet.Entries[i];
            return null;
        }

        /// <summary>
        /// Any successful join count collapses to state 0, so only changes between no snapshot,
        /// player mismatch and joined are logged. Example: joins of 18 and then 19 cars log once,
        /// showing 18.
        /// </summary>
        private void LogLmuRestJoin(int joined, int carCount)
        {
            int state = joined < 0 ? joined : 0;
            if (state == _lmuRestJoinState) return;
            _lmuRestJoinState = state;
            string how = joined == LmuRestJoin.NoSnapshot ? "no fresh standings, pit_count and penalties as without REST"
                : joined == LmuRestJoin.PlayerMismatch ? "REST player row is not the SimHub player, join skipped, pit_count and penalties as without REST"
                : $"joined {joined} of {carCount} cars, pit_count / penalties from the game";
            Logging.Current.Info($"DorriVio: LMU REST join: {how}");
        }

        /// <summary>
        /// With no player row, null penalties and "not in lane" are passed to the REST stop
        /// estimate.
        /// </summary>
        private float? UpdateLmuRestStop(LeaderboardPacket packet)
        {
            var player = PlayerRow(packet);
            return _lmuRestStop.Update(_lmuRestStore, LmuRestClock.NowMs, player?.Penalties, player != null && PitExitPredictor.InLane(player));
        }

        /// <summary>
        /// Compares and then always stores this tick's values. Null data reads as not running with
        /// all names null. SameOrBothEmpty treats null and "" as equal, so switching between them
        /// does not mark status dirty.
        /// </summary>
        private bool DetectStatusCoreChangeRaw(GameData data)
        {
            bool running = data != null && data.GameRunning;
            string gameName = data?.GameName;
            StatusDataBase nd = data?.NewData;
            string trackId = nd?.TrackId;
            string sessionTypeName = nd?.SessionTypeName;
            string trackName = nd?.TrackName;
            string trackConfig = nd?.TrackConfig;

            bool dirty = running != _lastGameRunningFlag
                         || !SameOrBothEmpty(gameName, _lastGameName)
                         || !SameOrBothEmpty(trackId, _lastTrackId)
                         || !SameOrBothEmpty(sessionTypeName, _lastSessionTypeName)
                         || !SameOrBothEmpty(trackName, _lastTrackName)
                         || !SameOrBothEmpty(trackConfig, _lastTrackConfig);

            _lastGameRunningFlag = running;
            _lastGameName = gameName;
            _lastTrackId = trackId;
            _lastSessionTypeName = sessionTypeName;
            _lastTrackName = trackName;
            _lastTrackConfig = trackConfig;

            return dirty;
        }

        /// <summary>
        /// Case-sensitive ordinal compare: "Track" and "track" differ, while null and "" match.
        /// </summary>
        private static bool SameOrBothEmpty(string a, string b)
        {
            bool aEmpty = string.IsNullOrEmpty(a);
            bool bEmpty = string.IsNullOrEmpty(b);
            if (aEmpty && bEmpty)
            {
                return true;
            }
            return string.Equals(a, b, StringComparison.Ordinal);
        }

        /// <summary>
        /// Uses a fresh writer and packet instead of the reused status ones, so a test sent from
        /// the action does not touch the data thread's buffers.
        /// </summary>
        internal void SendTestPacket()
        {
            try
            {
                var w = new MsgPackWriter();
                var pkt = new StatusPacket { Game = Protocol.Game.None, GameRunning = false, SessionLoaded = false };
                pkt.Serialize(w, Protocol.UptimeMs());
                Sender.Enqueue(Protocol.PacketType.Status, w.Buffer, w.Length);
                Logging.Current.Info("DorriVio: test packet queued");
            }
            catch (Exception ex)
            {
                Logging.Current.Error("DorriVio: SendTestPacket failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The PluginManager, last snapshot and version are captured before queuing, so the pool
        /// thread works on those values. The finally clears the flag even when the dump throws.
        /// </summary>
        internal void DumpProperties()
        {
            if (Interlocked.CompareExchange(ref _dumpInProgress, 1, 0) != 0)
            {
                Logging.Current.Info("DorriVio: property dump already in progress, ignoring request");
                return;
            }

            var pm = PluginManager;
            var snapshot = _lastGameData;
            var version = _pluginVersion;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { RunPropertyDump(pm, snapshot, version); }
                finally { Interlocked.Exchange(ref _dumpInProgress, 0); }
            });
        }

        private void RunPropertyDump(PluginManager pm, GameData data, string pluginVersion)
        {
            try
            {
                // The file is named props-<game slug>-<UTC time>.json. Its path, or a failure
                // text, becomes LastDumpPath.
                string slug = Slugify(data?.GameName);
                string file = $"props-{slug}-{DateTime.UtcNow:yyyyMMdd-HHmmss}.json";
                string path = System.IO.Path.GetFullPath(pm.GetCommonStoragePath(true, "RallaRen", file));

                if (PropertyDump.Write(pm, data, pluginVersion, path))
                {
                    _lastDumpPath = path;
                    Logging.Current.Info($"DorriVio: property dump written to {path}");
                }
                else
                {
                    _lastDumpPath = "failed — see SimHub log";
                    Logging.Current.Error($"DorriVio: property dump to {path} failed, see previous log line");
                }
            }
            catch (Exception ex)
            {
                _lastDumpPath = "failed — see SimHub log";
                Logging.Current.Error("DorriVio: DumpProperties failed: " + ex.Message);
            }
        }

        /// <summary>
        /// ASCII letters and digits are kept and lowercased, and every other character, including
        /// non-ASCII letters, becomes '_', so the length stays the same. Example: "Track 24h"
        /// becomes "track_24h". Null or empty input gives "none".
        /// </summary>
        private static string Slugify(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "none";
            }
            var sb = new System.Text.StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
                {
                    sb.Append(char.ToLowerInvariant(c));
                }
                else
                {
                    sb.Append('_');
                }
            }
            var s = sb.ToString();
            return s.Length > 0 ? s : "none";
        }

        /// <summary>
        /// The recording file is named game-track-UTC time.cbpr under the sessions folder, with the
        /// track slug cut to MaxTrackSlugLength. If the path cannot be built, the error is logged
        /// and no recording starts.
        /// </summary>
        private void StartRecordingForCurrentSession(GameData data)
        {
            try
            {
                string gameSlug = Slugify(data?.GameName);
                string trackSlug = Slugify(data?.NewData?.TrackName);
                if (trackSlug.Length > MaxTrackSlugLength)
                {
                    trackSlug = trackSlug.Substring(0, MaxTrackSlugLength);
                }
                string file = $"{gameSlug}-{trackSlug}-{DateTime.UtcNow:yyyyMMdd-HHmmss}.cbpr";
                string path = System.IO.Path.GetFullPath(
                    PluginManager.GetCommonStoragePath(true, "RallaRen", "sessions", file));
                Sender.StartRecording(path);
            }
            catch (Exception ex)
            {
                Logging.Current.Error("DorriVio: could not compute recording path: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the session's track id, resets all per-track recorders and begins loading pit
        /// data and the stored map. Example: game "Sim" with TrackId "Ring 1" gives "sim-ring_1",
        /// cut to 48 characters. For a rerecord, the stored pit data delete is begun before the
        /// load, and the map load is skipped so recording starts from empty.
        /// </summary>
        private void StartTrackMapForCurrentSession(GameData data)
        {
            string gameSlug = Slugify(data?.GameName);
            string trackSlug = Slugify(data?.NewData?.TrackId);
            string trackId = gameSlug + "-" + trackSlug;
            if (trackId.Length > MaxTrackSlugLength)
            {
                trackId = trackId.Substring(0, MaxTrackSlugLength);
            }
            _trackMapTrackId = trackId;
            _trackRecorder.Reset();
            _pitGeometry.Reset();
            _pitLane.Reset();
            _pitLaneOutOfFrameLogged = false;
            _pitLoss.StartSession();
            _pitExit.Reset();
            _pitGeometryTrackId = trackId;
            if (Settings.RerecordTrackMap)
            {
                _pitGeometryStore.BeginDelete(trackId);
            }
            _pitGeometryLoadGeneration = _pitGeometryStore.BeginLoad(trackId);
            _trackMapHeartbeatTimer.Restart();
            _trackMapReadyFromFile = false;
            if (Settings.RerecordTrackMap)
            {
                _trackMapAwaitingRecordedSave = true;
                _trackMapForcedRerecord = true;
            }
            else
            {
                _trackMapAwaitingRecordedSave = false;
                _trackMapForcedRerecord = false;
                _trackMapStore.BeginLoad(PluginManager, _trackMapTrackId);
            }
        }

        /// <summary>
        /// Drops results for any track other than the current one, for example one that finishes
        /// after a track switch. A found map is loaded as is; a missing one makes the next Ready
        /// recording be saved.
        /// </summary>
        private void ApplyTrackMapLoadResult()
        {
            var loaded = _trackMapStore.TryConsumeLoaded();
            if (loaded == null || !string.Equals(loaded.TrackId, _trackMapTrackId, StringComparison.Ordinal))
            {
                return;
            }
            if (loaded.Found)
            {
                _trackRecorder.LoadFromStore(loaded.Points, loaded.SectorBoundaries, loaded.Frame);
                _trackMapAwaitingRecordedSave = false;
                _trackMapReadyFromFile = true;
            }
            else
            {
                _trackMapAwaitingRecordedSave = true;
            }
        }

        /// <summary>
        /// A result is applied only when both its generation and its track id match the latest
        /// BeginLoad. It then seeds the entry, exit and box positions, the pit lane and the earlier
        /// pit-loss values.
        /// </summary>
        private void ApplyPitGeometryLoadResult()
        {
            var loaded = _pitGeometryStore.TryConsumeLoaded();
            if (loaded == null || loaded.Generation != _pitGeometryLoadGeneration ||
                !string.Equals(loaded.TrackId, _pitGeometryTrackId, StringComparison.Ordinal))
            {
                return;
            }
            _pitGeometry.Seed(loaded.Entry, loaded.Exit, loaded.Box);
            _pitLane.Seed(loaded.Lane);
            _pitLoss.SeedPrevious(loaded.LossClasses, loaded.LossValues);
        }

        /// <summary>
        /// Does nothing when no pit source is dirty or no track is set. Otherwise it takes
        /// snapshots from all three sources, begins a background save and restarts the periodic
        /// save timer.
        /// </summary>
        private void FlushPitGeometrySave()
        {
            if ((!_pitGeometry.Dirty && !_pitLoss.Dirty && !_pitLane.Dirty) || _pitGeometryTrackId == null) { return; }
            var snap = _pitGeometry.TakeSnapshotForSave(_pitGeometryTrackId);
            _pitLoss.TakeSnapshotForSave(out var classes, out var values);
            _pitGeometryStore.BeginSave(new PitGeometryStore.Snapshot(snap.TrackId, snap.Entry, snap.Exit, snap.Box, classes, values, 0, _pitLane.TakeSnapshotForSave()));
            _pitGeometrySaveTimer.Restart();
        }

        /// <summary>
        /// Track id, ready flag and pit positions are always sent. Points and sector boundaries are
        /// added only once the recorder is Ready. The pit lane is added only if it fits the map's
        /// 0..1 frame, and a lane that does not fit is warned about once per session.
        /// </summary>
        private void PublishTrackMap()
        {
            _trackMapPacket.Clear();
            _trackMapPacket.TrackId = _trackMapTrackId;
            _trackMapPacket.Ready = _trackRecorder.Ready;
            _trackMapPacket.PitEntryPos = _pitGeometry.EntryPos;
            _trackMapPacket.PitExitPos = _pitGeometry.ExitPos;
            _trackMapPacket.PitBoxPos = _pitGeometry.BoxPos;
            if (_trackRecorder.Ready)
            {
                Array.Copy(_trackRecorder.Points, _trackMapPacket.Points, TrackRecorder.PointFloatCount);
                _trackMapPacket.HasPoints = true;
                _trackMapPacket.StartFinishIndex = TrackRecorder.StartFinishIndex;
                var boundaries = _trackRecorder.SectorBoundaries;
                for (int i = 0; i < TrackRecorder.SectorBoundaryCount; i++)
                {
                    _trackMapPacket.SectorBoundaries[i] = boundaries[i];
                }
                _trackMapPacket.HasSectorBoundaries = true;
                var frame = _trackRecorder.Frame;
                // TryWriteNormalized maps the lane into the track map's frame and fails when it
                // falls outside it.
                if (frame.HasValue && _pitLane.TryWriteNormalized(frame.Value, _trackMapPacket.PitLanePoints))
                {
                    _trackMapPacket.HasPitLane = true;
                    _trackMapPacket.PitLaneFrom = _pitLane.From;
                    _trackMapPacket.PitLaneTo = _pitLane.To;
                }
                else if (frame.HasValue && _pitLane.HasLane && !_pitLaneOutOfFrameLogged)
                {
                    _pitLaneOutOfFrameLogged = true;
                    Logging.Current.Warn($"DorriVio: the known pit lane of {_trackMapTrackId} falls outside the track map's frame (0..1) and is not sent; the next accepted pass replaces it");
                }
            }
            _trackMapWriter.Reset();
            _trackMapPacket.Serialize(_trackMapWriter, Protocol.UptimeMs());
            // The ready flag goes along with the snapshot bytes.
            Sender.SetTrackMapSnapshot(_trackMapWriter.Buffer, _trackMapWriter.Length, _trackMapPacket.Ready);
        }
    }
}
