/*
 * Backs a Media Center media browser. The constructor sets up a shared log, the shared feedback
 * and download queue, a placeholder list and a parental-control level, then starts StartYougle on
 * a worker thread. That thread moves staged plug-in assemblies into place, loads them, checks
 * online for program and source updates, picks the starting media type, and hands back to the UI
 * thread through Application.DeferredInvoke. Choosing an entry in LoadNewSource either toggles a
 * setting, switches to or from the online source catalogue, downloads a source, or starts a source
 * on a worker; StartupSourceComplete then builds a five-slot filter chain that SubFilterClick
 * turns into a tab-joined query for LoadPage. Static fields (Active, LogFile, _Feed, DLQueue,
 * ActiveProvider, DLThread, FullSourceList) are shared by every instance and thread.
 */
namespace YougleVista {
    using System;
    using System.IO;
    using System.Net;
    using System.Xml;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Reflection;
    using System.Security;
    using System.Threading;
    using System.Web;
    using Microsoft.MediaCenter;
    using Microsoft.MediaCenter.Hosting;
    using Microsoft.MediaCenter.UI;
    using YougleSDK;
    using Microsoft.Win32;
    using System.Collections.ObjectModel;
//----------------------------------------------------------------------
    public class YougleInterface : ModelItem {

        /// <summary>
        /// Fallback for the installed version string; StartYougle uses it only when version.txt
        /// cannot be read, then compares it with the version text fetched online.
        /// </summary>
        private const string ProductVersion = "0.4.0d";
        /// <summary>
        /// Sent as the SDKVersion query parameter by both catalogue requests, in LoadRemoteSources
        /// and UpdateSources.
        /// </summary>
        private const string SDKVersion = "1.2.0";
        /// <summary>
        /// The first instance that claims it in StartYougle; while it is set, the constructor of
        /// any later instance returns before initialising anything, and StartYougle treats a
        /// different instance as a non-first load.
        /// </summary>
        public static YougleInterface Active = null;
        /// <summary>
        /// Static and shared across instances; stays null if the log file could not be opened, in
        /// which case Log writes nothing.
        /// </summary>
        public static TextWriter LogFile = null;
        /// <summary>
        /// Static feedback sink, created by the first constructor and reused by later instances and
        /// by the worker threads that report progress.
        /// </summary>
        public static Feedback _Feed;
        /// <summary>
        /// Static queue created once per process; both download paths hand URL and target path to
        /// it.
        /// </summary>
        public static DownloadQueue DLQueue;
        private Choice    _Providers;
        private YougleMovieCollection _Movies;
        public Choice _DownloadFolders;
        private EditableText _DownloadToText;
        /// <summary>
        /// Set to an empty string during startup and only exposed read-only through DownloadReady.
        /// </summary>
        private string _DownloadReady;
        private EditableText _SearchText;
        public bool _ShowSearchBar;
        private Command _ResetSelection;
        private Command _Refocus;
        private bool _AutoLoad;
        private bool _InitialLoad;
        public static int Watched;
        /// <summary>
        /// Counts submit events to swallow: AddSearchLetter sets it to 6 and AddDownloadDirLetter
        /// to 1, and TextEntryDone decrements it instead of running the search while it is above
        /// zero.
        /// </summary>
        private int IgnoreSubmit;
        private string _Outdated;
        /// <summary>
        /// Media type shown in the source list: 0 video, 1 audio, 2 pictures, 3 animations, 4 the
        /// settings page, matching the entry-point context names read in StartYougle.
        /// </summary>
        private int _SourceType;
        private bool _HideInterface;
        private bool _ShowDownloadOptions;
        /// <summary>
        /// Highest MaxAllowed of all enabled rating systems, or 9999 when none applies; source
        /// ratings G, T and M are mapped to 4, 5 and 6 and compared against it.
        /// </summary>
        private long ParentalControlLevel;
        /// <summary>
        /// Saved filter entries read from DownloadFolders.xml and kept sorted; LoadSavedFilters
        /// inserts them into a source's filter tree and SaveFilter toggles them.
        /// </summary>
        private List<SavedFilter> SavedFilters;
        private static List<string> SavedSearches;
        private Command _SelectNewFilter;
        private Thread StartupThread;
        private Command _StartupDone;
        private bool _Downloadable;
        private Choice _MainFilterList;
        private Choice _SubFilters;
        /// <summary>
        /// Read by DoneLoading when a first page arrives: while false it fires ResetSelection, and
        /// when true it only clears the flag.
        /// </summary>
        private bool FirstLoad;
        /// <summary>
        /// Progress indicator for the fetch in flight; every path that abandons or finishes a fetch
        /// calls Done on it before dropping it.
        /// </summary>
        private QueuedFeedback LoadingFeedback;
        /// <summary>
        /// Non-null while a page fetch is running; DoneLoading clears it on the UI thread, and
        /// IsLoading, LoadNext and LoadPage all key off it.
        /// </summary>
        private Thread LoadingThread;
        private Thread OptionLoadingThread;
        /// <summary>
        /// Non-null while UpdateSources runs through UpdateYougleSources; LoadNewSource refuses to
        /// open the source catalogue while it is set.
        /// </summary>
        private Thread UpdateThread;
        /// <summary>
        /// Non-null while DownloadASource runs; DoneDownloadingSource clears it, and LoadNewSource
        /// blocks a second source download until then.
        /// </summary>
        private Thread SourceDownloadThread;
        /// <summary>
        /// Static and non-null while DownloadFunction runs; StartVideoDownload uses it to send a
        /// second request to DownloadQueueFunction instead of a new DownloadFunction thread.
        /// </summary>
        public static Thread DLThread;
        /// <summary>
        /// Source plug-in instances created from the assemblies in the Sources folder and sorted
        /// after loading; LoadFilteredSources, UpdateSources and the settings load and save all
        /// walk this list.
        /// </summary>
        private List<YougleSource> Sources;
        /// <summary>
        /// Static currently opened source; LoadNewSource sets it from the chosen entry and resets
        /// it to null after every choice that is not a real source.
        /// </summary>
        public static YougleSource ActiveProvider;
        /// <summary>
        /// Set when a fetch returns no media or fails, and cleared by Reset when a new query
        /// starts.
        /// </summary>
        public bool LastPage;
        /// <summary>
        /// Flash-video playback mode, 0 or 1, toggled on the settings page and persisted as the
        /// FLVMethod setting.
        /// </summary>
        public int FLVPlaybackMethod;
        bool ShowAdult;
        private List<string> MarkedForDeletion;
        /// <summary>
        /// Number of the next page to fetch: Reset sets 1 and LoadingFunction increments it after
        /// each fetch, so DoneLoading sees 2 right after the first page.
        /// </summary>
        private int Page = 1;
        /// <summary>
        /// Parsed online source catalogue, cached across instances; LoadRemoteSources fetches it
        /// only when null, while UpdateSources always replaces it.
        /// </summary>
        private static XmlDocument FullSourceList;
        /// <summary>
        /// Media item handed to the download threads; DownloadMovie and DownloadTo set it before
        /// starting a download.
        /// </summary>
        private YougleMovieObject ToDownload;
        public bool AutoLoad{
            get
            {
                return _AutoLoad;
            }
        }
        public bool InitialLoad{
            get
            {
                return _InitialLoad;
            }
        }

        // Properties //**************************************************
        public Command SelectNewFilter{
            get{ // This rule provides external access  
                 return _SelectNewFilter;
            }}
        public Command StartupDone{
            get{ // This rule provides external access  
                 return _StartupDone;
            }}
        public bool HideInterface{
            get{ // This rule provides external access  
                 return _HideInterface;
            }}
        public bool ShowDownloadOptions{
            get{ // This rule provides external access  
                 return _ShowDownloadOptions;
            }}

        //**************************************************************
        ~YougleInterface (){
        }
        public string Outdated {
            get {
                return _Outdated;
            }
        }
        /// <summary>
        /// Getter returns the current media type; the setter is a no-op for an unchanged value,
        /// otherwise it stores the new value and calls ChangeSourceType with 0, which range-checks
        /// the value and rebuilds the source list before the change is announced.
        /// </summary>
        public int SourceType{
            get{ // This rule provides external access  
                 return _SourceType;
            }
            set{ // This rule controls write access 
                if (_SourceType == value){
                    return ;
                }
                _SourceType = value ;
                // A direction of 0 keeps the new value as it is unless it lies outside 0 to 4, in
                // which case ChangeSourceType wraps it.
                ChangeSourceType(0);
                FirePropertyChanged("SourceType");
            }
        }
        public Feedback Feed{
            get{ // This rule provides external access  
                 return _Feed;
            }
        }
        public Choice Providers{
            get{ // This rule provides external access  
                 return _Providers;
            }
        }
        public Choice DownloadFolders{
            get{ // This rule provides external access  
                 return _DownloadFolders;
            }
        }
        public EditableText DownloadToText{
            get{ // This rule provides external access  
                 return _DownloadToText;
            }
        }
        public Choice Movies{
            get{ // This rule provides external access  
                 return _Movies;
            }
        }
        public string DownloadReady{
            get{ // This rule provides external access  
                 return _DownloadReady;
            }
        }
        public EditableText SearchText{
            get{ // This rule provides external access  
                 return _SearchText;
            }
        }
        public bool ShowSearchBar{
            get{ // This rule provides external access  
                 return _ShowSearchBar;
            }
            set{ // This rule controls write access 
                 _ShowSearchBar = value ;
                 FirePropertyChanged("ShowSearchBar");
            }
        }
        /// <summary>
        /// True only while the first page of a query is being fetched: with LoadingThread running
        /// and Page still 1. Once LoadingFunction has incremented Page to 2, or for any later page,
        /// it reports false, so only the initial list shows the loading state.
        /// </summary>
        public bool IsLoading{
            get{ // This rule provides external access  
                if ((Page == 1) && (LoadingThread != null)) {
                    return true;
                }
                return false;
            }
        }

        public Command ResetSelection{
            get{ // This rule provides external access  
                 return _ResetSelection;
            }
        }
        public Command Refocus{
            get{ // This rule provides external access  
                 return _Refocus;
            }
        }
        /// <summary>
        /// Changing it rebuilds the provider list: false shows installed sources and true shows the
        /// online catalogue, through UpdateSourceType.
        /// </summary>
        public bool Downloadable{
            get{ // This rule provides external access  
                return _Downloadable;
            }
            set{
                _Downloadable = value;
                FirePropertyChanged("Downloadable");
                UpdateSourceType();
            }
        }
        public Choice MainFilterList{
            get{ // This rule provides external access  
                 return _MainFilterList;
            }
        }
        public Choice SubFilters{
            get{ // This rule provides external access  
                 return _SubFilters;
            }
        }


        // Methods //**************************************************
        public void StartNewPage(){
            // Abandons any fetch in flight and closes its indicator, then restarts from page 1 so
            // the new query replaces the list instead of appending to it.
            if (LoadingThread != null) {
                if (LoadingFeedback != null) {
                    LoadingFeedback.Done();
                }
                LoadingFeedback = null;
                LoadingThread.Abort();
            }

            LoadingThread = null;
            Reset();
            LoadPage();
        }
        //----------------------------------------------------------------------
        public static void Log(string St) {
            // Flushes after every line so the log file stays current even if the process stops
            // without closing it.
            if (LogFile != null) {
                LogFile.WriteLine(St);
                LogFile.Flush();
            }
        }

