/*
 * Runs a one-at-a-time HTTP download queue in the background. Producers append Download entries to
 * Downloads under its lock and set ItemsReady; the watching thread wakes, logs, refreshes the
 * window and calls StartQueuedDownload, which starts a download thread only when none is running.
 * Each DownloadFunction run handles the head of the list, removes it when finished or failed, and
 * calls StartQueuedDownload again, so the queue drains by chaining threads. Progress is published
 * through TotalSize, Downloaded and Destination, and a one-minute timer ends the process when
 * nothing set UsedSinceLastPoll since the previous tick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace Yougle_Video_Downloader
{
    public class DLMonitor
    {
        #region Public Vars

        /// <summary>
        /// Log writer; every write checks it for null, so logging silently stops when the file
        /// could not be opened.
        /// </summary>
        private TextWriter Writer;
        Timer Tmr;
        /// <summary>
        /// Non-null while a download thread owns the head entry; it is tested and cleared under the
        /// Downloads lock and acts as the single-runner guard.
        /// </summary>
        Thread DownloadThread;
        Thread WatchingThread;
        /// <summary>
        /// AutoResetEvent releases one wait per Set, and several Sets before the thread waits again
        /// count as one, which suffices because a single start drains the whole queue.
        /// </summary>
        public AutoResetEvent ItemsReady;
        public YougleVista.ComsAgent Comms;
        /// <summary>
        /// Set by the watching and download threads and cleared by the timer, without a lock; any
        /// activity inside a 60-second window keeps the process alive.
        /// </summary>
        public bool UsedSinceLastPoll;
        /// <summary>
        /// Content-Length of the current download, or 0 when the header is missing or could not be
        /// parsed.
        /// </summary>
        public long TotalSize;
        public long Downloaded;
        public string Destination;
        #endregion

        #region Public Vars
        public List<Download> Downloads;
        #endregion

        #region Constructor
        public DLMonitor()
        {
            // When the log folder does not exist, both opens below fail and Writer ends up null.
            string LogFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            LogFolder += @"\Push-A-Button\Yougle Vista\";
            try
            {
                Writer = File.AppendText(LogFolder + "Downloads.log");
            }
            catch
            {
                try
                {
                    Writer = File.CreateText(LogFolder + "Downloads.log");
                }
                catch
                {
                    Writer = null;
                }
            }

            //Initialize the monitor
            ItemsReady = new AutoResetEvent(false);

            ////fire off watching thread
            WatchingThread = new Thread(new ThreadStart(WatchThread));
            // A foreground thread that loops forever, so it keeps the process alive until Shutdown
            // aborts it.
            WatchingThread.Start();

            // The first check runs 60 seconds after construction, then every 60 seconds, on a
            // thread-pool thread.
            Tmr = new Timer(new TimerCallback(TimerExpired), this, 60000, 60000);
            Downloads = new List<Download>();
        }
        #endregion

        #region Private Functions

        /// <summary>
        /// this thread kicks off automatically and walks downs through the download comamnds
        /// </summary>
        private void WatchThread()
        {
            while (true)
            {
                // Blocks until AddDownload sets the event.
                ItemsReady.WaitOne();
                // Counts the request as activity so the next timer tick does not shut down right
                // after it.
                UsedSinceLastPoll = true;

                if (Writer != null)
                {
                    Writer.WriteLine("New Download Request");
                    Writer.Flush();
                }
                Program.Wind.RefreshYourself();
                // Returns at once when a download thread already exists; the new entry is picked
                // up when that thread finishes and chains to the next.
                StartQueuedDownload();
            }
        }

        /// <summary>
        /// Shutdown the app after a minute if no downloads have occured
        /// </summary>
        /// <param name="ob"></param>
        private void TimerExpired(Object ob)
        {
            // Example: a request at 0:10 sets the flag, the tick at 1:00 clears it, and with no
            // activity before the tick at 2:00 that tick shuts down.
            if (!UsedSinceLastPoll)
            {
                Shutdown();
                System.Windows.Forms.Application.Exit();
            }
            UsedSinceLastPoll = false;
        }

        /// <summary>
        /// Do the download
        /// </summary>
        private void DownloadFunction()
        {
            // The outer try catches failures anywhere, including the second request attempt and a
            // rethrown File.Create error, so the entry is still removed below and the queue moves
            // on.
            try
            {
                if (Writer != null)
                {
                    // Downloads[0] is read without the lock; removals happen only in this method,
                    // on this thread, and AddDownload only appends, so the head stays the same
                    // entry.
                    Writer.WriteLine("Beginning Download of '" + Downloads[0].From + "'");
                    Writer.WriteLine("   Destination : " + Downloads[0].To);
                    Writer.Flush();
                }

                ///Create our request
                HttpWebRequest  request = null;
                HttpWebResponse response = null;
                // Any exception from the first attempt leads to exactly one retry with a new
                // request; a second failure reaches the outer catch.
                try
                {                    
                    request = (HttpWebRequest)WebRequest.Create(Downloads[0].From);
                    request.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0b; Windows NT 6.0)";
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch
                {
                    request = (HttpWebRequest)WebRequest.Create(Downloads[0].From);
                    request.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0b; Windows NT 6.0)";
                    response = (HttpWebResponse)request.GetResponse();
                }

                //Lets figure out things
                string Type = response.Headers["Content-Type"];
                string FileName = Downloads[0].To;
                string Extension = "";

                if (Writer != null)
                {
                    Writer.WriteLine("   Video Type : " + Type);
                    Writer.Flush();
                }

                // Matching is exact: a null header or a value carrying parameters, such as
                // "video/mp4; codecs=...", hits no case and leaves Extension empty.
                switch (Type)
                {
                    case "application/octet-stream":
                        Extension = ".avi";
                        break;
                    case "video/x-msvideo":
                        Extension = ".avi";
                        break;
                    case "video/mp4":
                        Extension = ".mp4";
                        break;
                    case "video/quicktime":
                        Extension = ".mov";
                        break;
                    case "video/mpeg":
                        Extension = ".mpg";
                        break;
                    case "video/flv":
                        Extension = ".flv";
                        break;
                    case "video/divx":
                        Extension = ".avi";
                        break;
                }

                // A destination naming .msi or .dll overrides whatever the content type chose.
                if (Downloads[0].To.IndexOf(".msi") != -1)
                {
                    Extension = ".msi";
                }
                if (Downloads[0].To.IndexOf(".dll") != -1)
                {
                    Extension = ".dll";
                }


                // The URL is consulted only when neither header nor destination gave an extension;
                // checks run in order and a later match wins, so a URL containing both ".flv" and
                // ".mp4" yields ".mp4".
                if (Extension == "")
                {
                    if (Downloads[0].From.IndexOf(".flv") != -1)
                    {
                        Extension = ".flv";
                    }
                    if (Downloads[0].From.IndexOf(".avi") != -1)
                    {
                        Extension = ".avi";
                    }
                    if (Downloads[0].From.IndexOf(".mov") != -1)
                    {
                        Extension = ".mov";
                    }
                    if (Downloads[0].From.IndexOf(".mp4") != -1)
                    {
                        Extension = ".mp4";
                    }
                    if (Downloads[0].From.IndexOf(".mpg") != -1)
                    {
                        Extension = ".mpg";
                    }
                    if (Downloads[0].From.IndexOf(".divx") != -1)
                    {
                        Extension = ".avi";
                    }
                }

                if (Writer != null)
                {
                    Writer.WriteLine("   Video/File Extension : " + Extension);
                    Writer.Flush();
                }

                // Without an extension the entry is dropped and the next one started; returning
                // here skips the shared cleanup, so the window is not refreshed on this path.
                if (Extension == "")
                {
                    if (Writer != null)
                    {
                        Writer.WriteLine("   ** GIVING UP - NO KNOWN TYPE **" +
                            Extension);
                        Writer.Flush();
                    }
                    response.Close();
                    lock (Downloads)
                    {
                        // Clearing DownloadThread under the lock lets the StartQueuedDownload call
                        // below start a new thread while this one exits.
                        DownloadThread = null;
                        Downloads.Remove(Downloads[0]);
                    }
                    StartQueuedDownload();
                    return;

                }

                // Example: To "C:\Videos\clip" with Content-Type video/mp4 gives
                // "C:\Videos\clip.mp4".
                FileName += Extension;
               


                long TotalContentLength = 0;
                try
                {
                    // A missing header or a value beyond the Int32 range throws, and
                    // TotalContentLength stays 0, which GetCurrentDownload reports as 0 progress.
                    TotalContentLength = Int32.Parse(response.Headers["Content-Length"]);
                }
                catch
                {
                    TotalContentLength = 0;
                }
                if (Writer != null)
                {
                    Writer.WriteLine("   Total Length: " + TotalContentLength);
                    Writer.Flush();
                }


                Stream streamResponse = response.GetResponseStream();
                BinaryReader binaryReader = new BinaryReader(streamResponse);
                BinaryWriter binaryWriter;
                try
                {
                    binaryWriter = new BinaryWriter(File.Create(FileName));
                }
                catch
                {
                    // The response is closed before rethrowing, since the outer catch does not
                    // close it; no file exists yet, so nothing is deleted.
                    response.Close();
                    throw;
                }
                // Set before the copy loop so GetCurrentDownload reports the new file while it is
                // written.
                Destination = FileName;
                TotalSize = TotalContentLength;

                bool Complete = false;
                try
                {
                    long BytesWritten = 0;
                    // The counter starts at one hundredth of the length, for example 10,000 for
                    // 1,000,000 bytes, so Downloaded runs ahead of the bytes actually written by
                    // that amount.
                    if (TotalContentLength != 0)
                    {
                        BytesWritten += TotalContentLength / 100;
                    }
                    byte[] buffer = new byte[2048];
                    // Read may return fewer than 2048 bytes, and returns 0 at end of stream, which
                    // ends the loop.
                    int bytesSize = binaryReader.Read(buffer, 0, 2048);
                    while (bytesSize != 0)
                    {
                        BytesWritten += bytesSize;
                        binaryWriter.Write(buffer, 0, bytesSize);
                        bytesSize = binaryReader.Read(buffer, 0, 2048);
                        Downloaded = BytesWritten;
                        // Every chunk counts as activity so the one-minute timer cannot end a long
                        // download.
                        UsedSinceLastPoll = true;
                        // The window refreshes when the counter lands in the first 1000 of a
                        // 10,000 block: 20,500 refreshes, 25,000 does not; with reads up to 2048
                        // bytes some blocks are stepped over.
                        if ((BytesWritten % 10000) < 1000)
                        {
                            Program.Wind.RefreshData();
                        }
                    }
                    Complete = true;
                }
                catch (Exception E)
                {
                    if (Writer != null)
                    {
                        Writer.WriteLine("   Download Failed: " + E.Message);
                        Writer.Flush();
                    }
                }

                // Runs after success or failure, so the file handle is released before File.Delete
                // below.
                binaryWriter.Flush();
                binaryWriter.Close();
                streamResponse.Close();
                response.Close();

                // Complete is set only when the loop reached end of stream without an exception.
                if (!Complete)
                {
                    // a partial file is not kept
                    File.Delete(FileName);
                }
                else if (Writer != null)
                {
                    Writer.WriteLine("Download Complete - " + Downloaded +
                        " bytes");
                    Writer.Flush();
                }
            }
            catch (Exception E)
            {
                if (Writer != null)
                {
                    Writer.WriteLine("   Download Failed: " + E.Message);
                    Writer.Flush();
                }
            }

            // Shared cleanup for completed, failed and thrown downloads: drop the head, refresh
            // the window, start the next entry.
            lock (Downloads)
            {
                DownloadThread = null;
                Downloads.Remove(Downloads[0]);
            }
            Program.Wind.RefreshYourself();
            StartQueuedDownload();
        }

        /// <summary>
        /// Start a download process on the queue
        /// </summary>
        private void StartQueuedDownload()
        {
            lock (Downloads)
            {
                // Both checks run under the same lock the download thread takes to clear
                // DownloadThread, so at most one download thread is started.
                if (DownloadThread == null && Downloads.Count > 0)
                {
                    DownloadThread = new Thread(new ThreadStart(DownloadFunction));
                    DownloadThread.Start();
                }
            }
        }
        #endregion
    
        #region Public Functions
        public void Shutdown()
        {
            // Abort raises ThreadAbortException in the download thread; it is raised again at the
            // end of each catch block, so the queue cleanup after DownloadFunction's catches does
            // not run.
            if (DownloadThread != null && DownloadThread.IsAlive)
            {
                DownloadThread.Abort();
            }
            // The watching thread never leaves its loop on its own, so aborting it is what lets
            // the process exit.
            if (WatchingThread.IsAlive)
            {
                WatchingThread.Abort();
            }
        }
        #endregion
    }
}
