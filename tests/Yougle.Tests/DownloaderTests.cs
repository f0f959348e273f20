/*
 * Runs the video downloader as a separate mono process and drives it through DownloadQueue,
 * checking what lands in a fresh temporary folder for each test. The constructor kills any running
 * downloader and serves the clip files; Dispose kills it again and deletes the folder. Each test
 * first waits until port 8092 accepts connections, so the downloader is ready before it is used.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;
using YougleVista;
using static Yougle.Tests.Host;

namespace Yougle.Tests
{
	// The downloader as its own process, commanded through the add-in's remoting client.
	[Collection("Add-in")]
	public class DownloaderTests : IDisposable
	{
		/// <summary>
		/// The trailing slash lets Folder + "big" name a file inside the folder, and the Guid gives
		/// each test instance its own folder.
		/// </summary>
		readonly string Folder = Path.Combine(Path.GetTempPath(), "yougle-dl-" + Guid.NewGuid()) + "/";

		public DownloaderTests()
		{
			// Killing leftovers first keeps port 8092 free, so DownloaderListening can only
			// succeed once this test's downloader has started.
			StopDownloaders();
			Directory.CreateDirectory(Folder);
			// Six million zero bytes, whose length is checked after the download.
			Serve("clips.example/big.avi", new byte[6000000]);
			Serve("clips.example/small.mp4", new byte[1000]);
			Serve("clips.example/notes.txt", "no video");
			Serve("clips.example/cover.jpg", new byte[100]);
			Serve("clips.example/trailer.flv.txt", "flash");
		}

		public void Dispose()
		{
			StopDownloaders();
			Directory.Delete(Folder, true);
		}

		[Fact]
		public void ASecondStartExitsWhileTheFirstServes()
		{
			Process first = StartDownloader();
			WaitFor(DownloaderListening);
			Process second = StartDownloader();
			// The second instance must exit within ten seconds while the first keeps running.
			Assert.True(second.WaitForExit(10000));
			Assert.False(first.HasExited);
		}

		[Fact]
		public void QueuedItemsArriveInOrderWithTheirExtensions()
		{
			StartDownloader();
			WaitFor(DownloaderListening);
			DownloadQueue queue = new DownloadQueue();
			queue.StartDownload("http://clips.example/big.avi", Folder + "big");
			// The expected file list has no "again" entry, so this second request for the same URL
			// leaves no file.
			queue.StartDownload("http://clips.example/big.avi", Folder + "again");
			queue.StartDownload("http://clips.example/notes.txt", Folder + "notes");
			queue.StartDownload("http://clips.example/cover.jpg", Folder + "cover");
			queue.StartDownload("http://clips.example/trailer.flv.txt", Folder + "trailer");
			queue.StartDownload("http://clips.example/small.mp4", Folder + "small");
			// A null status means the queue has emptied.
			WaitFor(() => queue.GetDownloadStatus() == null);
			// Destinations carry no extension, and the expected names show how one is chosen: .avi
			// and .mp4 are kept, trailer.flv.txt becomes trailer.flv, and the .txt and .jpg
			// requests leave nothing.
			Assert.Equal(new[] { "big.avi", "small.mp4", "trailer.flv" }, Directory.GetFiles(Folder).Select(Path.GetFileName).OrderBy(f => f));
			Assert.Equal(6000000, new FileInfo(Folder + "big.avi").Length);
			// big.avi, queued first, must be finished no later than small.mp4.
			Assert.True(File.GetLastWriteTimeUtc(Folder + "big.avi") <= File.GetLastWriteTimeUtc(Folder + "small.mp4"));
		}

		[Fact]
		public void ADroppedConnectionKeepsNoFileAndTheQueueGoesOn()
		{
			// This proxy reaches the child process as http_proxy and cuts big.avi off halfway.
			StartDownloader(DroppingProxy("big.avi"));
			WaitFor(DownloaderListening);
			DownloadQueue queue = new DownloadQueue();
			queue.StartDownload("http://clips.example/big.avi", Folder + "big");
			queue.StartDownload("http://clips.example/small.mp4", Folder + "small");
			WaitFor(() => queue.GetDownloadStatus() == null);
			// The half-written big.avi is gone and the later small.mp4 still arrived.
			Assert.Equal(new[] { "small.mp4" }, Directory.GetFiles(Folder).Select(Path.GetFileName));
		}

		[Fact]
		public void StatusTellsTheCurrentDownloadUntilTheQueueIsEmpty()
		{
			StartDownloader();
			WaitFor(DownloaderListening);
			DownloadQueue queue = new DownloadQueue();
			queue.StartDownload("http://clips.example/big.avi", Folder + "big");
			YougleDownloaderMessage status = null;
			// The assignment inside the lambda keeps the last status for the checks below.
			WaitFor(() => (status = queue.GetDownloadStatus()) != null && status.Destination != null);
			// Title and URL echo the request, while Destination has the extension added.
			Assert.Equal(Folder + "big", status.Title);
			Assert.Equal("http://clips.example/big.avi", status.URL);
			Assert.Equal(Folder + "big.avi", status.Destination);
			// State is a string holding a fraction between 0 and 1.
			double state = double.Parse(status.State);
			Assert.InRange(state, 0, 1);
			WaitFor(() => queue.GetDownloadStatus() == null);
		}

		[Fact]
		public void ARemoteShutdownEndsTheDownloader()
		{
			Process downloader = StartDownloader();
			WaitFor(DownloaderListening);
			DownloadQueue queue = new DownloadQueue();
			queue.CheckDownloadInterface();
			// SwitchApplication returns false here, and the downloader then exits within ten
			// seconds.
			Assert.False(queue.SwitchApplication());
			Assert.True(downloader.WaitForExit(10000));
		}

		[Fact]
		public void AnUnusedDownloaderEndsAfterAMinute()
		{
			Process downloader = StartDownloader();
			WaitFor(DownloaderListening);
			// Still running after 50 seconds but gone within the next 20 seconds.
			Assert.False(downloader.WaitForExit(50000));
			Assert.True(downloader.WaitForExit(20000));
		}
	}
}
