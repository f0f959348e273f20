/*
 * Exposes the downloader to other local processes through .NET Remoting: StartServer opens a TCP
 * channel and publishes YougleDownloader under the name YougleDownloadServer. Because the type is
 * registered as SingleCall, each remote call runs on a new YougleDownloader instance, so nothing
 * kept in its own fields outlives that call, and all shared state lives in Program.DMonitor.
 * Callers queue work with AddDownload, which wakes the monitor's watching thread, poll progress
 * with GetCurrentDownload, and end the process with Shutdown. Reads and changes of the download
 * list take a lock on the list itself, the same lock DLMonitor uses.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net.Sockets;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Windows.Forms;
using Yougle_Video_Downloader;


namespace YougleVista
{
    /// <summary>
    /// Deriving from MarshalByRefObject makes clients receive a proxy, so every call runs here, in
    /// the downloader's process.
    /// </summary>
    internal class YougleDownloader : MarshalByRefObject
    {
        #region Private Fields
        List<YougleDownloaderMessage> Messages;
        #endregion

        #region Constructor
        public YougleDownloader()
        {
            Messages = new List<YougleDownloaderMessage>();
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Get the current download if there is one
        /// </summary>
        /// <returns>YougleDownloaderMessage or Null</returns>
        public YougleDownloaderMessage GetCurrentDownload()
        {
            // The lock keeps the download thread from removing the head entry between the count
            // check and the reads below.
            lock (Yougle_Video_Downloader.Program.DMonitor.Downloads)
            {
                if (Yougle_Video_Downloader.Program.DMonitor.Downloads.Count == 0)
                {
                    return null;
                }

                YougleDownloaderMessage YDM = new YougleDownloaderMessage();

                // The head of the list is the entry DownloadFunction is working on. State is
                // Downloaded divided by TotalSize as text, for example 512000 of 1024000 bytes
                // gives "0.5".
                YDM.Title = Yougle_Video_Downloader.Program.DMonitor.Downloads[0].To;
                // No size is known before a download starts, or when the server sends none.
                YDM.State = (Yougle_Video_Downloader.Program.DMonitor.TotalSize == 0 ? 0.0 :
                    (double)Yougle_Video_Downloader.Program.DMonitor.Downloaded / 
                    Yougle_Video_Downloader.Program.DMonitor.TotalSize).ToString();
                YDM.URL = Yougle_Video_Downloader.Program.DMonitor.Downloads[0].From;
                // Destination holds the full file name, extension included, of the last file
                // DownloadFunction created, and keeps it until the next file is created.
                YDM.Destination = Yougle_Video_Downloader.Program.DMonitor.Destination;
 
                return YDM;
            }
        }

        /// <summary>
        /// Returns the next message on the queue without removing it
        /// </summary>
        /// <returns>next message or Null</returns>
        public YougleDownloaderMessage GetNextMesage()
        {
            if (Messages.Count > 0)
            {
                return Messages[0];
            }
            return null;
        }

        /// <summary>
        /// Adds an item to the download queue
        /// </summary>
        public bool AddDownload(string From, string To)
        {
            lock (Yougle_Video_Downloader.Program.DMonitor.Downloads)
            {
                foreach (Yougle_Video_Downloader.Download D in Yougle_Video_Downloader.Program.DMonitor.Downloads)
                {
                    // Duplicates are matched on the source URL only: a request whose From equals a
                    // queued or running entry is dropped even when To differs, and still returns
                    // true.
                    if (D.From == From)
                    {
                        return true;
                    }
                }
                Yougle_Video_Downloader.Program.DMonitor.Downloads.Add(new Download(From, To, ""));
            }
            // The event is set after the lock is released; the woken watching thread takes the
            // same lock inside StartQueuedDownload.
            Yougle_Video_Downloader.Program.DMonitor.ItemsReady.Set();
            return true;
        }

        /// <summary>
        /// Shutdown the program - must shutdown the downloader first
        /// </summary>
        public void Shutdown()
        {
            // The monitor's threads are foreground threads, so they are aborted first; ending the
            // message loop alone would leave the process running.
            Yougle_Video_Downloader.Program.DMonitor.Shutdown();
            Application.Exit();
        }
        #endregion
    }

    /// <summary>
    /// Singleton responsible for starting the remoting server
    /// </summary>
    public sealed class ComsAgent
    {
        #region Private Vars
        /// <summary>
        /// Static flag so a repeated call does not register a second channel on the same port; it
        /// is set before registering, so a call after a failed attempt also returns at once.
        /// </summary>
        static bool isRegistered = false;
        #endregion

        #region Private Constructor
        /// <summary>
        /// private constructor
        /// </summary>
        private ComsAgent()
        {
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Start the remote server
        /// </summary>
        public static void StartServer()
        {
            if (isRegistered)
            {
                return;
            }
            isRegistered = true;

            IDictionary dictionary = new ListDictionary();
            // rejectRemoteRequests makes the TcpChannel accept connections only from the local
            // machine; clients connect on port 8092.
            dictionary.Add("rejectRemoteRequests", "true");
            dictionary.Add("port", 8092);
            TcpChannel channel = new TcpChannel(dictionary, new BinaryClientFormatterSinkProvider(), new BinaryServerFormatterSinkProvider());
            // Registration throws when the port is already in use; the exception is not caught
            // here and reaches the caller.
            ChannelServices.RegisterChannel(channel, false);

            RemotingConfiguration.RegisterWellKnownServiceType(typeof(YougleDownloader), "YougleDownloadServer", WellKnownObjectMode.SingleCall);
        }
        #endregion
    }

}
