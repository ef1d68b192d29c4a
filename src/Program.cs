/*
 * Navigates each pane of a two-tab file browser and keeps its rows and watchers in step with the
 * disk. NavigateAsync resolves a target and probes it with a timeout, falling back to the nearest
 * existing ancestor. It then loads rows, which arrive through SetEntries into the pane's virtual
 * list. Every navigation bumps pane.NavigationId and BeginPaneWork cancels the previous listing,
 * so work that finishes late drops its result. ArmWatcher starts FileSystemWatchers off the UI
 * thread, guarded by WatchGeneration, which DisarmWatcher bumps so stale installs are thrown away.
 * ScheduleWatchCheck times pending refreshes, and RefreshLiveSizes with RemeasureAsync recomputes
 * folder sizes the watchers marked dirty.
 */
namespace ExplorerNative
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Replaces a pane's rows wholesale and picks the row to select. The pane's path map, item
        /// cache and list size must all describe the same filtered list, so they are rebuilt
        /// together from the filtered result.
        /// </summary>
        void SetEntries(Pane pane,List<Entry> entries,string? preferPath=null)
        {
            entries=FilterIncoming(pane,entries);
            pane.StaleRows=false;
            pane.Entries=entries;
            // A fresh cache sized to the new count, with CachedCount at zero, makes every virtual
            // row be rebuilt on demand rather than reused from the old listing.
            pane.ItemCache=new ListViewItem[entries.Count];
            pane.CachedCount=0;
            // The map is case-insensitive. If two entries share a path ignoring case, the later
            // index wins.
            var byPath=new Dictionary<string,int>(entries.Count,StringComparer.OrdinalIgnoreCase);
            for(int i=0;i<entries.Count;i++)byPath[entries[i].Path]=i;
            pane.IndexByPath=byPath;
            // The counter is raised around the resize and lowered in finally, so it is restored
            // even if the list throws.
            _suppressStatus++;
            try
            {
                pane.List.BeginUpdate();
                try
                {
                    // Going through zero forces the control to drop every old row, even when the
                    // new count equals the old one and a single assignment would change nothing.
                    pane.List.VirtualListSize=0;
                    pane.List.VirtualListSize=entries.Count;
                }
                finally{pane.List.EndUpdate();}
            }
            finally{_suppressStatus--;}
            // Letters typed while the listing loaded win over any preferred row.
            int select=-1;
            string typed=pane.TypeAhead.Current(Environment.TickCount64);
            if(typed.Length>0&&entries.Count>0)
            {
                bool extensions=_settings.ShowExtensions;
                // Matching uses each entry's folded display name, with or without extension to
                // follow the setting. A result below zero means no entry matched.
                int match=TypeAhead.FindFolded(entries.Count,i=>entries[i].FoldedDisplayName(extensions),typed,-1);
                if(match>=0)select=match;
            }
            // The type-ahead latch is released whether or not the typed letters matched.
            pane.TypeAhead.Release(Environment.TickCount64);
            // Priority is typed match, then preferPath, then the first row when the setting asks
            // for it. For example, with no typed letters, a preferPath absent from the map and the
            // setting on, row 0 is selected.
            if(select<0&&preferPath!=null&&pane.IndexByPath.TryGetValue(preferPath,out int preferred))select=preferred;
            else if(select<0&&_settings.SelectFirstItemOnNavigate&&entries.Count>0)select=0;
            if(select>=0)SelectIndex(pane,select);
            if(pane==Active)UpdateStatus();
        }

        /// <summary>
        /// Runs every time a handle is created, so recreated handles get the styles again.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Set once the handle exists so reopening does not flash.
            // Both panes are ListViews; the smoothness setting must reach
            // each of them.
            foreach(Pane pane in _panes)
            {
                try
                {
                    nint listHandle=pane.List.Handle;
                    // The same flag goes in as both mask and value, which turns only double
                    // buffering on and leaves the other extended styles alone.
                    SendMessage(listHandle,LVM_SETEXTENDEDLISTVIEWSTYLE,
                            new(LVS_EX_DOUBLEBUFFER),new(LVS_EX_DOUBLEBUFFER));
                    SetWindowTheme(listHandle,"Explorer",null);
                }
                catch(ObjectDisposedException){}
            }
        }

        /// <summary>
        /// Exactly the pane at _activeIndex is shown, and every other list is hidden.
        /// </summary>
        void ShowActivePane()
        {
            for(int i=0;i<_panes.Length;i++)
                _panes[i].List.Visible=i==_activeIndex;
        }

        void SwitchTab()
        {
            if(!_settings.TwoTabs)return;
            // 1-_activeIndex toggles between indexes 0 and 1.
            SetActiveTab(1-_activeIndex);
        }

        // Active tab's index in the speech, only when tabs are on.
        string TabSaid(string separator)=>_settings.TwoTabs?$"Tab {_activeIndex+1}{separator}":"";

        /// <summary>
        /// Ignored during initialisation, for an out-of-range index and for the tab already active.
        /// _switchingTab stays true across the visibility change and focus, and finally clears it
        /// even if one of them throws.
        /// </summary>
        void SetActiveTab(int index)
        {
            if(_initialising)return;
            if(index<0||index>=_panes.Length||index==_activeIndex)return;
            _activeIndex=index;
            _switchingTab=true;
            try
            {
                // Hide→relayout→show: four interleaved visibility changes
                // would each re-trigger layout otherwise.
                SuspendLayout();
                try
                {
                    ShowActivePane();
                    _pathLabel.Text=PathLabelFor(Active);
                    UpdatePaneName(Active);
                    UpdateTitle();
                }
                finally{ResumeLayout(false);}
                // Focus comes after ResumeLayout so that it lands on a list that is already
                // visible.
                Active.List.Focus();
            }
            finally{_switchingTab=false;}
            ScheduleStatusUpdate();
            ScheduleTabAnnouncement();

            // A tab opened at launch stays empty until visited.
            if(string.IsNullOrEmpty(Active.CurrentPath))
            {
                LoadTabAsync(_activeIndex);
            }else
            {
                // Rows can fall behind while a tab is not shown. When a watcher is needed, one is
                // armed and a quiet reload is queued, which ApplyPendingRefresh then picks up.
                if(Visible&&NeedsWatcher(Active))
                {
                    ArmWatcher(Active,Active.CurrentPath);
                    Active.NeedsRefresh=true;
                    Active.ReloadQuietly=true;
                }
                ApplyPendingRefresh();
            }
        }

        /// <summary>
        /// The timer is created once and restarted on every call. Rapid tab switches therefore
        /// produce a single announcement, 120 ms after the last switch.
        /// </summary>
        void ScheduleTabAnnouncement()
        {
            if(IsDisposed)return;
            // 120 ms: NVDA announces name and count of what gets focus as
            // one utterance.
            if(_tabAnnounceTimer==null)
            {
                _tabAnnounceTimer=new System.Windows.Forms.Timer{Interval=120};
                _tabAnnounceTimer.Tick+=(_,_)=>
                {
                    _tabAnnounceTimer?.Stop();
                    if(!IsDisposed)AnnounceTab();
                };
            }
            _tabAnnounceTimer.Stop();
            _tabAnnounceTimer.Start();
        }

        void AnnounceTab()
        {
            string where;
            // Search results take precedence over the drives view, which takes precedence over the
            // folder name.
            if(Active.SearchTerm is{} searchedFor)where="Results for "+searchedFor;
            else if(IsDrivesView)where="Drives";
            else where=FolderDisplayName(Active.CurrentPath);
            // For example, with tabs on, the second tab active and 12 entries in Docs, the speech
            // starts "Tab 2, Docs, " followed by NameRules.Items(12,"item").
            AnnounceOperation("nav.tab",TabSaid(", ")+where+", "+NameRules.Items(Active.Entries.Count,"item"));
        }

        void Navigate(string path)
        {
            // The returned task is not awaited, so the outcome of the navigation is ignored.
            NavigateAsync(path);
        }

        // Cancels the pane's in-flight listing, checked between entries so
        // cancellation stays responsive however large the folder grew.
        static CancellationToken BeginPaneWork(Pane pane)
        {
            // Cancelling an old source can throw, for instance if it was disposed, and that must
            // not stop the new work from starting.
            try{pane.EnumCts?.Cancel();}catch{}
            var cts=new CancellationTokenSource();
            pane.EnumCts=cts;
            pane.Loading=false;
            return cts.Token;
        }

        /// <summary>
        /// Only real folders have a position worth keeping. An empty path and the drives view are
        /// skipped.
        /// </summary>
        static void RememberPosition(Pane pane)
        {
            if(string.IsNullOrEmpty(pane.CurrentPath)||pane.CurrentPath==DrivesPath)
                return;
            pane.Positions.Remember(pane.CurrentPath,FocusedPathOf(pane));
        }

        // Row wanted once a pane has arrived: the folder just left, else
        // the spot last held there.
        static string? PreferredRowFor(Pane pane,string destination,string cameFrom)
            =>NavigationHistory.ChildOnPathTo(destination,cameFrom)??pane.Positions.Recall(destination);

        /// <summary>
        /// Returns true only when this call is still the pane's latest navigation and the pane
        /// actually landed on the target. When quiet is false the user hears about failures and
        /// fallbacks.
        /// </summary>
        async Task<bool> NavigateAsync(string path,string? preferPath=null,Pane? onPane=null,
                bool quiet=false,bool keepFocus=false)
        {
            Pane pane=onPane??Active;
            string cameFrom=pane.CurrentPath;
            // The runtime offer appears only when entering this special path kind from outside it.
            // Moving within it, or navigating quietly, skips the check.
            if(!quiet&&AppleMusic.Is(path)&&!AppleMusic.Is(cameFrom)&&!WebView2Setup.IsInstalled())
            {
                try{WebView2Setup.Offer(this,(m,e)=>Announce(m,e));}
                catch(Exception error){Announce("WebView2 couldn't be installed. "+error.Message,true);}
                RestoreListFocus();
                return false;
            }
            // Superseded races must never land on screen. A listing or probe
            // that finishes after the user moved on - including past a missing
            // folder - discards its result.
            int mine=++pane.NavigationId;
            // The search state is saved here so it can be restored if the destination then fails
            // to load.
            bool wasSearching=pane.SearchTerm!=null;
            string? searchedFor=pane.SearchTerm;
            bool searchTruncated=pane.SearchTruncated;
            pane.SearchTerm=null;
            pane.SearchTruncated=false;
            // A results list is not a folder position, so nothing is remembered while searching.
            if(!wasSearching)RememberPosition(pane);
            pane.TypeAhead.Reset();
            // A failed or skipped navigation must find no stale rows with an
            // armed watcher to redraw them, so the flag cannot hinge on the
            // destination being reached.
            pane.StaleRows=!string.Equals(path.TrimEnd('\\'),
                    pane.LastLoadedPath.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase);
            _consecutiveProbeFailures=0;

            if(AppleMusic.Is(path))
            {
                try{return await ShowAppleMusicFolderAsync(pane,path,preferPath,cameFrom,mine,quiet,keepFocus);}
                catch(Exception error)
                {
                    Announce("Could not open "+FolderDisplayName(path)+": "+error.Message,true);
                    return false;
                }
                finally{if(pane.NavigationId==mine){pane.StaleRows=false;pane.TypeAhead.Release(Environment.TickCount64);}}
            }

            // Stays inside the open archive when the path resolves to an inner path of it.
            if(path!=DrivesPath&&pane.Archive is{} archive
                    &&ArchiveBrowser.InnerPathOf(archive.ArchivePath,path) is{} inner)
            {
                try{return await ShowArchiveFolderAsync(pane,archive,inner,preferPath,cameFrom,mine,quiet,keepFocus);}
                catch(Exception error)
                {
                    Announce("Could not open folder: "+error.Message,true);
                    return false;
                }
                finally{if(pane.NavigationId==mine){pane.StaleRows=false;pane.TypeAhead.Release(Environment.TickCount64);}}
            }

            if(path==DrivesPath)
            {
                var cts=BeginPaneWork(pane);
                pane.Searching=false;
                pane.Archive=null;
                pane.CurrentPath=DrivesPath;
                if(pane==Active)_pathLabel.Text="Drives";
                UpdateTitle();
                DisarmWatcher(pane);
                // The preferred row is preferPath, else the focused row when already on the drives
                // view, else the root of the folder being left. Leaving "D:\Music\Rock" focuses
                // "D:\".
                var details=LoadDrivesInto(pane,cts,preferPath??(cameFrom==DrivesPath?FocusedPathOf(pane):SafePathRoot(cameFrom)),quiet);
                // A failure matters here too: the type-ahead latch must not
                // survive a navigation that found nothing.
                if(pane.NavigationId==mine)
                {
                    pane.StaleRows=false;
                    pane.TypeAhead.Release(Environment.TickCount64);
                }
                // The navigation ends once the rows' details are in, so what a caller shows next is not replaced by them.
                await details;
                // A later navigation during the details wait makes this return false.
                return pane.NavigationId==mine;
            }

            try
            {
                // A fully qualified path that ExactPath would rewrite is kept as given, and
                // anything else is made absolute. The trailing separator is then trimmed, though a
                // root such as "C:\" keeps its separator.
                string full=Path.TrimEndingDirectorySeparator(NameRules.ExactPath(path)!=path
                        &&Path.IsPathFullyQualified(path)?path:Path.GetFullPath(path));
                // Probing is cleared in finally only while it still holds this navigation's id, so
                // a newer probe's mark survives.
                pane.Probing=mine;
                FolderProbe reachable=await ProbeDirectoryAsync(NameRules.ExactPath(full),NavigationProbeMs);
                // Checked after every await, because the user may have moved on or closed the form
                // meanwhile.
                if(IsDisposed||pane.NavigationId!=mine) return false;
                if(reachable!=FolderProbe.Present)
                {
                    string nearestExisting=await NearestExistingAncestorAsync(full);
                    if(IsDisposed||pane.NavigationId!=mine) return false;
                    if(reachable==FolderProbe.NotResponding)
                        AnnounceOperation("nav.offline",FolderDisplayName(full)+" is not responding, going to "+DescribePath(nearestExisting));
                    else
                        AnnounceOperation("nav.gone",FolderDisplayName(full)+" is not available, going to "+DescribePath(nearestExisting));
                    // Steps up to the ancestor unless it is the same path. When the ancestor is
                    // the drives view, the missing path's root is preferred, so a removed
                    // "E:\Photos" lands on Drives with "E:\" selected.
                    if(nearestExisting!=full)
                        await NavigateAsync(nearestExisting,nearestExisting==DrivesPath?Path.GetPathRoot(full):null,pane);
                    return false;
                }
                // The listing is cancelled only once the destination is known to exist, so a
                // failed probe leaves the current rows untouched.
                var token=BeginPaneWork(pane);
                pane.Searching=false;
                ArchiveListing? leftArchive=pane.Archive;
                pane.Archive=null;
                pane.CurrentPath=full;
                if(pane==Active)_pathLabel.Text=full;
                UpdateTitle();
                ArmWatcher(pane,full);
                pane.NeedsRefresh=false;
                pane.ReloadQuietly=false;
                pane.Debounce.Clear();
                bool rows=await LoadFolderAsync(pane,full,
                        preferPath??PreferredRowFor(pane,full,cameFrom),token,keepFocus,quiet);
                if(token.IsCancellationRequested||IsDisposed)return false;
                // For paths the Drive object owns, the refresh flags raised while loading are
                // cleared again once rows have arrived.
                if(rows&&pane.CurrentPath==full&&(Drive?.Owns(full)??false))
                {
                    pane.NeedsRefresh=false;
                    pane.ReloadQuietly=false;
                    pane.Debounce.Clear();
                }
                if(!rows)
                {
                    // A folder that never loads would strand the bar.
                    string held=string.IsNullOrEmpty(cameFrom)?DrivesPath:cameFrom;
                    pane.CurrentPath=held;
                    // The archive is restored only if the held path still lies inside it.
                    if(leftArchive!=null&&ArchiveBrowser.InnerPathOf(leftArchive.ArchivePath,held)!=null)
                        pane.Archive=leftArchive;
                    if(wasSearching){pane.SearchTerm=searchedFor;pane.SearchTruncated=searchTruncated;}
                    if(pane==Active)_pathLabel.Text=PathLabelFor(pane);
                    UpdateTitle();
                    ArmWatcher(pane,held);
                    // A real held folder gets a quiet reload queued, because its rows may now be
                    // out of date.
                    if(!string.IsNullOrEmpty(held)&&held!=DrivesPath)
                    {
                        pane.NeedsRefresh=true;
                        pane.ReloadQuietly=true;
                        if(pane==Active)ScheduleWatchCheck();
                    }
                    // A first navigation with nowhere to return to ends on the drives view, with
                    // the failed path's root preferred.
                    if(string.IsNullOrEmpty(cameFrom)&&pane.NavigationId==mine)
                        await NavigateAsync(DrivesPath,SafePathRoot(full),pane,quiet);
                    return false;
                }
                return pane.NavigationId==mine&&string.Equals(pane.CurrentPath,full,StringComparison.OrdinalIgnoreCase);
            }
            catch(Exception error)
            {
                Announce("Could not open folder: "+error.Message,true);
                return false;
            }
            finally{
                // Cleanup runs on every exit path. Each reset applies only while this navigation
                // is still the current one.
                if(pane.Probing==mine) pane.Probing=0;
                if(pane.NavigationId==mine){pane.StaleRows=false;pane.TypeAhead.Release(Environment.TickCount64);}
            }
        }

        // A probe that answers late must age out instead of hanging on
        // forever: the caller already gave up with its own timer.
        static async Task<bool> DirectoryExistsAsync(string path,int timeoutMs=3000)
            =>await ProbeDirectoryAsync(path,timeoutMs)==FolderProbe.Present;

        /// <summary>
        /// Directory.Exists runs on the thread pool because it can block on unreachable shares.
        /// After the timeout, NotResponding is returned while the probe is left running, and
        /// exceptions count as Missing.
        /// </summary>
        static async Task<FolderProbe> ProbeDirectoryAsync(string path,int timeoutMs=3000)
        {
            if(string.IsNullOrEmpty(path))return FolderProbe.Missing;
            var probe=Task.Run(()=>
            {
                try{return Directory.Exists(NameRules.ExactPath(path));}
                catch{return false;}
            });
            if(await Task.WhenAny(probe,Task.Delay(timeoutMs))!=probe)return FolderProbe.NotResponding;
            return probe.Result?FolderProbe.Present:FolderProbe.Missing;
        }

        /// <summary>
        /// Walks up through the parents, giving each probe MenuNameWindowMs. The drives view is the
        /// result when no parent answers or anything throws.
        /// </summary>
        static async Task<string> NearestExistingAncestorAsync(string path)
        {
            try
            {
                string? next=SafeParent(path);
                while(!string.IsNullOrEmpty(next))
                {
                    if(await DirectoryExistsAsync(next,MenuNameWindowMs))return next;
                    next=SafeParent(next);
                }
            }
            catch{}
            return DrivesPath;
        }

        /// <summary>
        /// Counts concurrent transfers per destination. Two transfers into the same folder store 2,
        /// and the folder stops counting as a target only after both have ended.
        /// </summary>
        void BeginTransferTo(string destination)
        {
            if(string.IsNullOrEmpty(destination))return;
            _transferTargets.TryGetValue(destination,out int count);
            _transferTargets[destination]=count+1;
        }

        void EndTransferTo(string destination)
        {
            if(string.IsNullOrEmpty(destination))return;
            // Ending a transfer to a destination that is not recorded does nothing, so the count
            // never goes negative.
            if(!_transferTargets.TryGetValue(destination,out int count))return;
            if(count<=1)_transferTargets.Remove(destination);
            else _transferTargets[destination]=count-1;
        }

        bool IsTransferTarget(string path)=>!string.IsNullOrEmpty(path)&&_transferTargets.ContainsKey(path);

        public int RunningTransfers{get; private set;}

        /// <summary>
        /// Paths with nothing to watch disarm any existing watcher instead: empty paths, the drives
        /// view, archive contents and the special path kind.
        /// </summary>
        void ArmWatcher(Pane pane,string path)
        {
            if(string.IsNullOrEmpty(path)||path==DrivesPath||pane.Archive!=null||AppleMusic.Is(path))
            {
                DisarmWatcher(pane);
                return;
            }
            var existing=pane.Watcher;
            bool alive=existing is{EnableRaisingEvents:true}&&!pane.WatchDead;
            bool sameFolder=pane.Watcher!=null&&string.Equals(NameRules.PlainPath(pane.Watcher.Path),path,StringComparison.OrdinalIgnoreCase);
            // The install task already owns this exact path; arming again
            // is how identical watchers start piling up ahead of folders
            // that have not produced an event.
            if((alive&&sameFolder)||string.Equals(pane.ArmingPath,path,StringComparison.OrdinalIgnoreCase))return;
            // A watcher on the same folder that died less than WatchDiedRetryMs ago is not
            // rebuilt. The failure is recorded instead.
            if(sameFolder&&Environment.TickCount64-Interlocked.Read(ref pane.WatchDiedAt)<WatchDiedRetryMs)
                {pane.WatchFailedPath=path;pane.WatchFailedAt=Environment.TickCount64;return;}
            DisarmWatcher(pane);
            // A hidden form ends up with no watcher at all. The disarm above already ran, and
            // nothing new is installed.
            if(!Visible)return;
            // Drives come and go faster than listings; without a cooldown
            // the same removable root can be open and dead forever.
            string? root=SafePathRoot(path);
            if(root!=null&&_releasedRoots.TryGetValue(root,out long released))
            {
                if(Environment.TickCount64-released<ReleasedRootMs)return;
                _releasedRoots.Remove(root);
            }
            // The generation is captured so InstallWatcherAsync can tell whether a disarm happened
            // while it was building.
            int generation=pane.WatchGeneration;
            // Only paths that the Drive object does not own get a removal registration.
            bool registerRemoval=Drive?.Owns(path)!=true;
            // The handle is read here on the UI thread because BuildWatcher runs on the thread
            // pool.
            nint handle=Handle;
            // Setting ArmingPath before the install starts makes repeat calls for the same path
            // return early.
            pane.ArmingPath=path;
            // Not awaited. The install finishes on its own and checks the generation when it
            // completes.
            InstallWatcherAsync(pane,path,generation,registerRemoval,handle);
        }

        /// <summary>
        /// After the await, the generation and current path are checked again. A build that is no
        /// longer wanted is disposed rather than installed.
        /// </summary>
        async Task InstallWatcherAsync(Pane pane,string path,int generation,bool removable,nint window)
        {
            (FileSystemWatcher? child,RemovalWatch? removal)made=default;
            try
            {
                // FileSystemWatcher start, and the removal registration
                // for a drive or network share.
                made=await Task.Run(()=>BuildWatcher(pane,path,generation,removable,window));
            }
            catch{}
            bool installed=!IsDisposed&&Visible&&pane.WatchGeneration==generation
                    &&string.Equals(pane.CurrentPath,path,StringComparison.OrdinalIgnoreCase);
            // The arming mark is cleared only if no disarm happened. Otherwise DisarmWatcher
            // already cleared it, and a newer arm may own it by now.
            if(pane.WatchGeneration==generation)pane.ArmingPath=null;
            // A failed build for a path that is still current records the failure time, so later
            // checks can see that the folder could not be watched.
            if(installed&&made.child==null){pane.WatchFailedPath=path;pane.WatchFailedAt=Environment.TickCount64;}
            if(!installed||made.child==null)
            {
                DisposeWatch(made.child,made.removal);
                return;
            }
            pane.Watcher=made.child;
            pane.Removal=made.removal;
        }

        (FileSystemWatcher?,RemovalWatch?) BuildWatcher(Pane pane,string path,int generation,bool removable,nint window)
        {
            // If any step throws, the half-built watcher is disposed and a pair of nulls is
            // returned.
            FileSystemWatcher? watcher=null;
            try
            {
                watcher=new FileSystemWatcher(NameRules.ExactPath(path))
                {
                    NotifyFilter=NotifyFilters.FileName|NotifyFilters.DirectoryName
                        |NotifyFilters.Attributes|NotifyFilters.Size|NotifyFilters.LastWrite,
                    IncludeSubdirectories=false,
                    InternalBufferSize=0x10000,
                };
                // The handlers carry the generation they were created for, tying their events to
                // this arming.
                var handlers=new WatchHandlers{pane=pane,generation=generation,form=this};
                watcher.Created+=handlers.OnReload;
                watcher.Deleted+=handlers.OnReload;
                watcher.Renamed+=handlers.OnReload;
                watcher.Changed+=handlers.OnChanged;
                watcher.Error+=handlers.OnError;
                // Events are enabled only after every handler is attached.
                watcher.EnableRaisingEvents=true;

                if(removable)
                {
                    // The recursive size watcher lives only as long as the main watcher, because
                    // it is disposed from the main watcher's Disposed event.
                    var sizeWatcher=SizeWatcherFor(pane,path,()=>pane.WatchGeneration==generation);
                    if(sizeWatcher!=null)
                        watcher.Disposed+=(_,_)=>DisposeWatch(sizeWatcher);
                }
                return (watcher,removable?RemovalWatch.TryRegister(window,path):null);
            }
            catch
            {
                DisposeWatch(watcher);
                return (null,null);
            }
        }

        // Directory events say a child folder is new but not how much data
        // arrived inside it, and the folder's own timestamp is weeks old.
        FileSystemWatcher? SizeWatcherFor(Pane pane,string path,Func<bool> current)
        {
            // Watches the whole subtree for name and size changes, unlike the main watcher, which
            // looks at one level only.
            FileSystemWatcher? watcher=null;
            try
            {
                watcher=new FileSystemWatcher(NameRules.ExactPath(path))
                {
                    NotifyFilter=NotifyFilters.FileName|NotifyFilters.DirectoryName|NotifyFilters.Size,
                    IncludeSubdirectories=true,
                    InternalBufferSize=0x10000,
                };
                var handlers=new SizeWatchHandlers{path=path,pane=pane,current=current,form=this};
                watcher.Created+=handlers.OnCreated;
                watcher.Deleted+=handlers.OnDeleted;
                watcher.Changed+=handlers.OnChanged;
                watcher.Renamed+=handlers.OnRenamed;
                watcher.Error+=handlers.OnError;
                watcher.EnableRaisingEvents=true;
                return watcher;
            }
            catch
            {
                DisposeWatch(watcher);
                return null;
            }
        }

        /// <summary>
        /// Only the active pane is measured, and only in automatic size mode, while it is idle and
        /// listing a real folder.
        /// </summary>
        void RefreshLiveSizes()
        {
            if(IsDisposed||!Visible||_settings.FolderSizes!=FolderSizeMode.Automatic)return;
            var pane=Active;
            if(pane.SizeBusy||pane.Archive!=null||pane.Loading)return;
            string listed=pane.CurrentPath;
            if(string.IsNullOrEmpty(listed)||listed==DrivesPath||AppleMusic.Is(listed))return;
            long now=Environment.TickCount64;
            var drive=Drive;
            bool driveOwned=drive?.Owns(listed)==true;
            List<string> folders;
            if(driveOwned)
            {
                // Folders the Drive object owns are re-sized wholesale, at most once every 16
                // seconds.
                if(now-pane.SizeCheckedAt<16000)return;
                folders=[..pane.Entries.Where(e=>e.IsDir).Select(e=>e.Path)];
                drive!.ExpireSizesIfIdle();
            }else{
                if(pane.SizeDirty.IsEmpty&&!pane.SizeAllDirty)return;
                // Elsewhere only dirty folders are measured, at most once every 8 seconds.
                if(now-pane.SizeCheckedAt<8000)return;
                // The walk history belongs to a single listing, so it starts over when the folder
                // changes.
                if(!string.Equals(pane.SizeWalksFor,listed,StringComparison.OrdinalIgnoreCase))
                {
                    pane.SizeWalks.Clear();
                    pane.SizeWalksFor=listed;
                }
                var due=new SizeWalkCheck{pane=pane,now=now};
                if(pane.SizeAllDirty)
                {
                    // When everything is dirty, folders that are due get measured and the rest are
                    // put back in SizeDirty for a later round.
                    pane.SizeAllDirty=false;
                    folders=new();
                    foreach(var entry in pane.Entries)
                    {
                        if(!entry.IsDir)continue;
                        if(due.IsDue(entry.Path))
                        {
                            folders.Add(entry.Path);
                            pane.SizeDirty.TryRemove(entry.Path,out _);
                        }else pane.SizeDirty[entry.Path]=0;
                    }
                }else{
                    folders=pane.SizeDirty.Keys.Where(due.IsDue).ToList();
                    foreach(string folder in folders)pane.SizeDirty.TryRemove(folder,out _);
                }
            }
            if(folders.Count==0)return;
            pane.SizeCheckedAt=now;
            pane.SizeBusy=true;
            // Not awaited. SizeBusy blocks overlapping rounds until RemeasureAsync clears it in
            // finally.
            RemeasureAsync(pane,folders,driveOwned?drive:null,listed,pane.EnumCts?.Token??CancellationToken.None);
        }

        /// <summary>
        /// Measures one folder at a time and stops as soon as the pane leaves the listing it was
        /// started for.
        /// </summary>
        async Task RemeasureAsync(Pane pane,List<string> folders,GoogleDrive? drive,
                string shown,CancellationToken token)
        {
            try
            {
                foreach(string folder in folders)
                {
                    if(IsDisposed||token.IsCancellationRequested||!string.Equals(pane.CurrentPath,shown,StringComparison.OrdinalIgnoreCase))return;
                    // The map can already rebuild this folder away.
                    if(!pane.IndexByPath.ContainsKey(folder))continue;
                    string? finished=null;
                    if(drive!=null)
                    {
                        var sized=await Task.Run(()=>drive.FolderSizeAsync(folder,token));
                        if(sized is{} known)finished=SizeFormatter.Format(known.Bytes,_settings.SizeUnits);
                    }else{
                        long started=Environment.TickCount64;
                        var sized=await _folderSizes.CalculateAsync(folder,token);
                        if(token.IsCancellationRequested)return;
                        long after=Environment.TickCount64;
                        // The walk is recorded as (finish time, duration) only while the history
                        // still belongs to this listing.
                        if(string.Equals(pane.SizeWalksFor,shown,StringComparison.OrdinalIgnoreCase))
                            pane.SizeWalks[folder]=(after,after-started);
                        // An incomplete walk gets a "+" after the formatted size, so a partial
                        // total reads as a lower bound.
                        finished=SizeFormatter.Format(sized.Bytes,_settings.SizeUnits)
                                +(sized.Complete?"":"+");
                    }
                    if(IsDisposed||token.IsCancellationRequested||!string.Equals(pane.CurrentPath,shown,StringComparison.OrdinalIgnoreCase))return;
                    if(finished!=null)SetSizeOverride(pane,folder,finished);
                }
            }
            catch(OperationCanceledException){}
            catch(Exception error){RoboCopyEngine.Trace("live sizes: "+error.Message);}
            finally{pane.SizeBusy=false;}
        }

        // Safe to call any number of times.
        static void DisposeWatch(FileSystemWatcher? watcher,RemovalWatch? removal=null)
        {
            // The removal registration is disposed even when there is no watcher.
            removal?.Dispose();
            if(watcher==null)return;
            try{watcher.EnableRaisingEvents=false;}catch{}
            try{watcher.Dispose();}catch{}
        }

        /// <summary>
        /// Bumping the generation makes any install still in flight discard its result. It also
        /// ends size watchers whose current-check compares that generation.
        /// </summary>
        static void DisarmWatcher(Pane pane)
        {
            pane.WatchGeneration++;
            pane.ArmingPath=null;
            pane.WatchDead=false;
            var watcher=pane.Watcher;
            pane.Watcher=null;
            pane.NeedsRefresh=false;
            pane.ReloadQuietly=false;
            pane.Debounce.Clear();
            pane.Removal?.Dispose();
            pane.Removal=null;
            if(watcher==null)return;
            try{watcher.EnableRaisingEvents=false;}catch{}
            try{watcher.Dispose();}catch{}
        }

        /// <summary>
        /// Can be called from a watcher thread. It hands the scheduling to the UI thread and
        /// ignores errors raised while the form is closing.
        /// </summary>
        void WakeWatch()
        {
            if(IsDisposed||!IsHandleCreated)return;
            try{BeginInvoke(new Action(()=>ScheduleWatchCheck()));}
            catch(ObjectDisposedException){}
            catch(InvalidOperationException){}
        }

        void ScheduleWatchCheck()=>ScheduleWatchCheck(false);

        /// <summary>
        /// For example, if no quiet window is pending but a refresh is needed, the check runs in 50
        /// ms. A retry waits at least WatchRetryMs.
        /// </summary>
        void ScheduleWatchCheck(bool retry)
        {
            if(IsDisposed)return;
            // Due check when neither a quiet window nor a refresh one is
            // pending; -1 stops the poll.
            long now=Environment.TickCount64;
            int dueIn=Active.Debounce.DueIn(now);
            if(dueIn<0&&Active.NeedsRefresh)dueIn=50;
            if(retry)dueIn=Math.Max(dueIn,WatchRetryMs);
            if(!Visible||dueIn<0){_watchTimer?.Stop();return;}
            if(_watchTimer==null)
            {
                _watchTimer=new();
                _watchTimer.Tick+=((_,_)=>{
                    _watchTimer?.Stop();
                    // Started before the click that followed it, or restarted
                    // by new activity: either way it has not finished yet.
                    if(Active.Debounce.DueIn(Environment.TickCount64)>0){ScheduleWatchCheck();return;}
                    ApplyPendingRefresh();
                });
            }
            _watchTimer.Stop();
            // The timer interval must be at least 1, so a due time of zero runs on the next tick.
            _watchTimer.Interval=Math.Max(1,dueIn);
            _watchTimer.Start();
        }
    }
}