        public YougleInterface() {
            // A second instance returns here with all of its commands, choices and lists left
            // null; only the first one builds the model.
            if (Active != null) {
                return;
            }
            ShowAdult = false;
            FLVPlaybackMethod = 0;
            _InitialLoad = true;
            string path = "";
            _Downloadable = false;
            // The log is opened once per process; later instances reuse the static writer.
            if (LogFile == null) {

                // Builds the application data folder under common application data, creating each
                // missing level, so the log file can be created there.
                path = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                
                path += "\\IxsaTo";
                if (!System.IO.Directory.Exists(path)) {
                    System.IO.Directory.CreateDirectory(path);
                }
                path += "\\Yougle Vista";
                if (!System.IO.Directory.Exists(path)) {
                    System.IO.Directory.CreateDirectory(path);
                }
                path += "\\";
                // AppendText appends to an existing log or creates a new one; if that throws,
                // CreateText is tried, and if both fail LogFile stays null and logging turns into
                // a no-op.
                try {
                    LogFile = System.IO.File.AppendText(path + "Interface.log");
                }
                catch {
                    try {
                        LogFile = System.IO.File.CreateText(path + "Interface.log");
                    }
                    catch {
                        LogFile = null;
                    }
                }
            }
            Log("Yougle Vista Started");


            // The feedback object and download queue are static, so they survive across instances
            // and are created only by the first constructor.
            if (_Feed == null) {
                _Feed = new Feedback();
            }
            if (DLQueue == null) {
                DLQueue = new DownloadQueue();
            }
            _ShowSearchBar = false;
            _SearchText = new EditableText();
            _Refocus = new Command();
            _ResetSelection = new Command();
            _SelectNewFilter = new Command();
            _StartupDone = new Command();
            _Providers = new Choice();
            _Movies = new YougleMovieCollection();
            _Movies.Parent = this;
            // Starts the movie list with a single placeholder item so the UI has something to show
            // until the first page arrives; StartupSourceComplete and DoneLoading clear it.
            ArrayListDataSet anAList = new ArrayListDataSet();
            YougleMovie NewMovie = new YougleMovie();
            NewMovie.Name = "Loading Media...";
            NewMovie.URLs = null;
            NewMovie.Description = "Please wait while the list is loaded";
            NewMovie.Thumbnail = "resx://YougleVista/YougleVista.Resources/Loading";
            anAList.Add(new YougleMovieObject(NewMovie));
            _Movies.Options = anAList;
            
            // Enumerate the ratings systems and find the minimum (least amount of ratings dis-allowed)
            // Each country has an irregular set of self regulated ratings (no standardization at all)
            ParentalControlLevel = -1;
            // Only runs inside the Media Center host; each enabled rating system can raise the
            // level, for example enabled systems with MaxAllowed 4 and 6 give a level of 6.
            if (AddInHost.Current != null) {
                if (AddInHost.Current.MediaCenterEnvironment.ParentalControls != null) {
                    Collection<string> RatingSystemList = AddInHost.Current.MediaCenterEnvironment.ParentalControls.GetAvailableRatingSystems();
                    foreach (string RatingSystem in RatingSystemList) {
                        if ((AddInHost.Current.MediaCenterEnvironment.ParentalControls[RatingSystem].Enabled) &&
                            (AddInHost.Current.MediaCenterEnvironment.ParentalControls[RatingSystem].MaxAllowed > ParentalControlLevel)) {

                            ParentalControlLevel = AddInHost.Current.MediaCenterEnvironment.ParentalControls[RatingSystem].MaxAllowed;
                        }
                    }
                }
            }
            if (ParentalControlLevel == -1) { // no restrictions = free for all ...
                // 9999 is above the 4, 5 and 6 that G, T and M ratings map to, so no source is
                // excluded by rating level.
                ParentalControlLevel = 9999;
            }

            // Startup work runs on a worker thread, and StartYougle returns control to the UI
            // thread through DeferredInvoke once it is done.
            StartupThread = new Thread(new ThreadStart(StartYougle));
            StartupThread.Start();
        }
        //----------------------------------------------------------------------
        private void StartYougle(){
            // Start loading sources
            string Path = "";

            // Path of the application data folder with a trailing separator; the staging, Sources
            // and version.txt paths below are built by appending to it.
            Path = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            Path += "\\IxsaTo\\Yougle Vista\\";

            // We need to determine if this is the first time this copy is started - or are there multiple instances runnind?
            bool FirstLoad = true;
            if (Active == null || Active == this) {
                Active = this;
            } else {
                FirstLoad = false;
            }

            // The first has to copy all the source code down from the 'Incoming' folder so that all starting instances will have them
            try {
                // Each staged file except Incoming.txt replaces the same-named file in Sources and
                // is then removed from Incoming; a failure on one file leaves it staged for a
                // later start, and a failure to list the folder skips the step.
                string[] Files = Directory.GetFiles(Path + "\\Incoming");
                for (int a=0; a<Files.Length; a++) {
                    if ((Files[a] != ".") && (Files[a] != "..")) {
                        int pos = -1;
                        // Takes the later of the last backslash and last slash, so the name is cut
                        // correctly with either separator; with no separator pos is -1 and the
                        // whole string is kept.
                        pos = Math.Max(Files[a].LastIndexOf('\\'), Files[a].LastIndexOf('/'));
                        string SourceFileName = Files[a].Substring(pos + 1);
                        if (SourceFileName != "Incoming.txt") {
                            try {
                                System.IO.File.Delete(Path + "\\Sources\\" + SourceFileName);
                                System.IO.File.Copy(Files[a], Path + "\\Sources\\" + SourceFileName);
                                System.IO.File.Delete(Path + "\\Incoming\\" + SourceFileName);
                            } catch {
                            }
                        }
                    }
                }
            } catch { }

            // Sources are now available in the standard path no matter what - multi-starts will load the same stuff
            Sources = new List<YougleSource>();
            // Loading after the move means assemblies staged by an earlier update or source
            // download are the ones loaded now.
            LoadSources();
            _DownloadReady = "";
            IgnoreSubmit = 0;

            // The first version always does the downloading
            if (FirstLoad) {
                // Check to see if a new version of Yougle is available
                string URL = "http://www.ixsato.example/updates/youglevista/current.version";
                // Stays empty when the version request fails or times out after 4 seconds, which
                // suppresses the outdated notice below.
                string Result = "";
                try {
                    HttpWebRequest home = (HttpWebRequest)WebRequest.Create(URL);
                    home.Timeout = 4000;
                    HttpWebResponse response = (HttpWebResponse)home.GetResponse();
                    TextReader DownloadedText = new StreamReader(response.GetResponseStream());
                    Result = DownloadedText.ReadToEnd();
                    DownloadedText.Close();
                    response.Close();

                }
                catch {
                }

                YougleMovieObject.ShownAd = false;

                // Check to see if source updates are available

                // compare what's local with what's online
                string Version = ProductVersion;
                // version.txt, when readable, replaces the built-in version; the comparison below
                // is an exact match of the whole text of both strings.
                try {
                    TextReader CurrVer = File.OpenText(Path + "version.txt");
                    Version = CurrVer.ReadToEnd();
                    CurrVer.Close();
                } catch { }
                try {
                    // The notice is raised only when the server gave a non-empty version that
                    // differs from the local one.
                    if ((Result != Version) && (Result != "")) {
                        _Outdated = "Yougle " + Result + " Is Now Released";
                        FirePropertyChanged("Outdated");
                    }
                } catch { }
                try {
                    // Runs synchronously on this startup thread, so the UI handoff at the end
                    // waits for the source update check.
                    UpdateSources();
                } catch { }
            }


            // Check for starting options
            string sp = "";
            if (AddInHost.Current != null) {
                try {
                    // The entry point's context value chooses the starting media type; a missing
                    // value, a failed read or an unmatched name leaves _SourceType at 0.
                    sp = (string) AddInHost.Current.ApplicationContext.EntryPointInfo["context"];
                } catch { }
            }
            if (sp != "") {
                if (sp == "Video") {
                    // Writes the field directly rather than through the setter, so no source list
                    // is built here on the worker thread; StartupComplete builds it on the UI
                    // thread.
                    _SourceType = 0;
                    sp = "";
                }
                if (sp == "Audio") {
                    _SourceType = 1;
                    sp = "";
                }
                if (sp == "Pictures") {
                    _SourceType = 2;
                    sp = "";
                }
                if (sp == "Animations") {
                    _SourceType = 3;
                    sp = "";
                }
                if (sp == "Settings") {
                    _SourceType = 4;
                    sp = "";
                }
            }

            // Send back to the main thread
            Application.DeferredInvoke(StartupComplete);
        }
        //----------------------------------------------------------------------
        private void StartupComplete(object ignore){
            // Must run first: for media types 0 to 3, LoadFilteredSources ends by calling
            // SaveDownloadFolders, which rewrites the settings file from _DownloadFolders,
            // SavedFilters and each source's Settings, so these must already be read from disk.
            LoadDownloadFolders();
            LoadFilteredSources();
            // Tells the UI that the source list is ready.
            _StartupDone.Invoke();
        }
        //----------------------------------------------------------------------
        private void StartSource(){ 
            // Start loading ...
            ActiveProvider.Clear();
            try {
                if (ActiveProvider.Load()==false) {
                    AddInHost.Current.MediaCenterEnvironment.Dialog("This source is not accessible from your region of the world", "Invalid Region", DialogButtons.Ok, 5000, true);
                    Base.s_session.BackPage();
                    return;
                }
                // Clears any search text left in the provider from an earlier visit.
                ActiveProvider.SearchQuery = "";
            }
            catch (Exception Ex){
                AddInHost.Current.MediaCenterEnvironment.Dialog("This source has failed to initialize - " + Ex.Message, "Invalid Region", DialogButtons.Ok, 5000, true);
                Base.s_session.BackPage();
                return;
            }
            // Send back to the main thread
            Application.DeferredInvoke(StartupSourceComplete);
        }
        //----------------------------------------------------------------------
        private void StartupSourceComplete(object ignore){
            // Load up the Filters ...
            
            // Create the sort and filter choices now ...
            _SubFilters = new Choice();
            _SubFilters.ChosenChanged += new EventHandler(_SubFilters_ChosenChanged);
            // Saved filters are inserted into the provider's filter tree first, then LoadSettings
            // marks stored setting values as selected, so the slots built by LoadSortOptions
            // already show both.
            LoadSavedFilters(null, "");
            LoadSettings();

            // Assume all sources are M at startup - if too slow, then we will show more later
            ActiveProvider._CurrentRating = YougleSourceRating.mature;
            if (ShowAdult) {
                ActiveProvider._CurrentRating = YougleSourceRating.adult;
            }
            switch (ParentalControlLevel) {
                case 4:
                    ActiveProvider._CurrentRating = YougleSourceRating.children;
                    break;
                case 5:
                    ActiveProvider._CurrentRating = YougleSourceRating.teen;
                    break;
            }

            LoadSortOptions();
            _AutoLoad = true;
            FirePropertyChanged("AutoLoad");
            // Drops the placeholder or the previous source's items and restarts at page 1 before
            // the first fetch.
            Movies.Options.Clear();
            Reset();
            // If no filter, or only one, which has no children - then start automatically
            bool Added = false;
            // With no filters, or a single filter that has no children, there is nothing to
            // choose, so the first page is fetched at once with the provider's own query.
            if ((ActiveProvider.Filters.Count == 0) || ((ActiveProvider.Filters.Count == 1) && (ActiveProvider.Filters[0].Children.Count == 0))) {
                LoadPage(); Added = true;
            }
            if (!Added) {
                // Build up the correct search and sort string (there are some defaults)
                // This will recreate any saved settings
                string q = "";
                // Builds a default query by following the first child at each level and joining
                // their Data with tabs; for example top Data "a", first child "b" and its leaf
                // first child "c" give "a", tab, "b", tab, "c".
                YougleFilter qf = ActiveProvider.Filters[0];
                q = qf.Data; // assume 5 levels deep until proven otherwise
                while (qf.Children.Count != 0) {
                    qf = qf.Children[0];
                    q = q + "\t" + qf.Data;
                }
                // set and search
                ActiveProvider.Query = q;
                LoadPage();
            }
            ShowSearchBar = false;
            _StartupDone.Invoke();
        }
        //----------------------------------------------------------------------
        private void UpdateYougleSources(){
            // Runs the source update check on a tracked thread so LoadNewSource can see that it is
            // still busy.
            UpdateThread = new Thread(new ThreadStart(UpdateSources));
            UpdateThread.Start();
        }
        //----------------------------------------------------------------------
        private void UpdateSourceType(){
            // Options is cleared first because LoadRemoteSources only appends; LoadFilteredSources
            // replaces the whole list anyway.
            if (_Providers.Options != null) { 
                _Providers.Options.Clear();
                if (!_Downloadable) {
                    LoadFilteredSources();
                } else {
                    LoadRemoteSources ();
                }
            }
        }
        //----------------------------------------------------------------------
        private void LoadRemoteSources () {
            // Load the source XML file the first time it's required - this doesn't change dynamically so there's
            // no need to cache it from then on

            // Add all the hard sources in from the list on the server - working out the media types, the rating
            // and the name is relatively easy ...
            try {
                // The catalogue is fetched only once; once assigned, the document object is kept
                // even if the download or parse fails, and later calls reuse it without another
                // request.
                if (FullSourceList == null) {
                    FullSourceList = new XmlDocument();
                    // A null resolver stops the XML parser from fetching external resources
                    // referenced by the document.
                    FullSourceList.XmlResolver = null;
                    string d = "";
                    HttpWebRequest home = (HttpWebRequest)WebRequest.Create("http://www.ixsato.example/products/mce/vista/youglevista/sources/list.php?SDKVersion=" + SDKVersion);
                    home.Timeout = 5000;
                    HttpWebResponse response = (HttpWebResponse)home.GetResponse();
                    TextReader DownloadedText = new StreamReader(response.GetResponseStream());
                    d = DownloadedText.ReadToEnd();
                    DownloadedText.Close();
                    response.Close();
                    FullSourceList.LoadXml(d);
                }
            } catch {
                if (AddInHost.Current != null) {
                    AddInHost.Current.MediaCenterEnvironment.Dialog("The source list can not be downloaded at the moment - please try again later", "Source List Unavailable", DialogButtons.Ok, 2000, false);
                }
            }
            try {
                XmlNodeList Names = FullSourceList.GetElementsByTagName("source");
                foreach (XmlNode nn in Names) {
                    bool DoAdd = false;
                    // An entry is kept only if its media attribute matches the current type; on
                    // the settings page (type 4) no entry matches.
                    if ((_SourceType == 0) && (nn.Attributes["media"].Value == "Video")) {
                        DoAdd = true;
                    }
                    if ((_SourceType == 1) && (nn.Attributes["media"].Value == "Audio")) {
                        DoAdd = true;
                    }
                    if ((_SourceType == 2) && (nn.Attributes["media"].Value == "Picture")) {
                        DoAdd = true;
                    }
                    if ((_SourceType == 3) && (nn.Attributes["media"].Value == "Animation")) {
                        DoAdd = true;
                    }
                    // Adult-rated entries are dropped unless adult content has been unlocked.
                    if ((nn.Attributes["rating"].Value == "A") && (ShowAdult == false)) {
                        DoAdd = false;
                    }
                    // Inside the host, G, T and M map to 4, 5 and 6 and any other rating to 0;
                    // with a level of 5, for example, M entries (6) are dropped while G and T
                    // stay.
                    if ((AddInHost.Current != null) && (ShowAdult == false)) {
                        // Calculate the rating based on the whole .NET 'environment' settings
                        int RatingSetting = 0;
                        switch (nn.Attributes["rating"].Value) {
                            case "G": RatingSetting = 4; break;
                            case "T": RatingSetting = 5; break;
                            case "M": RatingSetting = 6; break;
                        }
                        if (RatingSetting > ParentalControlLevel) {
                            DoAdd = false; // disallowed by environment
                        }
                    }
                    // Catalogue entries whose name exactly matches an installed source are left
                    // out, because installed sources are kept current by UpdateSources instead.
                    foreach (YougleSource ProvTest in Sources) {
                        if (ProvTest.Name == nn.Attributes["name"].Value) {
                            // We already have a source with this name - don't add it (it will be handled by the UpdateSource function)
                            DoAdd = false;
                            break;
                        }
                    }
                    if (DoAdd == true) {
                        DownloadSource NewSource = new DownloadSource(nn.Attributes["name"].Value, nn.Attributes["desc"].Value, 
                            nn.Attributes["image"].Value, nn.Attributes["rating"].Value);
                        _Providers.Options.Add(new YougleSourceObject(NewSource));
                    }
                }
            } catch {
            }
            // Always appended, even when the catalogue failed, so the user can leave the
            // catalogue; LoadNewSource recognises this entry by its name.
            _Providers.Options.Add(new YougleSourceObject(new DownloadSource("Back To Installed Sources", "Go back to the media sources you already have installed.", 
                "resx://YougleVista/YougleVista.Resources/Back", "G")));
        }
        //----------------------------------------------------------------------
        private void UpdateSources(){
            // This needs to run on it's own thread - it uses too much time to just do it on the GUI thread
            List<string> FileNames = new List<string>();
            // These three lists run in parallel: index i holds a catalogue file path, its version
            // and the source name, and the download loop reads all three with the same index.
            List<string> SourceNames = new List<string>();
            List<string> Version = new List<string>();
            string d = "";
            string Path = "";
            Path = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            Path += "\\IxsaTo";
            if (!System.IO.Directory.Exists(Path)) {
                System.IO.Directory.CreateDirectory(Path);
            }
            Path += "\\Yougle Vista";
            if (!System.IO.Directory.Exists(Path)) {
                System.IO.Directory.CreateDirectory(Path);
            }

            // Get the list of sources from the Yougle website
            try {
                // Any failure while fetching or comparing the catalogue returns before anything is
                // downloaded, leaving installed files untouched.
                HttpWebRequest home = (HttpWebRequest)WebRequest.Create("http://www.ixsato.example/products/mce/vista/youglevista/sources/list.php?SDKVersion="+SDKVersion);
                home.Timeout = 5000;
                HttpWebResponse response = (HttpWebResponse)home.GetResponse();
                TextReader DownloadedText = new StreamReader(response.GetResponseStream());
                d = DownloadedText.ReadToEnd();
                DownloadedText.Close();
                response.Close();

                // compare what's local with what's online
                FullSourceList = new XmlDocument();
                FullSourceList.XmlResolver = null;
                FullSourceList.LoadXml(d);
                XmlNodeList Names = FullSourceList.GetElementsByTagName("source");
                foreach (XmlNode nn in Names) {

                    // For each of the sources in the XML file - that are already loaded ...
                    foreach (YougleSource ProvTest in Sources) {
                        // Names match case-insensitively. A missing or unreadable version file
                        // reads as an empty string, which never equals a catalogue version, so
                        // that source is always queued.
                        if (ProvTest.Name.ToLower() == nn.Attributes["name"].Value.ToLower()) {
                            // This source is in the XML file - so we need to determine if it's the right version
                            string ver = nn.Attributes["version"].Value;

                            string VerFileName = Path + "\\Sources\\" + ProvTest.Name + ".version";
                            string SourceVersion = "";
                            try {
                                if (System.IO.File.Exists(VerFileName)) {
                                    TextReader CurrentVersion = System.IO.File.OpenText(VerFileName);
                                    SourceVersion = CurrentVersion.ReadToEnd().Trim();
                                    CurrentVersion.Close();
                                }
                            }
                            catch {
                                SourceVersion = "";
                            }

                            if (SourceVersion != ver) {
                                FileNames.Add(nn.Attributes["file"].Value);
                                Version.Add(ver);
                                SourceNames.Add(ProvTest.Name);
                            }
                            // Update it ...
                        }
                    } 
                    // Check the other way ...
                    // For each of the sources in the installed folder - may not be in online XML file
                    string[] Filenames = Directory.GetFiles(Path + "\\Sources", "*.version");
                    for (int p=0; p<Filenames.Length; p++) {
                        string n = System.IO.Path.GetFileNameWithoutExtension(Filenames[p]);
                        if (n.ToLower() == nn.Attributes["name"].Value.ToLower() && !SourceNames.Contains(n)) { // not already taken above
                            // This source is in the XML file - so we need to determine if it's the right version
                            string ver = nn.Attributes["version"].Value;

                            string VerFileName = Filenames[p];
                            string SourceVersion = "";
                            try {
                                TextReader CurrentVersion = System.IO.File.OpenText(VerFileName);
                                SourceVersion = CurrentVersion.ReadToEnd().Trim();
                                CurrentVersion.Close();
                            }
                            catch {
                                SourceVersion = "";
                            }

                            if (SourceVersion != ver) {
                                FileNames.Add(nn.Attributes["file"].Value);
                                Version.Add(ver);
                                SourceNames.Add(nn.Attributes["name"].Value);
                            }
                            // Update it ...
                        }
                    }
                }
            }
            catch {
                return;
            }

            // Download all the new sources - overwriting as we go
            int i = 0;
            int Updated = 0;
            // Each update is downloaded into Incoming, not into Sources, so the assemblies loaded
            // now are left as they are; StartYougle moves them into Sources at the next start.
            foreach (string URL in FileNames) {
                byte[] Buffer = new byte[1024];
                // Cuts the file name after the last slash or backslash; for example a path ending
                // in "/files/Src.dll" gives "Src.dll".
                int pos = URL.LastIndexOf('/');
                int pos2 = URL.LastIndexOf('\\');
                if (pos2 > pos) {
                    pos = pos2;
                }
                string FileName = URL.Substring(pos + 1);
                // copy down to incoming
                string URLPath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                URLPath += "\\IxsaTo\\Yougle Vista";
                URLPath += "\\Incoming";
                if (!System.IO.Directory.Exists(URLPath)) {
                    System.IO.Directory.CreateDirectory(URLPath);
                }
                URLPath += "\\";
                try {
                    // The catalogue's file attribute is a server path; it is appended to the
                    // server address and its backslashes turned into slashes.
                    string ss = "http://www.ixsato.example" + FileNames[i];
                    ss = ss.Replace('\\', '/');
                    HttpWebRequest q = (HttpWebRequest)WebRequest.Create(ss);
                    HttpWebResponse resp = (HttpWebResponse)q.GetResponse();
                    Stream dd = resp.GetResponseStream();

                    // Delete the current copy
                    Stream fs = null;
                    bool Complete = false;
                    try {
                        if (File.Exists(URLPath + FileName)) {
                            File.Delete(URLPath + FileName);
                        }

                        // Create the new file
                        fs = File.Create(URLPath + FileName);

                        // size holds how many bytes were read in each time. When it reaches 0,
                        // it means that the stream has reached the end
                        int temp = 0;
                        int size = 1;

                        // Copies the response in blocks of up to 1024 bytes until Read returns 0
                        // at the end of the stream.
                        while (size > 0) {
                            // Read the bytes from the response Stream (dd)
                            size = dd.Read(Buffer, 0, 1024);

                            // if there is more than 0 bytes, write it to our file.
                            if (size > 0) {
                                fs.Write(Buffer, 0, size);
                            }
                            temp += size;
                        }
                        temp++; // don't need this - just a place to set a break point to inspect the downloaded size
                        Complete = true;
                    }
                    catch (Exception ex) {
                        System.Diagnostics.Trace.WriteLine(ex.Message);
                    }
                    if (fs != null) {
                        fs.Flush();
                    }
                    if (fs != null) {
                        fs.Close();
                    }
                    if (dd != null) {
                        dd.Close();
                    }
                    if (!Complete) {
                        // a partial source is neither installed nor recorded
                        File.Delete(URLPath + FileName);
                        i++;
                        continue;
                    }
                    // The version file is rewritten only after a complete download, so the next
                    // check compares against the version that is now staged.
                    try {
                        if (File.Exists(Path + "\\Sources\\" + SourceNames[i] + ".version")) {
                            File.Delete(Path + "\\Sources\\" + SourceNames[i] + ".version");
                        }
                        TextWriter VW = File.CreateText(Path + "\\Sources\\" + SourceNames[i] + ".version");
                        VW.WriteLine(Version[i]);
                        VW.Close();
                    }
                    catch {
                    }
                }
                catch (Exception) {
                    // Any failure of the request skips this entry; i still advances so the
                    // parallel lists stay aligned, but Updated is not counted.
                    i++;
                    continue;
                }
                i++;
                Updated++;
            }
            if (Updated > 0) {
                // The restart dialog is raised on the UI thread and only when at least one source
                // was actually staged.
                Application.DeferredInvoke(UpdatesDownloaded, null);
            }
            UpdateThread = null;
        }
        //----------------------------------------------------------------------
        public void UpdatesDownloaded(object ignoreme){
            if(AddInHost.Current != null) {
                // A timeout of 0 is passed, unlike the other dialogs, which pass a number of
                // milliseconds.
                AddInHost.Current.MediaCenterEnvironment.Dialog("Some sources have been updated. Please close Yougle to complete the update process", "Update Complete", DialogButtons.Ok, 0, true);
            }
        }
        //----------------------------------------------------------------------
        public void SaveDownloadFolders () {
            // Save the download folders ..
            try {
                // Writes folders, settings, saved filters and per-source settings as one XML
                // document under the application data folder; any failure is swallowed and the
                // save is skipped.
                string Path = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                Path += "\\IxsaTo";
                if (!System.IO.Directory.Exists(Path)) {
                    System.IO.Directory.CreateDirectory(Path);
                }
                Path += "\\Yougle Vista";
                if (!System.IO.Directory.Exists(Path)) {
                    System.IO.Directory.CreateDirectory(Path);
                }
                Path += "\\DownloadFolders.xml";
                try {
                    // Done becomes true only when the UserDonated registry value exists and is
                    // non-empty; custom folders and saved filters are written only then, while the
                    // playback setting and source settings are always written.
                    bool Done = false;
                    try {
                        string Val = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\IxsaTo\Yougle Vista", "UserDonated", "");
                        if (Val != null) {
                            if (Val != "") {
                                Done = true;
                            }
                        }
                    }
                    catch {
                    }
                    // CreateText replaces the whole file on every save, so anything not written
                    // here is lost from it.
                    TextWriter D = File.CreateText(Path);
                    D.WriteLine("<youglefeatures>");
                    D.WriteLine("<settings>");
                    D.WriteLine("   <setting name=\"FLVMethod\">" + FLVPlaybackMethod.ToString() + "</setting>");
                    D.WriteLine("</settings>");
                    D.WriteLine("<folders>");
                    if (Done) {
                        foreach (object ob in _DownloadFolders.Options) {
                            // The "[None]" and "[Cancel]" entries are added by LoadDownloadFolders
                            // at each load and are therefore never stored.
                            if ((string)ob != "[None]" && (string)ob != "[Cancel]") {
                                // SecurityElement.Escape turns XML special characters into
                                // entities, so names with quotes, ampersands or angle brackets
                                // stay well-formed in the file.
                                D.WriteLine("   <folder>" + SecurityElement.Escape((string)ob) + "</folder>");
                            }
                        }
                    }
                    D.WriteLine("</folders>");
                    D.WriteLine("<filters>");
                    if (Done) {
                        foreach (SavedFilter SvFilter in SavedFilters) {
                            D.WriteLine("   <filter source=\"" + SecurityElement.Escape(SvFilter.Source) + "\" category=\"" + SecurityElement.Escape(SvFilter.Filter) + "\" text=\"" + SecurityElement.Escape(SvFilter.Text) + "\" value=\"" + SecurityElement.Escape(SvFilter.Value) + "\" />");
                        }
                    }
                    D.WriteLine("</filters>");
                    // Only sources with at least one setting get a sourcesettings block, keyed by
                    // source name, which LoadDownloadFolders matches back by exact name.
                    foreach (YougleSource Src in Sources) {
                        if (Src.Settings.Count > 0) {
                            D.WriteLine ("<sourcesettings source=\""+SecurityElement.Escape(Src.Name)+"\">");
                            foreach (string S in Src.Settings.Keys) {
                                D.WriteLine("   <sourcesetting key=\"" + SecurityElement.Escape(S) + "\" value=\"" + SecurityElement.Escape(Src.Settings[S]) + "\"/>");
                            }
                            D.WriteLine ("</sourcesettings>");
                        }
                    }
                    D.WriteLine("</youglefeatures>");
                    D.Flush();
                    D.Close();
                }
                catch { }
            } catch {
            }
        }
        //----------------------------------------------------------------------
        private void LoadDownloadFolders () {
            // Reads the file written by SaveDownloadFolders. Elements are found by tag name
            // wherever they sit, and a missing or unreadable file, as on a first run, leaves the
            // defaults in place.
            ArrayListDataSet Folders = new ArrayListDataSet();
            try {
                string Path = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                Path += "\\IxsaTo";
                if (!System.IO.Directory.Exists(Path)) {
                    System.IO.Directory.CreateDirectory(Path);
                }
                Path += "\\Yougle Vista";
                if (!System.IO.Directory.Exists(Path)) {
                    System.IO.Directory.CreateDirectory(Path);
                }
                Path += "\\DownloadFolders.xml";
                // SavedFilters is always replaced with a new list, so it is never null after this
                // method even when the file cannot be read.
                SavedFilters = new List<SavedFilter>();
                if (SavedSearches == null) {
                    SavedSearches = new List<string>();
                }
                try {
                    XmlDocument D = new XmlDocument();
                    D.XmlResolver = null;
                    D.Load(Path);
                    XmlNodeList Names = D.GetElementsByTagName("folder");
                    foreach (XmlNode nn in Names) {
                        Folders.Add(nn.InnerText);
                    }
                    Names = D.GetElementsByTagName("setting");
                    foreach (XmlNode nn in Names) {
                        if (nn.Attributes["name"].Value == "FLVMethod") {
                            // int.Parse throws on a non-numeric value, which jumps to the outer
                            // catch and skips the filter and source-setting sections that follow.
                            FLVPlaybackMethod = int.Parse(nn.InnerText);
                        }
                    }
                    Names = D.GetElementsByTagName("filter");
                    foreach (XmlNode nn in Names) {
                        try {
                            // A filter element missing any of its four attributes is skipped on
                            // its own without affecting the rest.
                            SavedFilters.Add(new SavedFilter(nn.Attributes["source"].Value, nn.Attributes["category"].Value, nn.Attributes["text"].Value, nn.Attributes["value"].Value));
                        }
                        catch {
                        }
                    }
                    if (SavedFilters.Count > 0) {
                        SavedFilters.Sort();
                    }
                    Names = null;
                    Names = D.GetElementsByTagName("sourcesettings");
                    foreach (XmlNode nn in Names) {
                        foreach (YougleSource Src in Sources) {
                            // Applies stored values to the loaded source with exactly this name;
                            // this works because StartYougle has already filled Sources before
                            // StartupComplete calls this method.
                            if (Src.Name == nn.Attributes["source"].Value) {
                                foreach (XmlNode gg in nn.ChildNodes) {
                                    try {
                                        Src.Settings[gg.Attributes["key"].Value] = gg.Attributes["value"].Value;
                                    } catch { }
                                }
                            }
                        }
                    }
                } catch {
                }
            } catch {
            }
            _DownloadFolders = new Choice();
            // With no saved folders, a default set of category folder names is offered.
            if (Folders.Count == 0) {
                Folders.Add("Art");
                Folders.Add("Advertisments");
                Folders.Add("Animals");
                Folders.Add("Animation");
                Folders.Add("Comedy");
                Folders.Add("Entertainment");
                Folders.Add("Music");
                Folders.Add("Music Videos");
                Folders.Add("Technology");
                Folders.Add("Politics");
                Folders.Add("Friends");
                Folders.Add("Family");
            }
            // The list is sorted, then "[None]" is placed first and "[Cancel]" last;
            // AddDownloadDir depends on these two positions and SaveDownloadFolders skips both
            // names.
            Folders.Sort();
            Folders.Insert(0, "[None]");
            Folders.Add("[Cancel]");
            _DownloadFolders.Options = Folders;
            _DownloadToText = new EditableText();
        }
        //----------------------------------------------------------------------
        public void LoadSortOptions(){
            try {
                if (ActiveProvider != null) {
                    ArrayListDataSet anAList = new ArrayListDataSet();
                    // Builds five slots, each starting with a single "none" value and the handler
                    // that clears deeper slots; slot 0 then becomes the top-level filter list.
                    for (int i = 0; i < 5; i++) {
                        YougleSubFilter aSubFilter = new YougleSubFilter();
                        aSubFilter._Name = "empty";
                        aSubFilter._Values = new Choice();
                        aSubFilter._Desc = "no content";
                        ArrayListDataSet anAList2 = new ArrayListDataSet();
                        anAList2.Add("none");
                        aSubFilter._Values.Options = anAList2;
                        aSubFilter._Values.ChosenChanged += new EventHandler(SubFilterChosenChanged);
                        anAList.Add(aSubFilter);
                    }
                    YougleSubFilter Base = (YougleSubFilter)anAList[0];
                    Base._Name = "Base";
                    Base._Desc = "Filter Type";

                    // First level is set - from the array of YougleFilter objects in the active source
                    ArrayListDataSet BaseValues = new ArrayListDataSet();
                    // Step Two - set with sort options
                    BaseValues.Clear();
                    // Names are lowercased because SubFilterClick and SaveFilter compare against
                    // lowercased names; a trailing " >" marks a filter that has children.
                    foreach (YougleFilter aFilter in ActiveProvider.Filters) {
                        if (aFilter.Children != null && aFilter.Children.Count > 0) {
                            BaseValues.Add(new YougleFilterValue(aFilter.Name.ToLower() + " >", 0));
                        } else {
                            BaseValues.Add(new YougleFilterValue(aFilter.Name.ToLower(), 0));
                        }
                    }
                    // A source without filters still gets a "none" entry so the slot is never
                    // empty; SubFilterClick finds no filter with that name and returns.
                    if (BaseValues.Count == 0) {
                        BaseValues.Add(new YougleFilterValue("none", 0));
                    }
                    Base._Values.Options = BaseValues;
                    _SubFilters.Options = anAList;

                    FirePropertyChanged("SubFilters");
                }
            } catch {
            }
        }
        //----------------------------------------------------------------------
        public void SubFilterClick() {
            // Build up the search to date ...
            string Search = "";
            string SearchVal = "";
            // indx is the slot the user acted on; slots 0 to indx give the chosen path, and that
            // path's Data values, joined with tabs, make up the query.
            int indx = _SubFilters.ChosenIndex;
            YougleFilter SubFilter = null;
            YougleFilter ParentFilter = null;
            // The first filter is always set - look it up in the datasource to get the elements ...
            string FirstFilter = ((YougleFilterValue)((YougleSubFilter)SubFilters.Options[0])._Values.Chosen)._Text;
            // strip out the end stuff, if any
            if (FirstFilter.Substring(FirstFilter.Length - 2) == " >") {
                FirstFilter = FirstFilter.Substring(0, FirstFilter.Length - 2);
            }
            bool Selected = false;
            foreach (YougleFilter YF in ActiveProvider.Filters) {
                if (YF.Name.ToLower() == FirstFilter) {
                    SubFilter = YF;
                    Search = SubFilter.Data;
                    // A top-level filter whose Data is "^" holds source settings rather than query
                    // terms; Selected sends the terminal click to the settings branch below.
                    if (SubFilter.Data == "^") {
                        Selected = true;
                        break;
                    }
                    break;
                }
            }
            if (SubFilter == null) {
                return; // 'none', offered by a source with no filters
            }
            // Walks slots 1 to indx, descending into the child whose lowercased name matches the
            // slot's choice. For example "music >" in slot 0 and "rock" in slot 1 with indx 1 give
            // the music Data, a tab, then the rock Data. A slot with no matching child leaves the
            // position where it was.
            for (int d = 1; d <= indx; d++) {
                YougleSubFilter Filter = (YougleSubFilter)_SubFilters.Options[d];
                YougleFilterValue ChosenVal = (YougleFilterValue)Filter._Values.Chosen;
                string Val = ChosenVal._Text;
                // strip out the end stuff, if any
                if (Val.Substring(Val.Length - 2) == " >") {
                    Val = Val.Substring(0, Val.Length - 2);
                }
                // in the children of the current subfilter set ...
                foreach (YougleFilter YF in SubFilter.Children) { // need to do against full list
                    if (YF.Name.ToLower() == Val) {
                        ParentFilter = SubFilter;
                        SubFilter = YF;
                        // expand
                        Search += "\t" + SubFilter.Data;
                        SearchVal += "\t" + SubFilter.Name;
                        break;
                    }
                }
                // undefined - ignore at the moment - standard sort options take the last named parameter anyway
            }
            // Zero out the following filters - they are no longer applicable
            for (int d = _SubFilters.Options.Count - 1; d > indx; d--) {
                YougleSubFilter Filter = (YougleSubFilter)_SubFilters.Options[d];
                Filter.Name = "empty";
                Filter._Values.Options.Clear();
                Filter._Values.Options.Add(new YougleFilterValue("none", 0));                
            }
            // Load the new filter ...
            // is it a fixed level filter - are there any options available?
            if (SubFilter.Children != null && SubFilter.Children.Count > 0) {
                // no - create the next level from the options available from this choice
                // N.B. subfilter is really the parent filter of this set
                YougleSubFilter Filter = (YougleSubFilter)_SubFilters.Options[indx + 1];
                Filter.Name = SubFilter.Name;
                Filter.Desc = SubFilter.ChildType;
                Filter._Values.Options.Clear();
                foreach (YougleFilter YF in SubFilter.Children) {
                    if ((YF.Children != null && YF.Children.Count > 0) || YF.Data == "*") {
                        Filter._Values.Options.Add(new YougleFilterValue(YF.Name.ToLower() + " >", 0));
                    } else {
                        Filter._Values.Options.Add(new YougleFilterValue(YF.Name.ToLower(), 0));
                    }
                    if (YF.Loaded) {
                        ((YougleFilterValue)Filter._Values.Options[Filter._Values.Options.Count - 1]).Status = 1;
                    }
                    if (YF.Selected) {
                        ((YougleFilterValue)Filter._Values.Options[Filter._Values.Options.Count - 1]).Status = 2;
                    }
                }
                // Moves the UI to the newly filled slot; no fetch happens until a leaf is chosen.
                _SelectNewFilter.Invoke();
                return ; // nothing else to do - wait for next choice
            }
            // the user has just clicked something terminal - there are no more choices - so search

            if (Selected) {
                // A settings path is "^", key, value joined by tabs, so qs[1] is the setting key
                // and qs[2] its value, stored in the provider's Settings; for example "^",
                // "quality", "high" stores high under quality.
                string[] qs = Search.Split('\t');
                ActiveProvider.Settings[qs[1]] = qs[2];
                SubFilter.Selected = true;
                // Wipe back out the selections - only one can be selected ...
                YougleSubFilter Filter = (YougleSubFilter)_SubFilters.Options[indx];
                // Only one value per setting shows as selected: any earlier Status 2 is cleared
                // and the one just chosen gets 2.
                foreach (YougleFilterValue FV in Filter._Values.Options) {
                    if (FV._Status == 2) {
                        FV.Status = 0;
                    }
                    if (FV._Text == SubFilter.Name.ToLower()) {
                        FV.Status = 2;
                    }
                }
                return;
            }

            // Text entries have to be a completely seperate query ...
            YougleSubFilter ParentDef = (YougleSubFilter)_SubFilters.Options[indx];
            // A Text Entry choice takes two rounds: the first opens the next slot as a text field
            // and returns; the second, through TextEntryDone after typing, adds the typed text as
            // a child and runs the search.
            if (SubFilter.ChildType == "Text Entry") {
                if (ParentDef._Desc != "Text Entry") {
                    YougleSubFilter Filter = (YougleSubFilter)_SubFilters.Options[indx + 1];
                    Filter.Name = "Text Entry";
                    Filter.Desc = "Text Entry";
                    _SelectNewFilter.Invoke();
                    return ; // nothing else to do - wait for next choice
                }
                // Add the text entry box to the parent children list
                if (ParentFilter != null) {
                    YougleFilter SrchFilter = null;
                    bool Match = false;
                    foreach (YougleFilter YF in ParentFilter.Children) {
                        if (YF.ChildType == "Text Entry") {
                            SrchFilter = YF;
                        }
                        // An existing child with exactly the typed name is reused and not added
                        // again.
                        if (YF.Name == _SearchText.Value) {
                            // already exists - no need to add it
                            Match = true;
                        }
                        if (YF != null) {
                            if (Match == true) {
                                break;
                            }
                        }
                    }
                    // if it doesn't already exist, then just change the data
                    if (!Match) {
                        // The new child's Data is a tab plus the URL-encoded text, prefixed with
                        // the Data of any Text Entry sibling; it is also inserted into the
                        // previous slot right after its current choice so the UI shows it.
                        if (SrchFilter == null) {
                            // add a new element to the search filter
                            ParentFilter.Children.Add(new YougleFilter(_SearchText.Value, "\t" + HttpUtility.UrlEncode(_SearchText.Value)));
                            // must add it to the UI too else it won't update it ...
                            ((YougleSubFilter)SubFilters.Options[indx - 1]).Values.Options.Insert(((YougleSubFilter)SubFilters.Options[indx - 1]).Values.ChosenIndex + 1, new YougleFilterValue(_SearchText.Value, 0));
                        } else {
                            // insert the new element before the search filter
                            ParentFilter.Children.Add(new YougleFilter(_SearchText.Value, SrchFilter.Data + "\t" + HttpUtility.UrlEncode(_SearchText.Value)));
                            ((YougleSubFilter)SubFilters.Options[indx - 1]).Values.Options.Insert(((YougleSubFilter)SubFilters.Options[indx - 1]).Values.ChosenIndex + 1, new YougleFilterValue(_SearchText.Value, 0));
                        }
                    }
                }
                // AutoLoad false marks the fetch as started by the user rather than by the
                // automatic load at startup.
                _AutoLoad = false;
                FirePropertyChanged("AutoLoad");
                // The typed text is URL-encoded and added as the last tab-separated term; for
                // example "red car" is added as "red+car".
                ActiveProvider.Query = Search+"\t"+HttpUtility.UrlEncode(_SearchText.Value); 
                StartNewPage();
                return;
            }
            
            // Final Step
            // Set the query and do the initial search
            
            _AutoLoad = false;
            FirePropertyChanged("AutoLoad");
            // A leaf choice ends the path: its tab-joined Data becomes the query and the list
            // restarts at page 1.
            ActiveProvider.Query = Search;
            StartNewPage();
        }
        //----------------------------------------------------------------------
        private void SubFilterChosenChanged(object sender, EventArgs e){
            // Whenever the slot selection moves, every slot after it is reset to a single "none"
            // value so stale deeper choices disappear.
            int Indx = _SubFilters.ChosenIndex;
            for (int i=_SubFilters.Options.Count-1; i>Indx; i--) {
                YougleSubFilter Filter = (YougleSubFilter)_SubFilters.Options[i];
                Filter.Name = "empty";
                Filter._Values.Options.Clear();
                Filter._Values.Options.Add("none");                
            }
        }
        //----------------------------------------------------------------------
        public void Reset(){
            // Called before each new query so the next fetch starts at page 1 and the list can
            // grow again.
            Page = 1;
            LastPage = false;
        }
        //----------------------------------------------------------------------
        public void LoadNext(){
            // Check if we are already loading a new version ...
            if (LoadingThread == null){
                LoadPage();
            }
        }
        //----------------------------------------------------------------------
        public void LoadMoreOptions(){
            // Check if we are already loading a new version ...
            if (OptionLoadingThread == null){
                LoadOptions();
            }
        }
        //----------------------------------------------------------------------
        private string Cleanup(string S){
            // Turns text from a source into plain text. Null gives an empty string; &amp; and
            // &quot; are decoded, tags are removed, and the rest is HTML-decoded. For example "a
            // &lt;b&gt; <i>c</i>" loses the "<i>" and "</i>" tags and then decodes to "a <b> c".
            if (S == null) {
                return "";
            }
            string ST = S.Replace("&amp;", "&");
            ST = ST.Replace("&quot;", "\"");
            int x = ST.IndexOf("<");
            while (x >= 0) {
                int y = ST.Substring(x).IndexOf(">");
                if (y == -1) {
                    break; // a lone '<' is text, not a tag
                }
                // Removes from the '<' through the next '>', and the search starts again from the
                // beginning of the shortened string.
                ST = ST.Remove(x, y + 1);
                x = ST.IndexOf("<");
            }
            ST = System.Web.HttpUtility.HtmlDecode(ST);
            return ST;
        }

