using System;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;
using YougleVista;
using static Yougle.Tests.Host;

namespace Yougle.Tests
{
	// Sources against the maker's site: the update check, source updates, getting and removing
	// sources. The site's list.php is made by each test.
	[Collection("Add-in")]
	public class SourcesTests : IDisposable
	{
		const string Site = "www.ixsato.example/";
		const string List = Site + "products/mce/vista/youglevista/sources/list.php";
		static readonly byte[] TestSourcesDll = File.ReadAllBytes(Top + "tests/TestSources/bin/TestSources.dll");

		/// <summary>
		/// Builds one source entry of list.php: desc is the name plus " clips", the image is named
		/// after the source, and file is a path under the sources directory.
		/// </summary>
		static string Source(string name, string rating, string media, string version, string file)
		{
			return "<source name=\"" + name + "\" desc=\"" + name + " clips\" image=\"http://www.ixsato.example/" + name + ".png\" rating=\"" + rating
				+ "\" media=\"" + media + "\" version=\"" + version + "\" file=\"/products/mce/vista/youglevista/sources/" + file + "\" />";
		}

		public void Dispose()
		{
			foreach (string file in new[] { List, Site + "updates/youglevista/current.version" })
				File.Delete(WebRoot + file);
			foreach (string file in Directory.GetFiles(Sources).Concat(Directory.GetFiles(AddIn + "Incoming")))
				File.Delete(file);
			File.Delete(AddIn + "version.txt");
			// The tests replace or remove this source, so each test starts from the same installed
			// copy.
			File.Copy(Bin + "Soapbox.dll", Sources + "Soapbox.dll");
		}

		[Fact]
		public void TheUpdateCheckTellsOfANewerRelease()
		{
			// The site announces release 0.5.0.
			Serve(Site + "updates/youglevista/current.version", "0.5.0");
			YougleInterface iface = Launch("Video");
			Assert.Equal("Yougle 0.5.0 Is Now Released", iface.Outdated);
			// With version.txt naming the same release, the next launch reports nothing.
			File.WriteAllText(AddIn + "version.txt", "0.5.0");
			iface = Launch("Video");
			Assert.Null(iface.Outdated);
			// With no announcement at all, the launch still reports nothing and still loads the
			// installed source.
			File.Delete(WebRoot + Site + "updates/youglevista/current.version");
			iface = Launch("Video");
			Assert.Null(iface.Outdated);
			Assert.Contains("MSN Soapbox", Providers(iface));
			Close();
		}

		[Fact]
		public void AnUpdatedSourceArrivesInIncomingAndIsInstalledOnTheNextLaunch()
		{
			// The update is the installed file with 16 zero bytes appended, so it can be told
			// apart from the installed copy byte for byte.
			byte[] update = File.ReadAllBytes(Bin + "Soapbox.dll").Concat(new byte[16]).ToArray();
			Serve(Site + "products/mce/vista/youglevista/sources/Soapbox.dll", update);
			Serve(List, "<sources>" + Source("MSN Soapbox", "M", "Video", "1.1", "Soapbox.dll") + "</sources>");
			// Only output written after this point counts for this test.
			int mark = Output().Length;
			// A connection that drops halfway through the file leaves the source as it was.
			WebRequest.DefaultWebProxy = new WebProxy(DroppingProxy("Soapbox.dll"));
			try
			{
				Launch("Video");
			}
			finally
			{
				WebRequest.DefaultWebProxy = new WebProxy(Environment.GetEnvironmentVariable("http_proxy"));
			}
			// The dropped transfer leaves no file in Incoming, no version file and no completion
			// message.
			Assert.False(File.Exists(AddIn + "Incoming/Soapbox.dll"));
			Assert.False(File.Exists(Sources + "MSN Soapbox.version"));
			Assert.DoesNotContain("Update Complete", Output().Substring(mark));

			Launch("Video");
			// The message may appear after Launch returns, so the test polls for it.
			WaitFor(() => Output().Substring(mark).Contains("Update Complete: Some sources have been updated."));
			// The second launch puts the full update in Incoming and records version 1.1, while
			// Sources still holds the old file.
			Assert.Equal(update, File.ReadAllBytes(AddIn + "Incoming/Soapbox.dll"));
			Assert.Equal("1.1", File.ReadAllText(Sources + "MSN Soapbox.version").Trim());

			// Only the third launch moves the file from Incoming into Sources.
			YougleInterface iface = Launch("Video");
			Assert.False(File.Exists(AddIn + "Incoming/Soapbox.dll"));
			Assert.Equal(update, File.ReadAllBytes(Sources + "Soapbox.dll"));
			Assert.Contains("MSN Soapbox", Providers(iface));
			Close();
		}

