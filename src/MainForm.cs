/*
 * The main window of a two-pane, keyboard-driven file browser, where each pane keeps its own
 * folder, rows and focus. The constructor builds the interface, then loads the tabs in the
 * background: the tab on screen opens first from a list of candidate folders, and only then the
 * other. Drive-change signals mark the panes that show the drives view, or a folder on the changed
 * letter, as out of date. The pane on screen reloads at once and a hidden pane reloads quietly
 * when it is next shown. A one-second timer relists the music library view when the playing track
 * or pause state changes, and CaptureState writes each tab's folder and focused row back into the
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Timer = System.Windows.Forms.Timer;

namespace ExplorerNative
{
    /// <summary>The interface window.</summary>
    public sealed partial class MainForm : Form
    {
        /// <summary>The path used to show the drives view.</summary>
        private const string DrivesPath = "::drives";

        /// <summary>The user's settings.</summary>
        private Settings _settings;

        /// <summary>Which of the two panes is on screen. Both keep their own folder, their own rows and their own
        /// focus, so the two tabs are two folders and not one.</summary>
        private int _activeIndex;

        private Label _pathLabel;
        private Font _ownedFont;
        private ToolStripStatusLabel _statusLabel;
        private ContextMenuStrip _contextMenu;
        private Timer _availabilityTimer;
        private readonly Timer _nowPlayingTimer;
        /// <summary>
        /// True while InitialiseTabsAsync loads the front tab, and cleared in its finally block
        /// even if that load throws.
        /// </summary>
        private bool _initialising;
        /// <summary>
        /// A folder held back while the front tab loads; InitialiseTabsAsync reads and clears it
        /// once that load is done, then shows it.
        /// </summary>
        private string _waitingOutside;
        private ToolStripMenuItem _favouriteAdd;
        private ToolStripMenuItem _favouriteRemove;
        private ToolStripSeparator _favouriteTop;
        private ToolStripSeparator _favouriteBottom;
        private bool _checkingForUpdates;
        private bool _restartAgreed;
        private const int StartupProbeMs = 2000;
        private ToolStripMenuItem _syncConfiguratorItem;
        private ToolStripMenuItem _playPauseItem;
        private ToolStripMenuItem _muteItem;
        private ToolStripMenuItem _repeatItem;
        private ToolStripMenuItem _limiterItem;
        private ToolStripMenuItem _equaliserItem;
        private ToolStripMenuItem _silenceItem;
        private ToolStripMenuItem _pitchItem;
        private ToolStripMenuItem _speedItem;
        private ToolStripMenuItem _nowPlayingItem;
        private ToolStripMenuItem _shuffleItem;
        private ToolStripMenuItem _upNextItem;
        private ToolStripMenuItem _lyricsItem;
        private ToolStripMenuItem _editTagsItem;
        private ToolStripMenuItem _extractItem;
        private ToolStripMenuItem _extractHereItem;
        private ToolStripMenuItem _testArchiveItem;
        private ToolStripMenuItem _shortcutItem;
        private ToolStripMenuItem _convertAudioItem;
        private ToolStripMenuItem _editAudioItem;
        private ToolStripMenuItem _describeItem;
        private ToolStripMenuItem _searchHereItem;
        private ToolStripMenuItem _contextCopyItem;
        private ToolStripMenuItem _contextCopyPathItem;
        private const int MaxCachedItems = 4096;

        /// <summary>
        /// Marks every pane showing the drives view as out of date and, if any matched, asks
        /// ScheduleWatchCheck once, however many panes matched. A pane slot that is still null is
        /// skipped.
        /// </summary>
        public void RefreshDrivesList()
        {
            // Signal only: the check that works out what changed is ScheduleWatchCheck's.
            if (IsDisposed)
            {
                return;
            }

            var anyDrivesView = false;
            foreach (var pane in _panes)
            {
                if (pane is null || pane.CurrentPath != DrivesPath)
                {
                    continue;
                }

                pane.NeedsRefresh = true;
                // A pane with a search term or a running search gets NeedsRefresh but not
                // ReloadQuietly, so its rows are left as they are.
                if (pane.SearchTerm is null && !pane.Searching)
                {
                    pane.ReloadQuietly = true;
                }

                anyDrivesView = true;
            }

            if (anyDrivesView)
            {
                ScheduleWatchCheck();
            }
        }

        /// <summary>
        /// Given OnDriveFolder as its Skip predicate in the constructor.
        /// </summary>
        private readonly FolderSizeCalculator _folderSizes = new();

        /// <summary>The pane on screen.</summary>
        private MainForm.Pane Active => _panes[_activeIndex];
        /// <summary>
        /// Always two slots, indexed by _activeIndex; a slot can be null, which the refresh methods
        /// check for.
        /// </summary>
        private readonly MainForm.Pane[] _panes = new MainForm.Pane[2];
        private bool IsDrivesView => Active.CurrentPath == DrivesPath;

        /// <summary>Google Drive, once logged in; null until then.</summary>
        public GoogleDrive Drive { get; set; }
        /// <summary>
        /// False while Drive is null; the path goes through NameRules.PlainPath before the
        /// ownership check.
        /// </summary>
        private bool OnDriveFolder(string path) => Drive?.Owns(NameRules.PlainPath(path)) ?? false;

        /// <summary>Called when a drive letter is added, removed or changes.</summary>
        public void RefreshIfShowingDrive(string letter)
        {
            if (IsDisposed)
            {
                return;
            }

            // A window that was waiting for this drive to come back gets the folder it was waiting for.
            ResumeWaitingForDrive(letter);
            // Runs before the empty-letter check, so the drives view is marked even when no letter
            // is given.
            RefreshDrivesList();
            // With a null or empty letter, only the drives view is refreshed.
            if (string.IsNullOrEmpty(letter))
            {
                return;
            }

            // Any window whose folder is on that letter is out of date now, whichever tab it is in and whether or
            // not it is on screen. A tab that was never opened has nothing to refresh.
            foreach (var pane in _panes)
            {
                // A case-insensitive prefix test: letter "D:" matches "d:\Music". A tab that was
                // never opened has a null path and is skipped.
                if (pane is null || pane.CurrentPath is null ||
                    !pane.CurrentPath.StartsWith(letter, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (pane.SearchTerm is not null || pane.Searching)
                {
                    // A search running over that folder can answer into a list that no longer exists.
                    pane.NeedsRefresh = true;
                }
                else if (pane == Active)
                {
                    // The pane on screen reloads at once through the normal navigation path.
                    Navigate(pane.CurrentPath);
                }
                else
                {
                    // A pane not on screen reloads quietly when it is next shown.
                    pane.NeedsRefresh = true;
                    pane.ReloadQuietly = true;
                }
            }
        }

        /// <summary>
        /// For each tab, its candidate folders in order of preference. InitialiseTabsAsync fills
        /// this and LoadTabAsync reads it.
        /// </summary>
        private string[][] _tabCandidates = new[] { Array.Empty<string>(), Array.Empty<string>() };
        /// <summary>
        /// Set before the first await in each loader, so a second call made while the first is
        /// still waiting returns at once and each tab loads at most once.
        /// </summary>
        private readonly bool[] _tabLoadStarted = new bool[2];

        /// <summary>For each tab, the drive it is waiting for, if any.</summary>
        private readonly (string Wanted, string Row, string Shown, string Focus)?[] _waitingForDrive =
            new (string, string, string, string)?[2];

        private readonly List<(ToolStripMenuItem Item, AudioAction Action)> _audioShortcutItems = new();
        private readonly List<ToolStripMenuItem> _driveLinkItems = new();
        private readonly List<ToolStripMenuItem> _archiveHidden = new();
        private readonly List<ToolStripMenuItem> _appleHidden = new();
        private readonly List<ToolStripMenuItem> _drivesHidden = new();
        private DateTime _cachedOnDay = DateTime.Today;
        private readonly Dictionary<string, int> _transferTargets = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Roots of found drives the user let go of, by when. Watcher events that do not say which
        /// drive changed (and the once a second scan) are checked against this so the drive does not straight
        /// away find its way back onto our list because Windows has not released the letter yet.</summary>
        private readonly Dictionary<string, long> _releasedRoots = new(StringComparer.OrdinalIgnoreCase);
        private string _lastAppleSearch = "";
        private string _lastSearch = "";
        private readonly HashSet<string> _favoriteBusy = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, AudioEditorForm> _openEditors = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One slot, so only one caller holds it at a time.
        /// </summary>
        private readonly SemaphoreSlim _extractAskGate = new(1, 1);
        private readonly Dictionary<int, CarryOnTransfers.Job> _carryable = new();
        private readonly HashSet<int> _carryStopped = new();
        private int _nextCarryable;
        private HashSet<int> _carryOnAgreed;
        private int _carryOnAgreedOthers;

        private MainForm.Pane _emptyPane;
        private bool _switchingTab;
        private bool _nowPausedShown;
        private string _nowPlayingShown = "";

        /// <summary>
        /// List-view message numbers are offsets from LVM_FIRST: LVM_GETSELECTIONMARK is 0x1000 +
        /// 66 = 0x1042.
        /// </summary>
        private const int LVM_FIRST = 0x1000;
        private const int LVM_GETSELECTIONMARK = LVM_FIRST + 66;
        private const int LVM_SETSELECTIONMARK = LVM_FIRST + 67;
        private const int LVM_GETSELECTEDCOUNT = LVM_FIRST + 50;
        private const int ArchiveWindowDelayMs = 1000;
        private const string AppleSortPrefix = "apple:";
        private bool _selectedWithCtrl;
        private const int LVM_SETITEMSTATE = LVM_FIRST + 43;
        private const int LVM_GETNEXTITEM = LVM_FIRST + 12;
        private const int LVM_SETEXTENDEDLISTVIEWSTYLE = LVM_FIRST + 54;
        private const int LVIS_FOCUSED = 0x0001, LVIS_SELECTED = 0x0002;
        private const int LVIF_STATE = 0x0008;
        private const int LVNI_FOCUSED = 0x0001, LVNI_SELECTED = 0x0002;
        private const int LVS_EX_DOUBLEBUFFER = 0x00010000;

        private ToolStripMenuItem _formatItem;
        private ToolStripMenuItem _contextOpenItem;
        private ToolStripMenuItem _playNextItem;
        private ToolStripMenuItem _copySongLinkItem;
        private ToolStripMenuItem _copyLyricsItem;
        private bool _copyingLyrics;
        private ToolStripMenuItem _favoriteItem;
        private ToolStripMenuItem _addToPlaylistItem;
        private ToolStripMenuItem _goToArtistItem;
        private ToolStripMenuItem _goToAlbumItem;
        private ToolStripMenuItem _libraryItem;
        private ToolStripMenuItem _appleShuffleItem;
        private ToolStripMenuItem _appleRepeatItem;
        private ToolStripMenuItem _appleUpNextItem;
        private ToolStripMenuItem _playAllItem;
        private ToolStripMenuItem _shuffleAllItem;
        private ToolStripMenuItem _playAllNextItem;
        private ToolStripMenuItem _startStationItem;
        private ToolStripMenuItem _keepOnDriveItem;
        private ToolStripMenuItem _putBackItem;
        private bool _driveOnlyBusy;
        private ToolStripMenuItem _cutItem;
        private ToolStripMenuItem _pasteItem;
        private ToolStripMenuItem _renameItem;
        private ToolStripMenuItem _deleteItem;
        private ToolStripMenuItem _compressItem;
        private ToolStripMenuItem _restoreItem;
        private ToolStripMenuItem _deleteForeverItem;
        private ToolStripMenuItem _emptyTrashItem;
        private Timer _prefetchTimer;
        private const int PrefetchSettleMilliseconds = 175;
        private const int DetailsSettleMilliseconds = 1000;
        private Timer _detailsTimer;
        private int _detailsGeneration;
        private Timer _selectionSpeechTimer;

        /// <summary>
        /// Static, so it is shared by every MainForm instance rather than held per window.
        /// </summary>
        private static bool _menuOpen;
        private const int MenuNameWindowMs = 3000;
        private Timer _emptyTimer;
        private Timer _watchTimer;
        private Timer _tabAnnounceTimer;

        private bool _convertPlanning;
        private int _converting;
        private bool _deleting;
        internal const string AiNotSetUp = "AI image description hasn't been set up yet. Go to Preferences to complete setup.";
        private const int MaxSelectionToSum = 5000;
        private int _suppressStatus;
        private Timer _statusTimer;
        private bool _forceClosing;
        private bool _applyingFilter;

        private const int WatchRetryMs = 1000;

        /// <summary>How long a drive the user let go of is kept off the list.</summary>
        private const int ReleasedRootMs = 30_000;

        // Device-change messages and the kinds of device they report.
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEQUERYREMOVE = 0x8001;
        private const int DBT_DEVICEQUERYREMOVEFAILED = 0x8002;
        private const int DBT_DEVICEREMOVEPENDING = 0x8003;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVTYP_VOLUME = 2;
        private const int DBT_DEVTYP_HANDLE = 6;

        /// <summary>How long before a drive that failed identification is tried again.</summary>
        private const long WatchRetryAfterMs = 60_000;

        /// <summary>After one that failed on a drive that was seen at a look before, whether the machine moved.</summary>
        private const long WatchDiedRetryMs = 5_000;

        private bool _availabilityCheckRunning;

        // How long to wait with nothing said after pressing Enter on a folder, before concluding that listing it
        // died without saying so.
        private const int NavigationProbeMs = 8000;
        /// <summary>
        /// Compared with _consecutiveProbeFailures, which counts unanswered probes in a row.
        /// </summary>
        private const int FailedProbesBeforeGivingUp = 2;

        /// <summary>Probes gone unanswered in a row.</summary>
        private int _consecutiveProbeFailures;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why an open failed; the
        /// SafeFileHandle closes the handle when disposed.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

        /// <summary>
        /// Registers for device events about one open handle, described by the DEV_BROADCAST_HANDLE
        /// filter. The returned value is what UnregisterDeviceNotification takes.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotificationW", SetLastError = true)]
        private static extern nint RegisterDeviceNotificationW(nint recipient, ref DEV_BROADCAST_HANDLE filter, int flags);

        [DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification")]
        private static extern bool UnregisterDeviceNotification(nint handle);

        /// <summary>
        /// Opens the shell's format dialog; the drive number counts from zero, with 0 as A.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHFormatDrive")]
        private static extern uint SHFormatDrive(nint hwnd, uint drive, uint fmtID, uint options);

        /// <summary>
        /// Two overloads of the same entry point: this one passes lParam as a plain value, and the
        /// other marshals an LVITEM by reference for item-state messages such as LVM_SETITEMSTATE.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

        [DllImport("uxtheme.dll", EntryPoint = "SetWindowTheme", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(nint hWnd, string subAppName, string subIdList);

        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        private static extern nint SendMessage(nint hWnd, int msg, nint wParam, ref LVITEM lvi);

        public MainForm(Settings settings)
        {
            _settings = settings;
            // The asker is static. Re-pointing it on each activation means that, with more than
            // one window, the most recently activated one asks for archive passwords.
            ArchivePasswords.Asker = AskArchivePassword;
            Activated += (_, _) => ArchivePasswords.Asker = AskArchivePassword;
            _folderSizes.Skip = OnDriveFolder;
            StartPosition = FormStartPosition.CenterScreen;
            BuildLayout();
            BuildMenu();
            BuildContextMenu();
            RegisterCommands();
            ApplySettingsToUi();
            RestoreWindowGeometry();

            // Tab 1 tries, in order, a one-off override, the remembered folder (only when
            // RememberLastFolder is on) and StartPath. Entries may be null.
            string[] tab1 =
            {
                _settings.InitialFolderOverride,
                _settings.RememberLastFolder ? _settings.LastFolder : null,
                _settings.StartPath,
            };
            // Tab 2 has no override entry, so an override only ever affects the first tab.
            string[] tab2 =
            {
                _settings.RememberLastFolder ? _settings.LastFolderTab2 : null,
                _settings.StartPath,
            };
            // Not awaited: the constructor returns before either tab loads, and errors from the
            // task are not observed here.
            _ = InitialiseTabsAsync(tab1, tab2);

            // Created but not started here; once started, both handlers run on every four-second
            // tick.
            _availabilityTimer = new Timer { Interval = 4000 };
            _availabilityTimer.Tick += (_, _) => CheckCurrentPathStillExists();
            _availabilityTimer.Tick += (_, _) => RefreshLiveSizes();
            AppleMusic.Grew += OnAppleMusicGrew;

            // Started at once and ticks every second for the life of the window.
            _nowPlayingTimer = new Timer { Interval = 1000 };
            _nowPlayingTimer.Tick += (_, _) => RefreshNowPlayingRow();
            _nowPlayingTimer.Start();
        }

        /// <summary>Relists the music library view quietly when the playing track or its pause state changes.</summary>
        private void RefreshNowPlayingRow()
        {
            // Every error is swallowed so that a timer tick never throws.
            try
            {
                // Nothing changes the remembered state while the window is hidden or minimised, so
                // a change made then is picked up on the first tick after the window is shown
                // again.
                if (IsDisposed || !Visible || WindowState == FormWindowState.Minimized)
                {
                    return;
                }

                var playing = AppleMusicPlayer.CurrentPath;
                var paused = AppleMusicPlayer.IsActive && !AppleMusicPlayer.IsPlaying;
                // Compares the current track and pause state with the last ones acted on. On the
                // first tick a null track differs from the initial "", so one relist can happen
                // even with nothing playing.
                if (playing == _nowPlayingShown && paused == _nowPausedShown)
                {
                    return;
                }

                // Recorded before relisting, so a listing that fails is not retried until the
                // track or pause state changes again.
                _nowPlayingShown = playing;
                _nowPausedShown = paused;
                foreach (var pane in _panes)
                {
                    // Both the pane's current path and its last loaded path must be the library
                    // root. A trailing backslash and letter case are ignored, so "::AppleMusic\"
                    // matches.
                    if (!string.Equals(pane.CurrentPath?.TrimEnd('\\'), "::applemusic", StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(pane.LastLoadedPath?.TrimEnd('\\'), "::applemusic", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var target = pane;
                    // The listing runs on the thread pool, and its result is handed to the UI
                    // thread by BeginInvoke.
                    Task.Run(() => AppleMusic.ListAsync("::applemusic", false, CancellationToken.None, false))
                        .ContinueWith(t =>
                        {
                            // A faulted or cancelled listing is dropped silently.
                            if (t.Status != TaskStatus.RanToCompletion)
                            {
                                return;
                            }

                            try
                            {
                                // BeginInvoke throws InvalidOperationException when the window
                                // handle no longer exists; the catch around it swallows that.
                                BeginInvoke(new Action(() =>
                                {
                                    // Checked again on the UI thread, because the pane may have
                                    // left the library view while the listing ran.
                                    if (IsDisposed || !string.Equals(target.CurrentPath?.TrimEnd('\\'), "::applemusic",
                                            StringComparison.OrdinalIgnoreCase))
                                    {
                                        return;
                                    }

                                    try
                                    {
                                        ShowAppleRowsQuietly(target, "::applemusic", t.Result);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }));
                            }
                            catch (InvalidOperationException)
                            {
                            }
                        }, TaskScheduler.Default);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Opens the tab on screen first, then the other one.</summary>
        private async Task InitialiseTabsAsync(string[] tab1Candidates, string[] tab2Candidates)
        {
            _tabCandidates = new[] { tab1Candidates, tab2Candidates };
            // Tab 2 (index 1) comes first only when two tabs are on, it was the saved active tab,
            // and no override is set. An override always goes to tab 1, so an override with
            // ActiveTab 1 still gives front 0.
            var front = _settings.TwoTabs && _settings.ActiveTab == 1 && string.IsNullOrEmpty(_settings.InitialFolderOverride)
                ? 1
                : 0;
            _initialising = true;
            try
            {
                // Marked before the await, so a LoadTabAsync call made meanwhile does not load
                // this tab a second time.
                _tabLoadStarted[front] = true;
                var (folder, waitFor) = await FirstExistingFolderAsync(_tabCandidates[front]);
                // The window can close while the folder is being found; this check and the later
                // ones stop work on a disposed form.
                if (IsDisposed)
                {
                    return;
                }

                _activeIndex = front;
                ShowActivePane();
                _pathLabel.Text = PathLabelFor(Active);
                UpdateTitle();
                // Restores the remembered focused row; a blank saved value becomes null.
                await NavigateAsync(folder, NullIfBlank(RememberedRowOf(front)), _panes[front], false, false);
                if (IsDisposed)
                {
                    return;
                }

                NoteWaitingForDrive(front, waitFor);
                // Cleared after its first use, so the override applies only to this start-up.
                _settings.InitialFolderOverride = null;
                if (!IsDisposed && Visible)
                {
                    Active.List.Focus();
                }
            }
            finally
            {
                _initialising = false;
            }

            // Read only after _initialising is cleared, so a folder asked for during loading is
            // shown over the loaded front tab.
            var outside = _waitingOutside;
            if (outside is not null && !IsDisposed)
            {
                _waitingOutside = null;
                ShowFolderFromOutside(outside);
            }

            // The second tab loads only after the front tab is done, and only in two-tab mode.
            // Exceptions from the front tab's load propagate into the task the constructor
            // discards.
            if (_settings.TwoTabs && !IsDisposed)
            {
                await LoadTabAsync(1 - front);
            }
        }

        private string RememberedRowOf(int index) =>
            index != 0 ? _settings.FocusedPathTab2 : _settings.FocusedPathTab1;

        private async Task LoadTabAsync(int index)
        {
            if (IsDisposed || _tabLoadStarted[index])
            {
                return;
            }

            _tabLoadStarted[index] = true;
            try
            {
                var (folder, waitFor) = await FirstExistingFolderAsync(_tabCandidates[index]);
                // Skipped if the pane already has a path, for example because it was navigated
                // while the folder was being found.
                if (IsDisposed || !string.IsNullOrEmpty(_panes[index].CurrentPath))
                {
                    return;
                }

                await NavigateAsync(folder, NullIfBlank(RememberedRowOf(index)), _panes[index], true, false);
                if (!IsDisposed)
                {
                    NoteWaitingForDrive(index, waitFor);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Puts each tab's folder and focused row into the settings.</summary>
        private void CaptureState()
        {
            _settings.ActiveTab = _activeIndex;
            for (var i = 0; i < _panes.Length; i++)
            {
                string folder;
                string focus;
                // A tab still waiting for a drive saves the folder and row from the first two
                // items of that state, rather than what it shows.
                if (StillWaitingForDrive(i) is { } waiting)
                {
                    folder = waiting.Item1;
                    focus = waiting.Item2 ?? "";
                }
                else
                {
                    // A tab that was never opened is skipped, which leaves its saved values as
                    // they were.
                    if (string.IsNullOrEmpty(_panes[i].CurrentPath))
                    {
                        continue;
                    }

                    folder = RealFolderOf(_panes[i]);
                    focus = RealFocusOf(_panes[i]) ?? "";
                }

                // The focused row is saved whether or not RememberLastFolder is on; the folder is
                // saved only when it is on.
                if (i == 0)
                {
                    _settings.FocusedPathTab1 = focus;
                }
                else
                {
                    _settings.FocusedPathTab2 = focus;
                }

                if (_settings.RememberLastFolder)
                {
                    if (i == 0)
                    {
                        _settings.LastFolder = folder;
                    }
                    else
                    {
                        _settings.LastFolderTab2 = folder;
                    }
                }
            }
        }

        /// <summary>
        /// Maps a view to a folder that can be reopened. The music library saves as the drives
        /// view, and an archive saves as its containing folder: for "C:\Docs\a.zip" that is
        /// "C:\Docs". If SafeParent gives null, the pane's own path is used.
        /// </summary>
        private static string RealFolderOf(MainForm.Pane pane)
        {
            if (AppleMusic.Is(pane.CurrentPath))
            {
                return DrivesPath;
            }

            if (pane.Archive is not { } archive)
            {
                return pane.CurrentPath;
            }

            return SafeParent(archive.ArchivePath) ?? pane.CurrentPath;
        }

        /// <summary>
        /// Pairs with RealFolderOf, so the row that led into the view gets focus on return:
        /// "::applemusic" in the drives view, or "C:\Docs\a.zip" inside "C:\Docs".
        /// </summary>
        private static string RealFocusOf(MainForm.Pane pane)
        {
            if (AppleMusic.Is(pane.CurrentPath))
            {
                return "::applemusic";
            }

            return pane.Archive is { } archive ? archive.ArchivePath : FocusedPathOf(pane);
        }

        /// <summary>
        /// Whitespace-only values become null, as empty ones do.
        /// </summary>
        private static string NullIfBlank(string value) => string.IsNullOrWhiteSpace(value) ? null : value;

        /// <summary>
        /// An index outside Entries, or any exception while reading it, gives null.
        /// </summary>
        private static string FocusedPathOf(MainForm.Pane pane)
        {
            try
            {
                var index = CurrentIndex(pane);
                return index >= 0 && index < pane.Entries.Count ? pane.Entries[index].Path : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The two separators bracket the numbered favourites, which FillFavouritesMenu rebuilds
        /// between them each time the menu opens. ShortcutKeyDisplayString only shows the key text;
        /// it binds no key.
        /// </summary>
        private ToolStripMenuItem BuildFavouritesMenu()
        {
            var menu = new ToolStripMenuItem("Fa&vourites");
            _favouriteAdd = new ToolStripMenuItem("&Add this folder", null, (_, _) => AddFavourite())
            {
                ShortcutKeyDisplayString = "Ctrl+D",
            };
            _favouriteRemove = new ToolStripMenuItem("&Remove this folder", null, (_, _) => RemoveFavouriteHere());
            _favouriteTop = new ToolStripSeparator();
            _favouriteBottom = new ToolStripSeparator();
            menu.DropDownItems.Add(_favouriteAdd);
            menu.DropDownItems.Add(_favouriteRemove);
            menu.DropDownItems.Add(_favouriteTop);
            menu.DropDownItems.Add(_favouriteBottom);
            menu.DropDownItems.Add(Item("&Organise favourites…", Keys.None, OrganiseFavourites));
            // Errors while filling are swallowed, so the menu still opens.
            menu.DropDownOpening += (_, _) =>
            {
                try
                {
                    FillFavouritesMenu(menu);
                }
                catch
                {
                }
            };
            return menu;
        }

        private void FillFavouritesMenu(ToolStripMenuItem menu)
        {
            var items = menu.DropDownItems;
            var top = items.IndexOf(_favouriteTop);
            // Removes backwards from just above the bottom separator to just below the top one,
            // which keeps the indexes valid. With top at 2 and bottom at 6, items 5, 4 and 3 go.
            for (var i = items.IndexOf(_favouriteBottom) - 1; i > top; i--)
            {
                items.RemoveAt(i);
            }

            var favourites = _settings.FavouriteFolders ?? new List<string>();
            var here = FavouriteHere();
            var isFavourite = here is not null && Favourites.IndexOf(favourites, here) >= 0;
            // Adding is offered only for a folder that is not yet a favourite, and only while the
            // list is under Favourites.Most.
            var canAdd = here is not null && !isFavourite && favourites.Count < Favourites.Most;
            _favouriteAdd.Visible = canAdd;
            _favouriteRemove.Visible = isFavourite;
            // The top separator shows only when there are favourites and either the Add or the
            // Remove item is visible above them.
            _favouriteTop.Visible = favourites.Count > 0 && (canAdd || isFavourite);
            _favouriteBottom.Visible = favourites.Count > 0;
            for (var i = 0; i < favourites.Count; i++)
            {
                var folder = favourites[i];
                // Ampersands are doubled so they show as text rather than mark a mnemonic: "R&D"
                // becomes "&1 R&&D", where only the number is the access key.
                var label = Favourites.Label(favourites, i).Replace("&", "&&");
                // folder is declared inside the loop, so each item's handler keeps its own path.
                var item = new ToolStripMenuItem($"&{i + 1} {label}", null, (_, _) => Navigate(folder))
                {
                    ShortcutKeyDisplayString = $"Ctrl+Shift+{i + 1}",
                };
                items.Insert(top + 1 + i, item);
            }
        }

        /// <summary>The folder on screen when it can be a favourite, otherwise null.</summary>
        private string FavouriteHere()
        {
            var pane = Active;
            var path = pane.CurrentPath;
            if (string.IsNullOrEmpty(path) || path == DrivesPath || pane.Archive is not null)
            {
                return null;
            }

            return path;
        }

        private void AddFavourite()
        {
            try
            {
                var here = FavouriteHere();
                if (here is null)
                {
                    Announce("Go into a folder first, then press Ctrl+D to make it a favourite.", true);
                    return;
                }

                var favourites = _settings.FavouriteFolders ?? new List<string>();
                var existing = Favourites.IndexOf(favourites, here);
                // A folder that is already a favourite is not added again; the message gives its
                // existing number instead.
                if (existing >= 0)
                {
                    Announce($"{Favourites.Label(favourites, existing)} is already favourite {existing + 1}, on Ctrl+Shift+{existing + 1}.", false);
                    return;
                }

                // A null result is treated as a full list.
                var updated = Favourites.Add(favourites, here);
                if (updated is null)
                {
                    Announce("You already have 9 favourites. Remove one in Favourites, Organise favourites.", true);
                    return;
                }

                _settings.FavouriteFolders = updated;
                _settings.Save();
                // The number is looked up in the new list rather than assumed to be the last one.
                var number = Favourites.IndexOf(updated, here) + 1;
                Announce($"Added {Favourites.Label(updated, number - 1)} as favourite {number}. Press Ctrl+Shift+{number} to come back to it.", false);
            }
            catch (Exception ex)
            {
                Announce("Couldn't add the favourite: " + ex.Message, true);
            }
        }

        private void RemoveFavouriteHere()
        {
            try
            {
                var here = FavouriteHere();
                var favourites = _settings.FavouriteFolders ?? new List<string>();
                // Does nothing, and says nothing, when the folder is not a favourite.
                var index = here is null ? -1 : Favourites.IndexOf(favourites, here);
                if (index < 0)
                {
                    return;
                }

                // The label is read before removal, while the index still points at this folder.
                var label = Favourites.Label(favourites, index);
                _settings.FavouriteFolders = Favourites.RemoveAt(favourites, index);
                _settings.Save();
                Announce("Removed " + label + " from favourites.", false);
            }
            catch (Exception ex)
            {
                Announce("Couldn't remove the favourite: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Numbers count from one: Ctrl+Shift+3 opens favourites[2]. Any number outside the list
        /// only gets a spoken hint.
        /// </summary>
        private void GoToFavourite(int number)
        {
            var favourites = _settings.FavouriteFolders ?? new List<string>();
            if (number < 1 || number > favourites.Count)
            {
                Announce($"There's no favourite on Ctrl+Shift+{number}. Go into a folder and press Ctrl+D to add one.", false);
                return;
            }

            Navigate(favourites[number - 1]);
        }

        private void OrganiseFavourites()
        {
            string goTo = null;
            try
            {
                using (var form = new FavouritesForm(_settings.FavouriteFolders ?? new List<string>()))
                {
                    // Every change is saved as soon as the dialog reports it, even if the dialog
                    // is later cancelled.
                    form.Changed = list =>
                    {
                        _settings.FavouriteFolders = list;
                        _settings.Save();
                    };
                    if (form.ShowDialog(this) == DialogResult.OK)
                    {
                        goTo = form.GoTo;
                    }
                }
            }
            catch (Exception ex)
            {
                Announce("Couldn't open your favourites: " + ex.Message, true);
            }

            // A folder is opened only when the dialog closed with OK and named one, after the
            // dialog has been disposed. Otherwise focus goes back to the list.
            if (goTo is not null)
            {
                Navigate(goTo);
                return;
            }

            RestoreListFocus();
        }

        /// <summary>
        /// Like the other help dialogs, it shows modally and then returns focus to the list.
        /// </summary>
        private void ShowChangelog()
        {
            using (var changelog = new ChangelogForm { MaySpeak = _settings.SpeakEnabled })
            {
                changelog.ShowDialog(this);
            }

            RestoreListFocus();
        }

        private void ShowRunningTransfers()
        {
            // ShowFor returns false when there is nothing to show, and that is said aloud instead.
            if (!RunningTransfersForm.ShowFor(this))
            {
                Announce("Nothing is being copied or moved right now.", false);
            }
        }

        private void SayTransferProgress()
        {
            Announce(RunningTransfersForm.Overall(), false);
        }

        private void ShowKeyboardShortcuts()
        {
            using (var shortcuts = new KeyboardShortcutsForm(_settings.TwoTabs) { MaySpeak = _settings.SpeakEnabled })
            {
                shortcuts.ShowDialog(this);
            }

            RestoreListFocus();
        }

        private void ShowAbout()
        {
            // The architecture is upper-cased, so X64 appears as "X64".
            MessageBox.Show(this,
                $"Explorer Native version {Updater.CurrentText}, {RuntimeInformation.ProcessArchitecture.ToString().ToUpperInvariant()}.\n" +
                "github.com/example-user/explorer-native",
                "About Explorer Native", MessageBoxButtons.OK, MessageBoxIcon.Information);
            RestoreListFocus();
        }
    }
}