        // Threading //********************************************************
        private void LoadingFunction(){
            // Runs on LoadingThread; the fetched media stays in ActiveProvider.Movies, which
            // DoneLoading copies into the list on the UI thread.
            if (Page == 1) {
                // The first one sometimes gets blocked by not waiting until the source is properly loaded - so give it a pause at the start ...
                Thread.Sleep(1500); // mSec
            }
            // Without an opened source there is nothing to fetch, so the list is marked as
            // finished.
            if(ActiveProvider == null) {
                LastPage = true;
                Application.DeferredInvoke(DoneLoading);
                return;
            }
            if (ActiveProvider.Movies == null) {
                return;
            }
            bool Success = false;
            try {
                // Exceptions from the source are swallowed and count as a failed fetch, which
                // marks the last page below.
                Success = ActiveProvider.GetMedia(Page);
            } catch {
            }
            // The page number advances even after a failure, which is how DoneLoading tells a
            // first page (Page now 2) from a later one.
            Page++;

            // Names and descriptions are cleaned in place before DoneLoading wraps the items for
            // display.
            foreach (YougleMovie M in ActiveProvider.Movies) {
                M.Name = Cleanup(M.Name);
                M.Description = Cleanup(M.Description);
            }

            // An empty result or a failed fetch ends paging and tells the user.
            if (ActiveProvider.Movies.Count == 0 || !Success) {
                _Feed.Message("No More Results");
                LastPage = true;
            }

            // The list is always updated on the UI thread, never from this worker.
            Application.DeferredInvoke(DoneLoading);
        }
        //----------------------------------------------------------------------
        private void OptLoadingFunction(){
            if(ActiveProvider == null) {
                Application.DeferredInvoke(DoneLoading);
            }
        }
        //----------------------------------------------------------------------
        private void DoneLoading(object ob){
            // Page 2 here means the first page of a query has just arrived, so the old list or
            // placeholder is replaced; on later pages the items are appended.
            if(ActiveProvider == null) {
                return ;
            }
            if(Page == 2) {
                _Movies.Options.Clear();
            }
            int Chosen = _Movies.ChosenIndex;
            foreach (YougleMovie M in ActiveProvider.Movies) {
                _Movies.Options.Add(new YougleMovieObject(M));
            }
            FirePropertyChanged("Movies");
            // After the first page of a query, ResetSelection is fired to move the selection back
            // to the start of the new list unless FirstLoad is set.
            if(Page == 2) {
                if (!FirstLoad) {
                    ResetSelection.Invoke();
                } else {
                    FirstLoad = false;
                }
            }
            if (LoadingFeedback != null) {
                LoadingFeedback.Done();
            }
            LoadingFeedback = null;
            // Clearing the thread reference is what lets LoadNext start the following page.
            LoadingThread = null; // Mark that the loading thread has ended
            FirePropertyChanged("IsLoading");
        }
        //----------------------------------------------------------------------
        private void OptDoneLoading(object ob){
            if(ActiveProvider == null) {
                return ;
            }
            int Chosen = (int)ob;
            OptionLoadingThread = null;
        }
        //----------------------------------------------------------------------
        private void LoadPage() {
            // Any fetch in flight is aborted first so a stale fetch cannot add its results after
            // the new query.
            if (LoadingThread != null) {
                if (LoadingFeedback != null) {
                    LoadingFeedback.Done();
                }
                LoadingFeedback = null;
                LoadingThread.Abort();
                LoadingThread = null;
            }
            // The new indicator is closed by DoneLoading or by the next cancel.
            LoadingFeedback = _Feed.Working("Downloading List");
            LoadingThread = new Thread(new ThreadStart(LoadingFunction));
            LoadingThread.Start();
            FirePropertyChanged("IsLoading");
        }
        //----------------------------------------------------------------------
        private void LoadOptions(){
            // Aborts a previous options thread and closes the shared LoadingFeedback indicator
            // before starting a new one.
            if (OptionLoadingThread != null){
                if (LoadingFeedback != null) {
                    LoadingFeedback.Done();
                }
                LoadingFeedback = null;
                OptionLoadingThread.Abort();
                OptionLoadingThread = null;
            }
            OptionLoadingThread = new Thread(new ThreadStart(OptLoadingFunction));
            OptionLoadingThread.Start();
        }

        
        //----------------------------------------------------------------------
        private void LoadSource (string FileName) {
            // Loads an assembly from the given path and creates every public class whose direct
            // base type is named YougleSource through its parameterless constructor, keeping only
            // instances whose Valid returns true. Load errors are written to the log, and a bad
            // path loads nothing.
            try {
                try {
                    Assembly sourceAssembly = Assembly.LoadFile(FileName);
                    foreach (System.Type sourceType in sourceAssembly.GetTypes()) {
                        // Matching is on the direct base type's name, so a class that derives from
                        // a subclass of YougleSource is not picked up.
                        if (sourceType.IsClass && !sourceType.IsNotPublic && sourceType.BaseType.Name == "YougleSource") {
                            YougleSource Src = (YougleSource)Activator.CreateInstance(sourceType);
                            if (Src.Valid()) {
                                Sources.Add(Src);
                            }
                        }
                    }
                }
                catch (Exception Ex) {
                    LogFile.WriteLine("Could Not Open Assembly: " + FileName + " Due To Exception '" + Ex.Message + "'.");
                }
            } catch (Exception) {
            }
        }
        //----------------------------------------------------------------------
        private string GetFileNameFromSourceName(string SourceName) {
            // Finds the catalogue entry with exactly this name and returns the end of its file
            // attribute starting at the last separator, which keeps the separator: for example
            // "/files/Src.dll" gives "/Src.dll". Returns an empty string when no entry matches.
            XmlNodeList Names = FullSourceList.GetElementsByTagName("source");
            foreach (XmlNode nn in Names) {
                if (nn.Attributes["name"].Value == SourceName) {
                    string FName = nn.Attributes["file"].Value;
                    int po = FName.LastIndexOf("/");
                    int po2 = FName.LastIndexOf("\\");
                    if (po < po2) {
                        po = po2;
                    }
                    FName = FName.Substring(po);
                    return FName;
                }
            }
            return "";
        }
        //----------------------------------------------------------------------
        private void LoadSources(){
            // Load the sources specified in the Sources directory
            string Dir;
            // Makes sure the Sources and Incoming folders exist under the application data folder
            // before listing them; StartYougle and the update code rely on both.
            Dir = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            Dir += "\\IxsaTo";
            if (!System.IO.Directory.Exists(Dir)) {
                System.IO.Directory.CreateDirectory(Dir);
            }
            Dir += "\\Yougle Vista";
            if (!System.IO.Directory.Exists(Dir)) {
                System.IO.Directory.CreateDirectory(Dir);
            }
            Dir += "\\Sources";
            if (!System.IO.Directory.Exists(Dir)) {
                System.IO.Directory.CreateDirectory(Dir);
            }
            Dir += "\\";

            // Make sure the incoming folder exists too
            string Path = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            Path += "\\IxsaTo";
            if (!System.IO.Directory.Exists(Path)) {
                System.IO.Directory.CreateDirectory(Path);
            }
            Path += "\\Yougle Vista";
            if (!System.IO.Directory.Exists(Path)) {
                System.IO.Directory.CreateDirectory(Path);
            }
            Path += "\\Incoming";
            if (!System.IO.Directory.Exists(Path)) {
                System.IO.Directory.CreateDirectory(Path);
            }
            // Delete the sources marked for deletion - load all the others
            string[] Extras = Directory.GetFiles(Dir);
            // Every file whose name contains ".dll" is either removed or loaded. If a marker file
            // named the same plus ".del" exists, the marker, the assembly and the matching version
            // file are deleted; for example "Foo.dll" with "Foo.dll.del" also removes
            // "Foo.version". Otherwise the assembly is loaded.
            for (int i = 0; i < Extras.Length; i++) {
                if (Extras[i].ToLower().IndexOf(".dll") != -1) {
                    string DelFile = Extras[i] + ".del";
                    if (File.Exists(DelFile)) {
                        File.Delete(DelFile);
                        File.Delete(Extras[i]);
                        int Pos = Extras[i].ToLower().IndexOf(".dll");
                        string Sourcename = Extras[i].Substring(0, Pos) + ".version";
                        if (File.Exists(Sourcename)) {
                            File.Delete(Sourcename);
                        }
                    } else {
                        LoadSource(Extras[i]);
                    }
                }
            }

            // Sources are sorted with their own comparison, which fixes the order in which they
            // are listed and saved.
            Sources.Sort();
        }
        //----------------------------------------------------------------------
        private void LoadFilteredSources(){
            ArrayListDataSet SourceList = new ArrayListDataSet();
            // The settings page shows toggle entries instead of sources; each label describes the
            // current state, and choosing it in LoadNewSource switches to the other state.
            if (_SourceType == 4) {
                // settings
                if (!ShowAdult) {
                    SourceList.Add(new YougleSourceObject(new DownloadSource("Filtered Sources", "Do not show sources with adult content (press 'enter' to toggle)", "resx://YougleVista/YougleVista.Resources/NoAdult", "G")));
                } else {
                    SourceList.Add(new YougleSourceObject(new DownloadSource("Unfiltered Sources", "Show all sources with adult content (press 'enter' to toggle)", "resx://YougleVista/YougleVista.Resources/YesAdult", "G")));
                }
                switch (FLVPlaybackMethod) {
                    case 0:
                        SourceList.Add(new YougleSourceObject(new DownloadSource("'Native' Flash Video", "Show Adobe Flash video using normal methods (press 'enter' to toggle)", "resx://YougleVista/YougleVista.Resources/FlashNormal", "G")));
                        break;
                    case 1:
                        SourceList.Add(new YougleSourceObject(new DownloadSource("Embedded Flash Video", "Show Adobe Flash video using an external window (press 'enter' to toggle)", "resx://YougleVista/YougleVista.Resources/FlashWindow", "G")));
                        break;
                }
                _Providers.Options = SourceList;
                FirePropertyChanged("Providers");
                return;
            }
            foreach (YougleSource Source in Sources) {
                // The same rating rules as the online catalogue: adult sources need ShowAdult, and
                // inside the host the children, teen and mature ratings map to 4, 5 and 6 and must
                // not exceed the parental level.
                if (Source._Rating == YougleSourceRating.adult && ShowAdult == false) {
                    continue;
                }
                if ((AddInHost.Current != null) && (ShowAdult == false)) {
                    // Calculate the rating based on the whole .NET 'environment' settings
                    int RatingSetting = 0;
                    switch (Source._Rating) {
                        case YougleSourceRating.children: RatingSetting = 4; break;
                        case YougleSourceRating.teen: RatingSetting = 5; break;
                        case YougleSourceRating.mature: RatingSetting = 6; break;
                    }
                    if (RatingSetting > ParentalControlLevel) {
                        continue; // disallowed by environment
                    }
                }
                // Each source is shown only under the media type it declares.
                if (_SourceType == 0 && Source._Type == YougleSourceType.video) {
                    SourceList.Add(new YougleSourceObject(Source));
                }
                if (_SourceType == 1 && Source._Type == YougleSourceType.audio) {
                    SourceList.Add(new YougleSourceObject(Source));
                }
                if (_SourceType == 2 && Source._Type == YougleSourceType.picture) {
                    SourceList.Add(new YougleSourceObject(Source));
                }
                if (_SourceType == 3 && Source._Type == YougleSourceType.animation) {
                    SourceList.Add(new YougleSourceObject(Source));
                }
            }
            // Always appended last, so the list always has at least one entry and the choice on
            // the next line never finds it empty.
            SourceList.Add(new YougleSourceObject(new DownloadSource("Get More Sources", "Download other sources from IxsaTo and 3rd party developers", "resx://YougleVista/YougleVista.Resources/Add", "G")));
            // Every rebuild of the source list also writes the settings file, which stores the
            // playback mode, saved filters and source settings.
            SaveDownloadFolders();
            _Providers.Options = SourceList;
            _Providers.Chosen = SourceList[0];
        }
        //----------------------------------------------------------------------
        public void DownloadMovie(YougleMovieObject Obj){
            // When the UserDonated registry value is set, the folder picker is shown and the
            // download waits for DownloadTo; otherwise the item goes straight to the download
            // threads.
            string Val = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\IxsaTo\Yougle Vista", "UserDonated", "");
            if (Val != null) {
                if (Val != "") {
                    _HideInterface = true;
                    FirePropertyChanged("HideInterface");
                    _ShowDownloadOptions = true;
                    FirePropertyChanged("ShowDownloadOptions");
                    return;
                }
            }
            ToDownload = Obj;
            // Sources without download capability are refused, except picture sources, which
            // DownloadFunction saves directly.
            if (ActiveProvider.CanDo(YougleSourceCaps.downloads) == false && ActiveProvider._Type != YougleSourceType.picture) {
                _Feed.Error("Not Possible From "+ActiveProvider.Name);
                return; // This source is not capable of downloading :(
            }
            _Feed.Download("Queued for Download");
            StartVideoDownload();
        }
        //----------------------------------------------------------------------
        public void DownloadFile(string From, string To){
        }
        //----------------------------------------------------------------------
        public void ErrorMessage(string Err){
            _Feed.Error(Err);
        }
        //----------------------------------------------------------------------
        private void DownloadQueueFunction() {
            // called when the YougleDownloader is running
            String res = ToDownload.GetSuggestedFile(1);
            if (res == "") {
                ErrorMessage("Video Not Found");
                return;
            }

            // The target is a Videos folder beside the user's Pictures folder, then its Yougle
            // subfolder, then the chosen category unless "[None]" is chosen; each level is created
            // when missing.
            string Path = System.Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + @"\..\Videos";
            if (!System.IO.Directory.Exists(Path)) {
                System.IO.Directory.CreateDirectory(Path);
            }
            Path +="\\Yougle";
            if (!System.IO.Directory.Exists(Path)) {
                System.IO.Directory.CreateDirectory(Path);
            }
            if ((string)DownloadFolders.Chosen != "[None]") {
                Path +="\\"+((string) DownloadFolders.Chosen);
            }
            if (!System.IO.Directory.Exists(Path)) {
                System.IO.Directory.CreateDirectory(Path);
            }
            // The file name is the item name, a dash and the provider name, passed through
            // MakeValidPath before queueing.
            Path += @"\" + ToDownload.Name + " - " + ActiveProvider._Name;
            Path = YougleMovieObject.MakeValidPath(Path);
            if (DLQueue.StartDownload(res, Path)==false) {
                _Feed.Download("Download Failed");
            }
            return;
        }
        //----------------------------------------------------------------------
        // Threaded function to Start the download ...
        private void DownloadFunction(){
            // called when the YougleDownloader is not running
            string res = "";

            // Picture sources save the chosen list item directly and finish without using the
            // queue.
            if (ActiveProvider._Type == YougleSourceType.picture) {
                // this is a picture - currently on one ...
                ((YougleMovieObject)_Movies.Chosen).Save();
                _Feed.Download("Download Complete");
                _Feed.DownloadComplete();
                DLThread = null;
                return;
            }

            // It's a video ...
            res = ToDownload.GetSuggestedFile(1);

            if (res == "") {
                ErrorMessage("Video Not Found");
                DLThread = null;
                return;
            }

            string Path = System.Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + @"\..\Videos";
            if (!System.IO.Directory.Exists(Path)) {
                System.IO.Directory.CreateDirectory(Path);
            }
            Path +="\\Yougle";
            if (!System.IO.Directory.Exists(Path)) {
                System.IO.Directory.CreateDirectory(Path);
            }
            if ((string)DownloadFolders.Chosen != "[None]") {
                Path +="\\"+((string) DownloadFolders.Chosen);
            }
            if (!System.IO.Directory.Exists(Path)) {
                System.IO.Directory.CreateDirectory(Path);
            }

            // Silently download the video ....
            if (ToDownload.Description == "The latest version of Yougle") {
                Path = Path + @"\" + ToDownload.Name;
            } else {
                Path = Path + @"\" + ToDownload.Name + " - " + ActiveProvider._Name;
            }
            Path = YougleMovieObject.MakeValidPath(Path);

            double LastReceived = 0;
            bool Done = false;
            Log("Download Thread Online");
            string sNewData = "";
            try {
                Log("Starting Download of " + res);
                if (DLQueue.StartDownload(res, Path)) {
                    // Polls the queue every 2 seconds until it returns no message. The parsed
                    // State is treated as progress, and a value that drops below the previous one
                    // is taken as one file finished and another started; for example 40, 90, 10
                    // offers to play the file recorded before the drop.
                    while (!Done) {
                        Thread.Sleep(2000); // 2 second pause

                        YougleDownloaderMessage NewMessage = DLQueue.GetDownloadStatus();

                        if (NewMessage == null) {
                            break;
                        }

                        double State = 0;
                        try {
                            string StateText = NewMessage.State;
                            // An unparsable state is logged and counts as 0 for this poll.
                            State = double.Parse(StateText);
                        } catch (Exception Ex) {
                            Trace.WriteLine(Ex.Message);
                            Log("   Check Failed " + Ex.Message);
                        }

                        // The destination of the first message after a reset is kept as the file
                        // to offer for playback.
                        if (sNewData == "") {
                            sNewData = NewMessage.Destination;
                        }

                        if (State < LastReceived) {
                            string P = sNewData;
                            int p = P.LastIndexOf("\\");
                            if (p != -1) {
                                P = P.Substring(p);
                            }
                            if (AddInHost.Current != null) {
                                if (AddInHost.Current.MediaCenterEnvironment.Dialog("'" + P + "' is ready to play. Would you like to play it now?", "Play New Download?", DialogButtons.Yes | DialogButtons.No, 4000, true) == DialogResult.Yes) {
                                    AddInHost.Current.MediaCenterEnvironment.PlayMedia(MediaType.Video, sNewData, false);
                                    AddInHost.Current.MediaCenterEnvironment.MediaExperience.GoToFullScreen();
                                }
                            }
                            sNewData = ""; // master completer will activate the player
                        }
                        LastReceived = State;
                        _Feed.SetCompletion(State);
                    }
                    Log("Done");
                    _Feed.Download("Download Complete");
                    _Feed.DownloadComplete();
                    string Filename2 = sNewData;
                    // strip out the folder and list it
                    int pp = Filename2.LastIndexOf("\\");
                    if (pp != -1) {
                        Filename2 = Filename2.Substring(pp + 1);
                    }
                    if (AddInHost.Current != null) {
                        if (AddInHost.Current.MediaCenterEnvironment.Dialog("'" + Filename2 + "' is ready to play. Would you like to play it now?", "Play New Download?", DialogButtons.Yes | DialogButtons.No, 4000, true) == DialogResult.Yes) {
                            AddInHost.Current.MediaCenterEnvironment.PlayMedia(MediaType.Video, sNewData, false);
                            AddInHost.Current.MediaCenterEnvironment.MediaExperience.GoToFullScreen();
                        }
                    }
                    DLThread = null;
                    // The finish is handed back to the UI thread, which clears DLThread again.
                    Application.DeferredInvoke(DownloadFinished);
                    return;
                } else {
                    Log("Nothing Happened - Adding the Download Failed.");
                    _Feed.Error("Download Failed");
                }
            } catch (Exception Ex) {
                Trace.WriteLine(Ex.Message);
                Log("Download Failed: " + Ex.Message);
                _Feed.Error("Download Failed");
            }
            DLThread = null;
            ShowError("Unable To Download");
        }
        //----------------------------------------------------------------------
        // Call this function to start downloading the movie ...
        public void StartVideoDownload(){
            Log("Starting Video Download...");
            // Only one tracked download thread runs at a time; further requests go through
            // DownloadQueueFunction, which only queues them.
            if (DLThread == null) {
                DLThread = new Thread(new ThreadStart(DownloadFunction));
                DLThread.Start();
            } else {
                Thread DLQueueThread = new Thread(new ThreadStart(DownloadQueueFunction));
                DLQueueThread.Start();
            }
        }
        //----------------------------------------------------------------------
        private void UpdateProgress(object ob){
        }
        //----------------------------------------------------------------------
        // Called when the download is a success
        private void DownloadFinished(object ob){
            DLThread = null;
        }
        //----------------------------------------------------------------------
        private void ShowError(object ob){
        }
        //----------------------------------------------------------------------
        public void DownloadASource(object nme){
            // Runs on SourceDownloadThread with a source name. It downloads that catalogue entry
            // into Incoming, writes its version file into Sources, then copies the assembly into
            // Sources and asks the UI thread to load it.
            string nm = (String)nme;
            XmlNodeList Names = FullSourceList.GetElementsByTagName("source");
            foreach (XmlNode nn in Names) {
                try {
                    if (nn.Attributes["name"].Value == nm) {
                        byte[] Buffer = new byte[1024];
                        string URL = "http://www.ixsato.example"+nn.Attributes["file"].Value;
                        int pos = URL.LastIndexOf('/');
                        int pos2 = URL.LastIndexOf('\\');
                        if (pos2 > pos) {
                            pos = pos2;
                        }
                        string FileName = URL.Substring(pos + 1);
                        // copy down to the incoming directory
                        string Path = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                        Path += "\\IxsaTo\\Yougle Vista";
                        string URLPath = Path + @"\Incoming\";
                        string RealPath = Path + @"\Sources\";
                        if (!Directory.Exists(RealPath)) {
                            Directory.CreateDirectory(RealPath);
                        }
                        if (!Directory.Exists(URLPath)) {
                            Directory.CreateDirectory(URLPath);
                        }
                        RealPath += FileName;
                        URLPath += FileName;
                        URL = URL.Replace("\\", "/");
                        if (File.Exists(URLPath)) {
                            File.Delete(URLPath);
                        }
                        HttpWebRequest q = (HttpWebRequest)WebRequest.Create(URL);
                        HttpWebResponse resp = (HttpWebResponse)q.GetResponse();
                        Stream dd = resp.GetResponseStream();
                        Stream fs = File.Create(URLPath);
                        Exception Broken = null;
                        try {
                            int temp = 1;
                            while (temp > 0) {
                                temp = dd.Read(Buffer, 0, 1024);
                                if (temp > 0) {
                                    fs.Write(Buffer, 0, temp);
                                }
                            }
                        } catch (Exception ex) {
                            Broken = ex;
                        }
                        fs.Flush();
                        fs.Close();
                        dd.Close();
                        // A failed copy deletes the partial file and rethrows to the outer catch,
                        // which shows the error and reports an empty path back to the UI thread.
                        if (Broken != null) {
                            // a partial source is neither installed nor recorded
                            File.Delete(URLPath);
                            throw Broken;
                        }

                        // write the version number ....              
                        try {
                            int posp = RealPath.LastIndexOf("\\");
                            // The version file is named after the source name, not the file name,
                            // matching what UpdateSources looks for.
                            string VerFile = RealPath.Substring(0, posp + 1)+nm+".version";
                            TextWriter VW = File.CreateText(VerFile);
                            VW.WriteLine(nn.Attributes["version"].Value);
                            VW.Close();
                        }
                        catch {
                        }
                        try {
                            // If the copy into Sources fails, the file stays in Incoming and
                            // StartYougle moves it at the next start, as the dialog tells the
                            // user.
                            File.Copy(URLPath, RealPath);
                            File.Delete(URLPath);
                        } catch {
                            AddInHost.Current.MediaCenterEnvironment.Dialog("Could not install your new source - it will appear when you next restart Yougle Vista", "Error Installing", DialogButtons.Ok, 2000, false);
                        }
                        Application.DeferredInvoke(DoneDownloadingSource, RealPath);
                        // Only the first catalogue entry with this name is installed.
                        break;
                    }
                } catch (Exception ex) {
                    if (AddInHost.Current != null) {
                        AddInHost.Current.MediaCenterEnvironment.Dialog("Could Not Download Source - " + ex.Message, "Error Downloading", DialogButtons.Ok, 2000, false);
                    }
                    Application.DeferredInvoke(DoneDownloadingSource, "");
                }
            }
        }
        //----------------------------------------------------------------------
        private void DoneDownloadingSource(object data){
            // Loads the new assembly on the UI thread, marks the download as finished and rebuilds
            // the source list so the new source appears.
            LoadSource((string)data);
            SourceDownloadThread = null;
            LoadFilteredSources();
        }
        //----------------------------------------------------------------------
        private void PinResponse(bool Correct){
            // A correct PIN lifts the rating limit and shows adult sources; a wrong one changes
            // nothing.
            if (Correct) {
                ParentalControlLevel = 9999;
                ShowAdult = true;
                LoadFilteredSources();
            }
        }
        //----------------------------------------------------------------------
        public void LoadNewSource(){
            // Acts on the chosen provider entry. Settings entries, "Get More Sources", "Back To
            // Installed Sources" and catalogue entries are handled here and then ActiveProvider is
            // set back to null; only a real installed source is started on a worker thread.
            _InitialLoad = false;
            FirePropertyChanged("InitialLoad");

            ActiveProvider = ((YougleSourceObject)Providers.Chosen).Src;
            if (_SourceType == 4) {
                switch (ActiveProvider.Name) {
                    // The "Filtered Sources" entry is shown while adult content is hidden;
                    // choosing it unlocks adult content, asking for the PIN when a parental limit
                    // applies.
                    case "Filtered Sources":
                        // This is MCE specific - porting this to user mode .NET will require another test here ..
                        if (AddInHost.Current != null) {
                            if (ParentalControlLevel != 9999) {
                                // This source isn't visible - all settings are less restrictive than G - but MCE is stopping the request
                                AddInHost.Current.MediaCenterEnvironment.ParentalControls.PromptForPin(new ParentalPromptCompletedCallback(this.PinResponse));
                            } else {
                                ShowAdult = true;
                            }
                        } else { // not in MCE - we are stndalone ... always show the adult stuff ...
                            ShowAdult = true;
                        }
                        break;
                    case "Unfiltered Sources":
                        ShowAdult = false;
                        break;
                    // Choosing the label of the current mode switches to the other one: the native
                    // entry shows while the mode is 0, so choosing it sets 1.
                    case "'Native' Flash Video":
                        FLVPlaybackMethod = 1;
                        break;
                    case "Embedded Flash Video":
                        FLVPlaybackMethod = 0;
                        break;
                }
                // Rebuilds the settings entries so their labels reflect the new state.
                LoadFilteredSources();
                ActiveProvider = null;
                return;
            }
            if (ActiveProvider._Name == "Get More Sources") {
                // The catalogue is not opened while an update check or a source download is still
                // running.
                if (UpdateThread != null) {
                    if (AddInHost.Current != null) {
                        AddInHost.Current.MediaCenterEnvironment.Dialog("Yougle Vista is updating your sources. Please wait a few moments for this process to finish.", "Updating Sources", DialogButtons.Ok, 5000, true);
                    }
                    return ;
                }
                if (SourceDownloadThread != null || ((YougleSourceObject)Providers.Chosen).Maintenance) {
                    if (AddInHost.Current != null) {
                        AddInHost.Current.MediaCenterEnvironment.Dialog("You are already downloading a new source. Please wait until the download is complete to add another.", "Already Downloading", DialogButtons.Ok, 5000, true);
                    }
                    return ;
                }
                // Switches the list to the online catalogue through the Downloadable setter.
                Downloadable = true;
                // This is the 'get more sources' model
                ActiveProvider = null;
                return ;
            }
            if (ActiveProvider._Name == "Back To Installed Sources") {
                Downloadable = false;
                ActiveProvider = null;
                return ;
            }
            // While the catalogue is shown, choosing any entry other than the back entry downloads
            // that source on its own thread and returns the list to installed sources.
            if (Downloadable) {
                Downloadable = false;
                // This is the 'get more sources' option ...
                SourceDownloadThread = new Thread(new ParameterizedThreadStart(this.DownloadASource));
                SourceDownloadThread.Start(ActiveProvider.Name);
                ActiveProvider = null;
                return ;
            }

            // Some sources might be disabled - lets check - but only for downloadable sources ...
            if(((YougleSourceObject)Providers.Chosen).Maintenance){
                ActiveProvider = null;
                if (AddInHost.Current != null) {
                    AddInHost.Current.MediaCenterEnvironment.Dialog("This source is being updated. Please wait another few seconds and try again.", "Update in Progress", DialogButtons.Ok, 5000, true);
                }
                return ;
            }
            // Opening a source loads it on a worker thread through StartSource.
            StartupThread = new Thread(new ThreadStart(StartSource));
            StartupThread.Start();
        }
        //----------------------------------------------------------------------
        // Loads the settings for a given source ... in a complex case ... make sure the correct folows are exspaned etc
        private void LoadSettings() {
            // For all the settings in the Settings class - load the last saved value ...
            YougleFilter Settings = null;
            // Settings live under the top-level filter whose Data is "^". For each setting child,
            // the stored value is looked up by its Data with the first option's Data as the
            // default, and the option with that Data is marked Selected; for example key "quality"
            // with options "low" and "high" and nothing stored marks "low".
            foreach (YougleFilter Fltr in ActiveProvider.Filters) {
                if (Fltr.Data == "^") {
                    Settings = Fltr;
                    break;
                }
            }
            if (Settings == null) {
                return;
            }
            foreach (YougleFilter Fltr in Settings.Children) {
                string Val = ActiveProvider.GetSetting(Fltr.Data, Fltr.Children[0].Data);
                foreach (YougleFilter VF in Fltr.Children) {
                    if (VF.Data == Val) {
                        VF.Selected = true;
                    }
                }
            }
        }
        //----------------------------------------------------------------------
        // Sets all the selections that have been saved for a given source ... in a complex case ... make sure the correct folows are exspaned etc
        private void LoadSavedFilters(YougleFilter Fltr, string WorkingPath) {
            // Walks the filter tree recursively, carrying the path of names above the current
            // filter separated by "|". A saved entry belongs here when "|" plus its Filter equals
            // that path plus "|" plus this filter's name: at the top, Filter "Music" matches
            // filter Music; one level down, "Music|Genres" matches Genres under Music.
            string p = WorkingPath; // copy it only
            if (SavedFilters.Count == 0) {
                return;
            }
            if (Fltr != null) {
                int OpenPosition = 0;
                // Saved entries are inserted after a leading Text Entry child, so the text field
                // stays first and saved entries follow in order.
                if (Fltr.Children[0].ChildType == "Text Entry") {
                    OpenPosition++;
                }
                foreach (SavedFilter SvFilter in SavedFilters) {
                    if (SvFilter.Source == ActiveProvider._Name && ("|" + SvFilter.Filter) == (p + "|" + Fltr.Name)) {
                        // Add it ..
                        YougleFilter YF = new YougleFilter(SvFilter.Text, SvFilter.Value);
                        // Loaded makes SubFilterClick show the entry with Status 1 as a saved one.
                        YF.Loaded = true;
                        Fltr.Children.Insert(OpenPosition, YF);
                        OpenPosition++;
                    }
                }
                // For each of the subfilters ....
                foreach (YougleFilter YF in Fltr.Children) {
                    // Only filters with children are descended, which also means Children[0]
                    // exists on the next call.
                    if (YF.Children.Count > 0) {
                        LoadSavedFilters(YF, p + "|" + Fltr.Name);
                    }
                }
            } else {
                // For each of the subfilters ....
                foreach (YougleFilter YF in ActiveProvider.Filters) {
                    if (YF.Children.Count > 0) {
                        LoadSavedFilters(YF, "");
                    }
                }
            }
        }
        //----------------------------------------------------------------------
        private void _SubFilters_ChosenChanged(object sender, EventArgs e){
        }
        //----------------------------------------------------------------------
        private void _MainFilterList_ChosenChanged(object sender, EventArgs e){
            LoadSortOptions();
        }
        //----------------------------------------------------------------------
        public void Close() {
            AddInHost.Current.ApplicationContext.CloseApplication();
        }
        //----------------------------------------------------------------------
        public int SwitchDownloader() {
            // Returns 1 when the queue reports that the downloader is running after the switch,
            // otherwise 2.
            bool Running = DLQueue.SwitchApplication();
            if (Running) {
                return 1;
            } else {
                return 2;
            }
        }
        //----------------------------------------------------------------------
        public void TextEntryDone(){
            System.Diagnostics.Trace.WriteLine("## TEXT ENTRY DONE");
            // After a letter is typed, the next submit events are swallowed until the counter
            // reaches 0, so six submits follow AddSearchLetter before one runs the search.
            if (IgnoreSubmit > 0) {
                IgnoreSubmit --;
                return;
            }
            SubFilterClick();
        }
        //----------------------------------------------------------------------
        public void ShowTextEntry(){
            _ShowSearchBar = true;
            FirePropertyChanged("ShowSearchBar");
        }
        //----------------------------------------------------------------------
        public void HideTextEntry(){
            _ShowSearchBar = false;
            FirePropertyChanged("ShowSearchBar");
        }
        //----------------------------------------------------------------------
        public void AddSearchLetter(string Letter){
            System.Diagnostics.Trace.WriteLine("## ADDING SEARCH LETTER");
            // The on-screen keyboard sends the token SPACE for a space character.
            if (Letter == "SPACE") {
                Letter = " ";
            }
            SearchText.Value += Letter;
            FirePropertyChanged("SearchText");
            IgnoreSubmit = 6;
        }
        //----------------------------------------------------------------------
        public void RemoveSearchLetter(){
            if (SearchText.Value.Length == 0) {
                return;
            }
            SearchText.Value = SearchText.Value.Substring(0, SearchText.Value.Length - 1);
            FirePropertyChanged("SearchText");
        }
        //----------------------------------------------------------------------
        public void CategorySet(){
            // Scroll back to the first element in the list ...

            _ResetSelection.Invoke();
        }
        //----------------------------------------------------------------------
        public void OptionSet(){
            _Refocus.Invoke();
        }
        //----------------------------------------------------------------------
        public void ChangeSourceType(int direction){
            // Steps through the media types and wraps at both ends: 4 plus 1 becomes 0 and 0 minus
            // 1 becomes 4.
            _SourceType += direction;
            if (SourceType < 0) {
                _SourceType = 4;
            }
            if (SourceType > 4) {
                _SourceType = 0;
            }
            // Reload the Source List ...
            FirePropertyChanged("SourceType");
            LoadFilteredSources();
            FirePropertyChanged("Providers");
        }