		[Fact]
		public void GetMoreSourcesOffersTheSitesOtherSourcesAndInstallsOne()
		{
			Serve(Site + "products/mce/vista/youglevista/sources/Paged Clips.dll", TestSourcesDll);
			// Four entries: the installed Soapbox (Video), Paged Clips (Animation, G), Late
			// Cartoons (Animation, A) and Radio Waves (Audio).
			Serve(List, "<sources>" + Source("MSN Soapbox", "M", "Video", "1.0", "Soapbox.dll") + Source("Paged Clips", "G", "Animation", "2.0", "Paged Clips.dll")
				+ Source("Late Cartoons", "A", "Animation", "1.0", "Late.dll") + Source("Radio Waves", "G", "Audio", "1.0", "Radio.dll") + "</sources>");
			YougleInterface iface = Launch("Animations");
			Open(iface, "Get More Sources");
			// Under the default settings in the Animations context, Paged Clips is the only source
			// offered.
			Assert.Equal(new[] { "Paged Clips", "Back To Installed Sources" }, Providers(iface));
			Open(iface, "Back To Installed Sources");
			// With no animation source installed, the installed list holds only the entry that
			// leads to the site.
			Assert.Equal(new[] { "Get More Sources" }, Providers(iface));

			OnApp(() => iface.SourceType = 4);
			Open(iface, "Filtered Sources");
			OnApp(() => iface.SourceType = 3);
			Open(iface, "Get More Sources");
			// After these SourceType steps, Late Cartoons is offered as well.
			Assert.Equal(new[] { "Paged Clips", "Late Cartoons", "Back To Installed Sources" }, Providers(iface));
			// A connection that drops halfway through the file installs nothing.
			int mark = Output().Length;
			WebRequest.DefaultWebProxy = new WebProxy(DroppingProxy("Paged Clips.dll"));
			try
			{
				Open(iface, "Paged Clips");
				// Choosing a source starts its download, and the failure shows up only in the
				// output.
				WaitFor(() => Output().Substring(mark).Contains("Error Downloading: Could Not Download Source"));
			}
			finally
			{
				WebRequest.DefaultWebProxy = new WebProxy(Environment.GetEnvironmentVariable("http_proxy"));
			}
			Assert.False(File.Exists(Sources + "Paged Clips.dll"));
			// Reopening until Late Cartoons appears makes sure the list has loaded again before
			// the next choice.
			WaitFor(() => { Open(iface, "Get More Sources"); return Providers(iface).Contains("Late Cartoons"); });
			Open(iface, "Paged Clips");
			WaitFor(() => Providers(iface).Contains("Paged Clips"));
			Assert.Equal(TestSourcesDll, File.ReadAllBytes(Sources + "Paged Clips.dll"));
			// The version file takes the version given in the list entry.
			Assert.Equal("2.0", File.ReadAllText(Sources + "Paged Clips.version").Trim());

			File.Delete(WebRoot + List);
			iface = Launch("Animations");
			Open(iface, "Get More Sources");
			// With list.php gone, opening the site's list reports that it is unavailable.
			Assert.Contains("Source List Unavailable: The source list can not be downloaded", Output());
			Close();
		}

		[Fact]
		public void RemoveSourceMarksItAndTheNextLaunchDeletesIt()
		{
			File.WriteAllBytes(Sources + "Paged Clips.dll", TestSourcesDll);
			File.WriteAllText(Sources + "Paged Clips.version", "2.0");
			Serve(List, "<sources>" + Source("Paged Clips", "G", "Animation", "2.0", "Paged Clips.dll") + "</sources>");
			YougleInterface iface = Launch("Animations");
			Assert.Equal("Paged Clips", Providers(iface)[0]);
			OnApp(() => iface.RemoveSource());
			// The first removal only marks the file with a .del sibling.
			Assert.True(File.Exists(Sources + "Paged Clips.dll.del"));
			OnApp(() => iface.RemoveSource());
			// A second call removes the mark again, and a third sets it, so the next launch has a
			// marked file.
			Assert.False(File.Exists(Sources + "Paged Clips.dll.del"));
			OnApp(() => iface.RemoveSource());

			iface = Launch("Animations");
			Assert.False(File.Exists(Sources + "Paged Clips.dll"));
			// The marked source and its version file are both deleted at startup.
			Assert.False(File.Exists(Sources + "Paged Clips.version"));
			Assert.Equal(new[] { "Get More Sources" }, Providers(iface));
			OnApp(() => { iface.SourceType = 4; iface.RemoveSource(); });
			// With SourceType 4, RemoveSource marks nothing.
			Assert.Empty(Directory.GetFiles(Sources, "*.del"));
			Close();
		}
	}
}
