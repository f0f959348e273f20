using System;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.UI;
using YougleSDK;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Diagnostics;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace YougleVista
{
    //
    // This is the message that is passed between the proxy
    // for the Yougle Downloader and the server.
    // We pass strings as being a lot easier to serialize between
    // boundaries.
    //
    [Serializable]
    public class YougleDownloaderMessage
    {
        public String URL;
        public String Title;
        public String Destination;
        public String State;

        public YougleDownloaderMessage ()
        {
            // Empty strings rather than null, so fields read on either side of the connection can
            // be compared without null checks.
            URL = "";
            Title = "";
            Destination = "";
            State = "";
        }
    }

    //
    // This is the Remotable class for the Yougle Downloader Application.
    // Calls are only meaningful on the remote proxy; the local object throws.
    //
    internal class YougleDownloader : MarshalByRefObject
    {
        // Waits for the next message from the downloader
        public YougleDownloaderMessage GetNextMesage ()
        {
            throw new NotImplementedException ("Calling local object.");
        }

        // Returns information about the current download
        public YougleDownloaderMessage GetCurrentDownload ()
        {
            throw new NotImplementedException ("Calling local object.");
        }

        // Adds a download.
        public bool AddDownload(String From, String To)
        {
            throw new NotImplementedException ("Calling local object.");
        }

        // Shuts down the Downloader to switch users.
        public void Shutdown ()
        {
            throw new NotImplementedException ("Calling local object.");
        }
    }

    internal sealed class DownloaderClient
    {
        // Fields
        static private bool channelCreated;

        // Static constructor
        static DownloaderClient()
	    {
            // Runs before the first GetDownloadInterface call, so the client channel exists before
            // any proxy is used.
            Start();
        }
        
        // Constructor
        private DownloaderClient() {}
        
        static private void Start()
        {
            // Registering a second channel named "ServiceChannel" in the same AppDomain throws, so
            // registration happens at most once.
            if(channelCreated)
                return;

            channelCreated = true;
        
            // Create a TCP client channel for sending the message. This
            // requires creating a channel template. The channel only
            // sends calls to the downloader and does not listen for
            // incoming connections.
            ListDictionary chanelDict = new ListDictionary();
            chanelDict.Add ("name", "ServiceChannel");
            TcpClientChannel chan = new TcpClientChannel(chanelDict,
                                             new BinaryClientFormatterSinkProvider());
            ChannelServices.RegisterChannel(chan, false);
        }

        public static YougleDownloader GetDownloadInterface()
        {
            // GetObject builds a proxy without contacting the server, so this never returns null.
            // A downloader that is not listening only shows up as an exception on the first remote
            // call.
            return (YougleDownloader)Activator.GetObject(
                                typeof(YougleDownloader), "tcp://localhost:8092/YougleDownloadServer");
        }
    }

    //
    // This class interacts with the Downloader via the proxy
    // object.
    //
    // This class is instantiated for each instance of YougleVista
    // When YougleVista closes, we don't close the downloader.
    //
    public class DownloadQueue
    {
        private YougleDownloader Downloader;
        private Process Proc;

        public DownloadQueue ()
        {
        }


        // Checks the interface to the downloader
        // Starts the downloader if it is not running
        public void CheckDownloadInterface ()
        {
            // Once a proxy is held, the process is not checked again. A dead downloader is only
            // noticed when a remote call fails.
            if (Downloader == null)
            {
                Process[] AllProcs = Process.GetProcesses();
                for (int i = 0; i < AllProcs.Length; i ++)
                {
                    // ProcessName has no ".exe", so this matches the executable started below.
                    if (AllProcs[i].ProcessName == "Yougle Video Downloader")
                    {
                        Proc = AllProcs[i];
                        break;
                    }
                }

                Downloader = DownloaderClient.GetDownloadInterface();
                // Proc persists across calls, so HasExited covers a process found or started
                // earlier that has since ended.
                if (Proc == null || Proc.HasExited)
                {
                    // Start downloader
                    String MediaCenterDir = (String) Registry.GetValue ("HKEY_LOCAL_MACHINE\\SOFTWARE\\IxsaTo\\Yougle Vista\\", "InstallLocation", @"c:\program files\IxsaTo\Yougle Vista\");
                    if (MediaCenterDir == null)
                        MediaCenterDir = @"c:\program files\ixsato\yougle vista\";

                    try
                    {
                        Proc = new Process ();
                        Proc.StartInfo.FileName = MediaCenterDir + "Yougle Video Downloader.exe";
                        Proc.Start();
                        // The proxy does not wait for the server. The pause gives the new process
                        // time to open its port before AddDownload or Shutdown is called on it.
                        Thread.Sleep(1500);
                    }
                    catch
                    {
                        Trace.WriteLine ("Unable to start process!");
                    }
                }
                Downloader = DownloaderClient.GetDownloadInterface();
            }            
        }

        // Starts the Download
        public bool StartDownload (String From, String To)
        {
            // Ask the running downloader to begin a download
            CheckDownloadInterface();
                
            if (Downloader == null)
                return false;

            // On failure the proxy is dropped and rebuilt, which may restart the downloader, and
            // the add is retried once. A second failure is traced, with the first exception's
            // message, and returns false.
            try
            {
                Downloader.AddDownload (From, To);
            }
            catch (Exception e)
            {
                Downloader = null;
                CheckDownloadInterface();
                try
                {
                    Downloader.AddDownload (From, To);
                }
                catch
                {
                    // Do not throw here; the caller is told that nothing was queued.
                    Trace.WriteLine (e.Message);
                    return false;
                }
            }

            return true;
        }

        // Gets Current Download Status
        public YougleDownloaderMessage GetDownloadStatus ()
        {
            // This never connects. It returns null until StartDownload or SwitchApplication has
            // set a proxy, and remote exceptions reach the caller.
            if (Downloader == null)
                return null;
            
            return Downloader.GetCurrentDownload();
        }

        // Switches the application
        public bool SwitchApplication ()
        {
            // With no proxy held, a downloader that was already running is shut down and false is
            // returned. Otherwise one is started and true is returned. With a proxy held, it is
            // always shut down.
            if (Downloader == null)
            {
                Process[] AllProcs = Process.GetProcesses();
                for (int i = 0; i < AllProcs.Length; i ++)
                {
                    if (AllProcs[i].ProcessName == "Yougle Video Downloader")
                    {
                        Proc = AllProcs[i];
                        break;
                    }
                }
                
                // Proc may also be left over from an earlier call, which counts as existing even
                // if no process was found now.
                bool Existed = false;
                if (Proc != null)
                    Existed = true;

                Downloader = DownloaderClient.GetDownloadInterface();
                if (Proc == null || Proc.HasExited)
                {
                    // Start downloader
                    String MediaCenterDir = (String) Registry.GetValue ("HKEY_LOCAL_MACHINE\\SOFTWARE\\IxsaTo\\Yougle Vista\\", "InstallLocation", @"c:\program files\IxsaTo\Yougle Vista\");
                    if (MediaCenterDir == null)
                        MediaCenterDir = @"c:\program files\ixsato\yougle vista\";

                    try
                    {
                        Proc = new Process ();
                        Proc.StartInfo.FileName = MediaCenterDir + "Yougle Video Downloader.exe";
                        Proc.Start();
                        Thread.Sleep(1500);
                    }
                    catch
                    {
                        Trace.WriteLine ("Unable to start process!");
                    }
                }
                Downloader = DownloaderClient.GetDownloadInterface();
                
                if (Downloader == null)
                    return false;

                if (Existed)
                {
                    Downloader.Shutdown();
                    // Clearing both fields makes the next check search for and start a fresh
                    // downloader.
                    Downloader = null;
                    Proc = null;
                    return false;
                }
                else
                    return true;
            }
            else
            {
                Downloader.Shutdown();
                Downloader = null;
                Proc = null;

                return false;
            }
        }
}

    // This is the Source that lets the user know they have no sources of a certain type
    class NullSource : YougleSource
    {
        // Overrides default constructor
        public NullSource ()
        {
            this._Rating = YougleSourceRating.children;
            this._Name = "No Sources Found";
            // Shown in place of a list that would otherwise be empty.
            this._Description = "You have no sources of this type. Try http://community.ixsato.com.au for new sources to add to Yougle Vista";
        }
    }

    //
    // Download Source Object - for Yougle Community Sources ONLY
    //
    class DownloadSource : YougleSource
    {
        public DownloadSource()
        {
            this._Rating = YougleSourceRating.children;
            this._Name = "";
            this._Description = "";
        }

        public DownloadSource (String Nm, String Desc, String Img, String Rate)
        {
            this._Name = Nm;
            this._Description = Desc;
            this._ImageURL = Img;

            // Only exact upper-case "M", "T" or "A" change the rating. Anything else, including
            // null, stays children.
            this._Rating = YougleSourceRating.children;
            if (Rate == "M")
                this._Rating = YougleSourceRating.mature;
            if (Rate == "T")
                this._Rating = YougleSourceRating.teen;
            if (Rate == "A")
                this._Rating = YougleSourceRating.adult;
        }
    }

    //
    // Custom HOPS for Yougle Vista
    //
    // Exposes LoadPage so pages can be loaded from outside the session.
    //
    public class MySession : HistoryOrientedPageSession
    {
          public void LoadingPage(string source, IDictionary<string, object> sourceData, IDictionary<string, object> uiProperties)
          {
            base.LoadPage(source, sourceData, uiProperties);
          }
       }

    // This is the entry point into Yougle Vista - implements the IAddInEntryPoint interface.
    public class Base : IAddInModule, IAddInEntryPoint
    {
        YougleInterface IFace;

        // This is the Static Session Object
        public static MySession s_session;

        public void Initialize (Dictionary<String, Object> appInfo, Dictionary<String, Object> entryPointInfo)
        {

        }

        public void Uninitialize ()
        {

        }

        public void Launch (AddInHost host)
        {
            // Each launch replaces the static session.
            s_session = new MySession ();

            // Create our UI Interface class. We only do this once for each instance of the media center.
            IFace = new YougleInterface();
            // Set before any page loads, so pages reached through the session see this instance.
            YougleInterface.Active = IFace;

            // Create our session objects for finds
            Dictionary <string, object> args = new Dictionary<string, object> ();
            // The same dictionary is passed as both source data and UI properties.
            args ["Yougle"] = IFace;
            try
            {
                String ReqRootPage = (String) host.ApplicationContext.EntryPointInfo["context"];
                // A null context, or a non-empty one other than the five names, loads no page. A
                // missing "context" entry or a failed cast falls to the catch and loads the
                // loading screen.
                if (ReqRootPage != "")
                {
                    if (ReqRootPage == "Audio" || ReqRootPage == "Video" || ReqRootPage == "Pictures" || ReqRootPage == "Animations" || ReqRootPage == "Settings")
                    {
                        s_session.LoadingPage("resx://YougleVista/YougleVista.Resources/LoadingScreen", args, args);
                    }
                }
                else
                    s_session.LoadingPage("resx://YougleVista/YougleVista.Resources/LoadingScreen", args, args);
            }
            catch
            {
                s_session.LoadingPage("resx://YougleVista/YougleVista.Resources/LoadingScreen", args, args);
            }
        }
    }

    //
    // This is used for the scores for searching or populating viewable movies for the browser
    //
    class VideoScores : IComparable
    {
        public string URL;
        public int Score;

        public VideoScores (String U, int S)
        {
            Score = S;
            URL = U;
        }

        /// <summary>
        /// Orders ascending by Score, so a sort puts the lowest score first. Any argument other
        /// than a VideoScores throws on the cast.
        /// </summary>
        public int CompareTo(object obj) 
        {
            VideoScores MS = (VideoScores) obj;

            if (Score < MS.Score)
                return -1;
            if (Score > MS.Score)
                return 1;

            return 0;
        }
    }

    // YougleSourceObject
    // Wraps a source for display in the source lists.
    public class YougleSourceObject : IComparable
    {
        public YougleSource Src;
        public bool Maintenance;

        public YougleSourceObject ()
        {
            // Src is null here. Name, Image and Description dereference it, so Src must be set
            // before they are read.
            this.Src = null;
        }

        public YougleSourceObject (YougleSource S)
        {
            this.Src = S;
        }

        public String Name
        {
            get
            {
                return Src._Name;
            }
        }

        public String Image
        {
            get
            {
                return Src._ImageURL;
            }
        }

        public String Description
        {
            get
            {
                return Src._Description;
            }
        }

        public bool Downloading
        {
            get
            {
                return this.Maintenance;
            }
        }

        //
        // This is the compare method for the sorting algorithm
        //
        public int CompareTo(object obj) 
        {
            YougleSourceObject theirObj = (YougleSourceObject) obj;

            return theirObj.Name.CompareTo (this.Name);
        }
    }

    // YougleFilterValue
    // A filter entry with its text and status, notifying the UI when the status changes.
    public class YougleFilterValue : ModelItem
    {
        public String _Text;
        public int _Status;

        public String Text
        {
            get
            {
                return _Text;
            }
        }

        public int Status
        {
            get
            {
                return _Status;
            }
            set
            {
                // Fires even when the value is unchanged. The constructor and direct writes to
                // _Status or _Text raise no notification.
                _Status = value;
                FirePropertyChanged ("Status");
            }
        }

        public YougleFilterValue (String N, int S)
        {
            this._Text = N;
            this._Status = S;
        }
    }
}