        //----------------------------------------------------------------------
        public void RemoveSource(){
            // Toggles a ".del" marker next to the chosen source's assembly: an existing marker is
            // deleted, which cancels the removal; otherwise, after confirmation inside the host,
            // the marker is created and LoadSources deletes the source at the next start.
            if (SourceType != 4) {
                // Delete this Source
                string Path = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                Path += "\\IxsaTo\\Yougle Vista\\Sources\\" + GetFileNameFromSourceName(((YougleSourceObject)Providers.Chosen).Name) + ".del";
                if (File.Exists(Path)) {
                    File.Delete(Path);
                    if (AddInHost.Current != null) {
                        AddInHost.Current.MediaCenterEnvironment.Dialog("The " + ((YougleSourceObject)Providers.Chosen).Name + " source will not be delete", "Deletion Cancelled", DialogButtons.Ok, 3000, true);
                    }
                    return;
                }
                bool DoKill = false;
                if (AddInHost.Current != null) {
                    if(AddInHost.Current.MediaCenterEnvironment.Dialog("Are you sure you want to remove this source (it will be removed when you restart Yougle Vista)?", "Remove Source?", DialogButtons.Yes | DialogButtons.No, 5000, true) == DialogResult.Yes){
                        DoKill = true;
                    }
                }else {
                    // On a PC .NET App - silently kill ...
                    DoKill = true;
                }
                if (DoKill) {
                    TextWriter FF = File.CreateText(Path);
                    FF.WriteLine("Kill Me!");
                    FF.Flush();
                    FF.Close();
                }
            }
        }
        //----------------------------------------------------------------------
        public void AddDownloadDirLetter(string Letter){
            if (Letter == "SPACE") {
                Letter = " ";
            }
            DownloadToText.Value += Letter;
            FirePropertyChanged("DownloadToText");
            // Swallows one following submit, so the first submit after a letter does not act.
            IgnoreSubmit = 1;
        }
        //----------------------------------------------------------------------
        public void RemoveDownloadDirLetter(){
            if (DownloadToText.Value.Length == 0) {
                return;
            }
            DownloadToText.Value = DownloadToText.Value.Substring(0, DownloadToText.Value.Length - 1);
            FirePropertyChanged("DownloadToText");
        }

