/*
 * Drives downloads end to end: each test starts from a stopped downloader, installed test sources
 * and fresh files on the web server, then checks the add-in's feedback text, the files written and
 * the host output. Clip files are served from the web server's folder for clips.example, so a
 * download's size and pace come from the bytes set up in the constructor. Dispose stops the
 * downloader again and removes the test sources, so no test leaves them for the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using YougleVista;
using static Yougle.Tests.Host;

namespace Yougle.Tests
{
	// Downloads, pictures and folders from the add-in, with the sources of other makers that
	// declare downloads or pictures.
	[Collection("Add-in")]
	public class DownloadTests : IDisposable
	{
		static readonly string Pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
		/// <summary>
		/// Downloads go to the Videos folder next to My Pictures, under Yougle.
		/// </summary>
		static readonly string Videos = Path.GetFullPath(Pictures + "/../Videos") + "/Yougle/";

		public DownloadTests()
		{
			StopDownloaders();
			InstallTestSources();
			// At 64 KiB blocks with a 20 ms pause after each full block, 9,000,000 bytes are 137
			// full blocks, at least 2.7 s, long enough to see progress and queue a second download
			// behind it; 1000 bytes fit in one block with no pause.
			Serve("clips.example/first.avi", new byte[9000000]);
			Serve("clips.example/second.mp4", new byte[1000]);
			Serve("clips.example/sunset.jpg", new byte[] { 1, 2, 3 });
			// Removing earlier downloads makes the file checks below see only this run's files.
			if (Directory.Exists(Videos))
				Directory.Delete(Videos, true);
		}

		public void Dispose()
		{
			StopDownloaders();
			File.Delete(Sources + "TestSources.dll");
		}

		static YougleInterface OpenClipStore()
		{
			YougleInterface iface = Launch("Video");
			Open(iface, "Clip Store");
			WaitFor(() => Movies(iface).Contains("second"));
			return iface;
		}

		/// <summary>
		/// Sets the chosen movie and calls the action on it inside one OnApp call, so the chosen
		/// item cannot change in between.
		/// </summary>
		static void Choose(YougleInterface iface, int movie, Action<YougleMovieObject> call)
		{
			OnApp(() =>
			{
				iface.Movies.ChosenIndex = movie;
				call((YougleMovieObject)iface.Movies.Chosen);
			});
		}

		[Fact]
		public void DownloadStartsTheDownloaderAndQueuesASecondBehindTheFirst()
		{
			YougleInterface iface = OpenClipStore();
			Assert.False(DownloaderListening());
			Choose(iface, 0, M => M.Download());
			WaitOnApp(() => iface.Feed.Text == "Queued for Download");
			WaitOnApp(() => iface.Feed.Progress.X > 0);
			Assert.True(DownloaderListening());
			Choose(iface, 1, M => M.Download());
			WaitOnApp(() => iface.Feed.Text == "Download Complete");
			// Saved files are named "<movie> - <source>" with the URL's extension.
			Assert.Equal(9000000, new FileInfo(Videos + "first - Clip Store.avi").Length);
			Assert.Equal(1000, new FileInfo(Videos + "second - Clip Store.mp4").Length);
			// The dialog answers Yes by default, so the finished download is then played from the
			// unnormalised path.
			WaitFor(() => Output().Contains("Play New Download?: 'first - Clip Store.avi' is ready to play."));
			WaitFor(() => Output().Contains("PlayMedia: Video " + Pictures + @"\..\Videos\Yougle\first - Clip Store.avi"));
			Close();
		}

		[Fact]
		public void SoapboxDownloadsNothingAndTheFifthWatchPlaysThePromotion()
		{
			YougleInterface iface = Launch("Video");
			Open(iface, "MSN Soapbox");
			WaitFor(() => Movies(iface).Contains("Owl Blinks"));
			Choose(iface, 0, M => M.Download());
			WaitOnApp(() => iface.Feed.Text == "Not Possible From MSN Soapbox");
			Assert.Null(YougleInterface.DLThread);

			Open(iface, "Clip Store");
			WaitFor(() => Movies(iface).Contains("second"));
			// With four watches already counted, the next download plays the promotion instead and
			// starts no downloader.
			YougleInterface.Watched = 4;
			int mark = Output().Length;
			Choose(iface, 0, M => M.Download());
			Assert.Contains("PlayMedia: Video http://soapbox.msn.com/StreamingUrl.aspx?vid=91646f95-9a75-4e71-b09c-d3e51a69a4fa", Output().Substring(mark));
			Assert.Null(YougleInterface.DLThread);
			Assert.False(DownloaderListening());
			Close();
		}

		[Fact]
		public void PicturesShowOnThePicturePageAndSaveUnderMyPictures()
		{
			string saved = Pictures + "/Yougle/Photo Wall/Sunset.jpg";
			File.Delete(saved);
			YougleInterface iface = Launch("Pictures");
			Open(iface, "Photo Wall");
			WaitFor(() => Movies(iface).Contains("Sunset"));
			int mark = Output().Length;
			Choose(iface, 0, M => M.Play());
			Assert.Contains("Page: resx://YougleVista/YougleVista.Resources/Picture", Output().Substring(mark));
			Choose(iface, 0, M => M.Download());
			WaitFor(() => File.Exists(saved) && new FileInfo(saved).Length == 3);
			Close();
		}

		[Fact]
		public void DownloadFoldersStaySortedAndTakeTheChosenMovie()
		{
			YougleInterface iface = OpenClipStore();
			OnApp(() =>
			{
				// Removing before any typing and after the x leaves "Clip Art".
				iface.RemoveDownloadDirLetter();
				foreach (string letter in new[] { "C", "l", "i", "p", "SPACE", "A", "r", "t", "x" })
					iface.AddDownloadDirLetter(letter);
				iface.RemoveDownloadDirLetter();
				iface.AddDownloadDir();
			});
			List<string> folders = OnApp(() => iface.DownloadFolders.Options.Cast<string>().ToList());
			// "[None]" and "[Cancel]" bracket the named folders, which stay sorted by the current
			// culture.
			Assert.Equal("[None]", folders[0]);
			Assert.Equal("[Cancel]", folders.Last());
			List<string> named = folders.GetRange(1, folders.Count - 2);
			Assert.Contains("Clip Art", named);
			Assert.Equal(named.OrderBy(f => f, StringComparer.CurrentCulture), named);

			// Choice.Chosen finds the option by IndexOf, so the string must equal a listed folder;
			// "[Cancel]" starts no download.
			OnApp(() => { iface.DownloadFolders.Chosen = "[Cancel]"; iface.DownloadTo(); });
			Assert.Null(YougleInterface.DLThread);
			OnApp(() => { iface.Movies.ChosenIndex = 1; iface.DownloadFolders.Chosen = "Clip Art"; iface.DownloadTo(); });
			WaitFor(() => File.Exists(Videos + "Clip Art/second - Clip Store.mp4"));
			Close();
		}

		[Fact]
		public void SwitchDownloaderStartsThenShutsItDown()
		{
			YougleInterface iface = Launch("Video");
			// The call returns 1 when it starts the downloader and 2 when it shuts it down.
			Assert.Equal(1, OnApp(() => iface.SwitchDownloader()));
			Assert.True(DownloaderListening());
			Assert.Equal(2, OnApp(() => iface.SwitchDownloader()));
			WaitFor(() => !DownloaderListening());
			Close();
		}

		[Fact]
		public void FeedbackShowsOneEntryAtATimeForThreeSeconds()
		{
			Launch("Video");
			Feedback feed = OnApp(() => new Feedback());
			OnApp(() => { feed.Message("one"); feed.Error("two"); feed.Download("three"); });
			Assert.Equal("one", OnApp(() => feed.Text));
			Stopwatch watch = Stopwatch.StartNew();
			WaitOnApp(() => feed.Text == "two");
			// Each queued entry shows for about three seconds; the range allows for timing slack.
			Assert.InRange(watch.ElapsedMilliseconds, 2500, 4500);
			Assert.Equal("resx://YougleVista/YougleVista.Resources/Error", OnApp(() => feed.Image));
			WaitOnApp(() => feed.Text == "three");
			WaitOnApp(() => feed.Text == "");

			QueuedFeedback working = OnApp(() => feed.Working("busy"));
			// A working entry outlasts the three-second turn, an instant message replaces it at
			// once, and Done clears the text.
			Thread.Sleep(3500);
			Assert.Equal("busy", OnApp(() => feed.Text));
			OnApp(() => feed.InstantFeedback("now"));
			Assert.Equal("now", OnApp(() => feed.Text));
			OnApp(() => working.Done());
			Assert.Equal("", OnApp(() => feed.Text));
			Close();
		}
	}
}