        //----------------------------------------------------------------------
        public void AddDownloadDir(){
            // Removes the "[None]" and "[Cancel]" entries from both ends, adds the typed folder,
            // sorts, and puts the two markers back so they stay first and last; the new folder
            // reaches the file at the next SaveDownloadFolders.
            _DownloadFolders.Options.Remove(_DownloadFolders.Options[0]);
            _DownloadFolders.Options.Remove(_DownloadFolders.Options[_DownloadFolders.Options.Count - 1]);
            _DownloadFolders.Options.Add(_DownloadToText.Value);
            ((ArrayListDataSet)_DownloadFolders.Options).Sort();
            _DownloadFolders.Options.Insert(0, "[None]");
            _DownloadFolders.Options.Add("[Cancel]");
            FirePropertyChanged("DownloadFolders");
            _DownloadToText.Value = "";
            FirePropertyChanged("DownloadToText");
        }

        //----------------------------------------------------------------------
        public void DownloadTo(){
            // Closes the folder picker opened by DownloadMovie; "[Cancel]" ends here, and any
            // other folder downloads the selected list item if the source can download.
            _HideInterface = false;
            _ShowDownloadOptions = false;
            FirePropertyChanged("HideInterface");
            FirePropertyChanged("ShowDownloadOptions");
            if ((string)_DownloadFolders.Chosen != "[Cancel]") {
                ToDownload = (YougleMovieObject)_Movies.Chosen;
                if (ActiveProvider.CanDo(YougleSourceCaps.downloads) == false) {
                    _Feed.Error("Not Possible From " + ActiveProvider.Name);
                    return; // This source is not capable of downloading :(
                }
                _Feed.Download("Queued for Download");
                StartVideoDownload();
            }
        }
        //----------------------------------------------------------------------
        // Really just toggles the given filter ...
        public void SaveFilter() {
            // Build up the search to date ...
            int indx = _SubFilters.ChosenIndex;
            YougleFilter ParentFilter = null;
            // The first filter is always set - look it up in the datasource to get the elements ...
            string FirstFilter = ((YougleFilterValue)((YougleSubFilter)SubFilters.Options[0])._Values.Chosen)._Text;
            // strip out the end stuff, if any
            if (FirstFilter.Substring(FirstFilter.Length - 2) == " >") {
                FirstFilter = FirstFilter.Substring(0, FirstFilter.Length - 2);
            }
            string SourceString = "";
            foreach (YougleFilter YF in ActiveProvider.Filters) {
                if (YF.Name.ToLower() == FirstFilter) {
                    ParentFilter = YF;
                    SourceString = ParentFilter.Name;
                    break;
                }
            }
            for (int d = 1; d <= indx; d++) {
                YougleSubFilter Filter = (YougleSubFilter)_SubFilters.Options[d];
                YougleFilterValue ChosenVal = (YougleFilterValue)Filter._Values.Chosen;
                string Val = ChosenVal._Text;
                // strip out the end stuff, if any
                if (Val.Substring(Val.Length - 2) == " >") {
                    Val = Val.Substring(0, Val.Length - 2);
                }
                // in the children of the current subfilter set ...
                foreach (YougleFilter YF in ParentFilter.Children) { // need to do against full list
                    if (YF.Name.ToLower() == Val) {
                        ParentFilter = YF;
                        // expand
                        SourceString += "|" + ParentFilter.Name;
                        break;
                    }
                }
                // undefined - ignore at the moment - standard sort options take the last named parameter anyway
            }
            int LastName = SourceString.LastIndexOf("|"); // second last bit is the category
            // Math.Max keeps the length at 0 when there is no "|", which gives an empty category
            // for a top-level filter.
            string Category = SourceString.Substring(0, Math.Max(LastName, 0)); // none at the top level
            string Text = SourceString.Substring(LastName + 1);

            int Removing = -1;
            int Posit = 0;
            // Search the saved list ...
            foreach (SavedFilter Fltr in SavedFilters) {
                if (Fltr.Source == ActiveProvider.Name) {
                    // match ...
                    if (Fltr.Filter == Category) {
                        if (Fltr.Text == Text) {
                            Removing = Posit;
                            break;
                        }
                    }
                }
                Posit ++;
            }
            // if we aren't going to remove an element, then we have to add it ...
            if (Removing != -1) {
                SavedFilters.RemoveAt(Removing);
                ((YougleFilterValue)((YougleSubFilter)SubFilters.Options[indx])._Values.Chosen).Status = 0;
                if (AddInHost.Current != null) {
                    AddInHost.Current.MediaCenterEnvironment.Dialog("Your Filter Has Been Removed", "Filter Removed", DialogButtons.Ok, 2000, false);
                }
            } else {
                // Add it to the listview for this folder - and the XML file ...
                int p = SourceString.LastIndexOf('|');
                // A top-level filter has no "|" in its path and is never saved.
                if (p != -1) { // a top-level filter is not saved
                    SavedFilter Fltr = new SavedFilter(ActiveProvider.Name, SourceString.Substring(0, p), ParentFilter.Name, ParentFilter.Data);
                    if (AddInHost.Current != null) {
                        AddInHost.Current.MediaCenterEnvironment.Dialog("Your Filter Has Been Saved", "Filter Saved", DialogButtons.Ok, 2000, false);
                    }
                    ((YougleFilterValue)((YougleSubFilter)SubFilters.Options[indx])._Values.Chosen).Status = 1;
                    SavedFilters.Add(Fltr);
                    // Write the file back out again ...
                    SavedFilters.Sort();
                }
            }
        }
        //----------------------------------------------------------------------
        public void AddFilter() {
        }
        //----------------------------------------------------------------------
    }
    //**********************************************************************
}
