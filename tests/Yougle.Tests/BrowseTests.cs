/*
 * End-to-end tests of browsing in the add-in: each test launches it in one media context, drives
 * the interface through the host helpers, and checks what the add-in lists, which catalogue URLs
 * it asks for, and what it prints or saves. Catalogue answers come from the local web server's
 * sample folder, so the request log shows each full URL the add-in fetched. Several tests copy the
 * test sources into the Sources folder first and delete them in a finally block, so a failure does
 * not leave them installed for later tests.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.MediaCenter;
using Xunit;
using YougleVista;
using static Yougle.Tests.Host;

namespace Yougle.Tests
{
	/// <summary>
	/// xUnit runs the tests of one collection one after another; the download tests share this
	/// collection because both drive the same host, output and web folder.
	/// </summary>
	[Collection("Add-in")]
	public class BrowseTests
	{
		const string Catalog = "http://edge3.catalog.video.msn.com/";
		/// <summary>
		/// The paging and encoding tail that each catalogue request ends with; tests compare whole
		/// URLs, so the query order matters.
		/// </summary>
		const string Paging = "&ps=100&ind=&rct=&sd=-1&ff=88&vs=0&responseEncoding=rss";

		/// <summary>
		/// The web server prints the method, a space and the full URL, so matching on " " plus the
		/// URL counts only that exact address; times lets a test wait for a repeat of a URL already
		/// fetched.
		/// </summary>
		static void WaitForRequest(string url, int times = 1)
		{
			WaitFor(() => Requests().Count(r => r.EndsWith(" " + url)) >= times);
		}

		[Fact]
		public void LaunchShowsTheLoadingScreenAndTheInstalledSources()
		{
			// Only the output written after this point is checked, so pages printed by earlier
			// tests cannot satisfy the assertion.
			int mark = Output().Length;
			YougleInterface iface = Launch("Video");
			Assert.Contains("Page: resx://YougleVista/YougleVista.Resources/LoadingScreen", Output().Substring(mark));
			// "Get More Sources" comes last in each list shown in these tests; with no test
			// sources installed, Video lists only the built-in Soapbox source.
			Assert.Equal(new[] { "MSN Soapbox", "Get More Sources" }, Providers(iface));
			Close();
			Assert.Contains("Yougle Vista Started", File.ReadAllText(AddIn + "Interface.log"));

			iface = Launch("Settings");
			Assert.Equal(new[] { "Filtered Sources", "'Native' Flash Video" }, Providers(iface));
			Close();
			Assert.Contains("CloseApplication", Output().Substring(mark));
		}

		[Fact]
		public void MediaTypesWrapAndListOnlyTheirSources()
		{
			InstallTestSources();
			try
			{
				YougleInterface iface = Launch("Video");
				Assert.Equal(new[] { "Clip Store", "MSN Soapbox", "Get More Sources" }, Providers(iface));
				// The five source types run from 0 to 4 and wrap: -1 from 0 gives 4, the settings
				// list, and +1 from 4 gives 0 again.
				OnApp(() => iface.ChangeSourceType(-1));
				Assert.Equal(4, iface.SourceType);
				Assert.Equal("Filtered Sources", Providers(iface)[0]);
				OnApp(() => iface.ChangeSourceType(+1));
				Assert.Equal(0, iface.SourceType);
				// Type 1 lists only the audio source, 2 the picture source and 3 the animation
				// source, as the following steps show.
				OnApp(() => iface.SourceType = 1);
				Assert.Equal(new[] { "Radio Waves", "Get More Sources" }, Providers(iface));
				// A source with no filters lists its media at once, and offers 'none'.
				Open(iface, "Radio Waves");
				WaitOnApp(() => iface.Feed.Text == "No More Results");
				Pick(iface, 0, "none");
				OnApp(() => iface.ChangeSourceType(+1));
				Assert.Equal(new[] { "Photo Wall", "Get More Sources" }, Providers(iface));
				OnApp(() => iface.ChangeSourceType(+1));
				Assert.Equal(new[] { "Paged Clips", "Get More Sources" }, Providers(iface));
				OnApp(() => { iface.ChangeSourceType(+1); iface.ChangeSourceType(+1); });
				Assert.Equal(0, iface.SourceType);
				Close();
			}
			finally
			{
				File.Delete(Sources + "TestSources.dll");
			}
		}

		[Fact]
		public void SettingsShowAdultSourcesBehindThePinAndKeepTheFlashMethod()
		{
			InstallTestSources();
			try
			{
				// The environment is set before launch: one rating system is enabled and the PIN
				// prompt answers true.
				YougleInterface iface = Launch("Settings", env =>
				{
					env.ParentalControls["ESRB"] = new ParentalControlSetting { Enabled = true, MaxAllowed = 5 };
					env.ParentalControls.PinCorrect = true;
				});
				// Opening the filtered entry prompts for the PIN; with a correct PIN the entry
				// becomes "Unfiltered Sources" and the adult-rated source appears under Video.
				Open(iface, "Filtered Sources");
				Assert.Contains("PromptForPin: True", Output());
				Assert.Equal("Unfiltered Sources", Providers(iface)[0]);
				OnApp(() => iface.SourceType = 0);
				Assert.Contains("Night Shows", Providers(iface));
				OnApp(() => iface.SourceType = 4);
				// Opening the entry again hides the adult source once more.
				Open(iface, "Unfiltered Sources");
				OnApp(() => iface.SourceType = 0);
				Assert.DoesNotContain("Night Shows", Providers(iface));

				OnApp(() => iface.SourceType = 4);
				// Opening the Flash entry sets the playback method to 1 and relabels the entry;
				// after a source-type change the setting is in the saved file, and a new launch
				// shows the relabelled entry, which sets the method back to 0.
				Open(iface, "'Native' Flash Video");
				Assert.Equal(1, iface.FLVPlaybackMethod);
				Assert.Equal("Embedded Flash Video", Providers(iface)[1]);
				OnApp(() => iface.SourceType = 0);
				Assert.Contains("<setting name=\"FLVMethod\">1</setting>", File.ReadAllText(AddIn + "DownloadFolders.xml"));
				iface = Launch("Settings");
				Assert.Equal("Embedded Flash Video", Providers(iface)[1]);
				Open(iface, "Embedded Flash Video");
				OnApp(() => iface.SourceType = 0);
				Assert.Equal(0, iface.FLVPlaybackMethod);
				Close();
			}
			finally
			{
				File.Delete(Sources + "TestSources.dll");
			}
		}

		static YougleInterface OpenSoapbox()
		{
			YougleInterface iface = Launch("Video");
			Open(iface, "MSN Soapbox");
			// Opening Soapbox fetches its featured list first; WaitFor on a known title makes sure
			// the list has been filled, not only requested.
			WaitForRequest(Catalog + "VideoByTag.aspx?mk=uv-en-us&tag=featuredvideos&ns=Gallery&sf=ActiveStartDate" + Paging);
			WaitFor(() => Movies(iface).Contains("Owl Blinks"));
			return iface;
		}

		[Fact]
		public void OpeningSoapboxShowsItsFilterTreeAndTheDefaultList()
		{
			YougleInterface iface = OpenSoapbox();
			Assert.Equal(new[] { "lists >", "channels >", "search >" }, Level(iface, 0));
			// The titles are kept as the feed gives them, including "&" and "<3".
			Assert.Equal(new[] { "Cat & Dog", "Surfing Dog", "Parrot Sings", "Goat Yells", "Horse Dance <3", "Owl Blinks" }, Movies(iface));
			YougleMovieObject first = OnApp(() => (YougleMovieObject)iface.Movies.Options[0]);
			// The expected image address ends in a space, as the sample feed gives it.
			Assert.Equal("http://images.soapbox.msn.com/catdog.jpg ", first.Image);
			Assert.Equal("Cat & Dog", first.Description);

			string[] spans = { "this hour", "this day", "this week", "this month", "ever" };
			Pick(iface, 0, "lists >");
			Assert.Equal(new[] { "featured", "top rated >", "top favourites >", "most commented >", "most recent" }, Level(iface, 1));
			Pick(iface, 1, "top rated >");
			Assert.Equal(spans, Level(iface, 2));
			Pick(iface, 1, "top favourites >");
			Assert.Equal(spans, Level(iface, 2));
			Pick(iface, 0, "channels >");
			// Sixteen channels are offered; an entry ending in " >" opens a further level rather
			// than asking the catalogue.
			Assert.Equal(16, Level(iface, 1).Count);
			Pick(iface, 1, "autos >");
			Assert.Equal(new[] { "most recent", "top rated >", "top favourites >", "most commented >" }, Level(iface, 2));
			Pick(iface, 2, "most commented >");
			Assert.Equal(spans, Level(iface, 3));
			Close();
		}

		[Fact]
		public void ATerminalFilterAsksTheCatalogueWithTheJoinedQueryAndASearchFollows()
		{
			YougleInterface iface = OpenSoapbox();
			Pick(iface, 0, "lists >");
			Pick(iface, 1, "top rated >");
			Pick(iface, 2, "this week");
			// A terminal filter sends the query parts of the picked path joined into one URL: the
			// parts of "lists", "top rated" and "this week" here.
			WaitForRequest(Catalog + "VideoByTag.aspx?mk=uv-en-us&st=3&ns=VideoScrubber&tag=done&sf=WeeklyCount" + Paging);
			Pick(iface, 0, "channels >");
			Pick(iface, 1, "animals >");
			Pick(iface, 2, "top rated >");
			Pick(iface, 3, "this day");
			WaitForRequest(Catalog + "VideoByTag.aspx?mk=uv-en-us&ns=Category&tag=8118b646-92c6-4051-a1eb-40ef4ee49ec1&st=3&sf=DailyCount" + Paging);
			// A search after the deeper levels were emptied in place.
			Search(iface, "d", "o", "g", "x");
			// The typed letters were d, o, g, x with the last removed, so the query is "dog".
			WaitForRequest(Catalog + "Search.aspx?mk=uv-en-us&st=8&sf=Relevance&q=dog" + Paging);
			WaitFor(() => Movies(iface).SequenceEqual(new[] { "Kitten Search Result", "Second Kitten" }));
			Close();
		}

		/// <summary>
		/// Picks the search branch and its text entry, types the letters, removes the last one,
		/// then submits.
		/// </summary>
		static void Search(YougleInterface iface, params string[] letters)
		{
			Pick(iface, 0, "search >");
			Pick(iface, 1, "enter text");
			OnApp(() =>
			{
				// The chosen index is set on the sub-filter list before typing.
				iface.SubFilters.ChosenIndex = 2;
				foreach (string letter in letters)
					iface.AddSearchLetter(letter);
				iface.RemoveSearchLetter();
				// The text box submits once more for each of the six events a typed letter raises.
				for (int i = 0; i <= 6; i++)
					iface.TextEntryDone();
			});
		}

		[Fact]
		public void SearchAsksForTheTypedTextAndKeepsItAsAFilter()
		{
			YougleInterface iface = OpenSoapbox();
			Search(iface, "c", "a", "t", "SPACE", "x");
			// The trailing space typed as SPACE appears as "+" in the query: "cat" plus SPACE
			// gives q=cat+.
			WaitForRequest(Catalog + "Search.aspx?mk=uv-en-us&st=8&sf=Relevance&q=cat+" + Paging);
			WaitFor(() => Movies(iface).SequenceEqual(new[] { "Kitten Search Result", "Second Kitten" }));
			// The submitted text is added as a further filter next to "enter text".
			Assert.Equal(new[] { "enter text", "cat " }, Level(iface, 1));
			Close();
		}

		[Fact]
		public void AnEmptySearchOrFeedEndsTheListQuietly()
		{
			YougleInterface iface = OpenSoapbox();
			// The search answer is replaced by an empty channel; the finally block copies the
			// sample file back so later tests see the usual results.
			Serve("edge3.catalog.video.msn.com/Search.aspx", "<rss><channel></channel></rss>");
			try
			{
				Search(iface);
				WaitForRequest(Catalog + "Search.aspx?mk=uv-en-us&st=8&sf=Relevance&q=" + Paging);
				// The feed's message is set on the loading thread, before the list is emptied.
				WaitOnApp(() => iface.Feed.Text == "No More Results" && iface.Movies.Options.Count == 0);
				Close();
			}
			finally
			{
				File.Copy(Top + "stubs/WebServer/sample/edge3.catalog.video.msn.com/Search.aspx", WebRoot + "edge3.catalog.video.msn.com/Search.aspx", true);
			}
		}

		[Fact]
		public void ChoosingNearTheEndLoadsTheNextPageUntilTheLast()
		{
			InstallTestSources();
			try
			{
				YougleInterface iface = Launch("Animations");
				Open(iface, "Paged Clips");
				WaitFor(() => Movies(iface).Count == 10);
				// Index 4 then 5 of a 10-item list: after choosing 5 the second page is appended,
				// 20 items in all.
				OnApp(() => iface.Movies.ChosenIndex = 4);
				OnApp(() => iface.Movies.ChosenIndex = 5);
				WaitFor(() => Movies(iface).Count == 20);
				Assert.Equal("Page 2 Clip 0", Movies(iface)[10]);
				OnApp(() => iface.Movies.ChosenIndex = 19);
				// PagedSource's second page reports no more pages, so choosing the last item must
				// not load a third; the pause gives a wrong load time to show.
				System.Threading.Thread.Sleep(2500);
				Assert.Equal(20, Movies(iface).Count);
				// The source names its filter "All"; the list shows it in lower case.
				Pick(iface, 0, "all");
				WaitFor(() => Movies(iface).Count == 10);
				Close();
			}
			finally
			{
				File.Delete(Sources + "TestSources.dll");
			}
		}

		[Fact]
		public void ASourceSettingIsKeptForTheNextLaunch()
		{
			InstallTestSources();
			try
			{
				YougleInterface iface = Launch("Animations");
				Open(iface, "Paged Clips");
				WaitFor(() => Movies(iface).Count == 10);
				Pick(iface, 0, "settings >");
				Pick(iface, 1, "quality >");
				Pick(iface, 2, "high & low");
				// A picked setting value has status 2; relaunching and reopening shows the same
				// status, so the choice is kept between launches.
				Assert.Equal(2, Status(iface, 2, "high & low"));
				// This source-type change is followed by the settings being on disk, as the
				// relaunch below shows.
				OnApp(() => iface.ChangeSourceType(0));
				iface = Launch("Animations");
				Open(iface, "Paged Clips");
				WaitFor(() => Movies(iface).Count == 10);
				Pick(iface, 0, "settings >");
				Pick(iface, 1, "quality >");
				Assert.Equal(2, Status(iface, 2, "high & low"));
				Close();
			}
			finally
			{
				File.Delete(Sources + "TestSources.dll");
			}
		}

		/// <summary>
		/// Returns the status of the value with the given text at one filter level, or -1 if that
		/// level has no such value.
		/// </summary>
		static int Status(YougleInterface iface, int level, string text)
		{
			return OnApp(() =>
			{
				foreach (object V in ((YougleSubFilter)iface.SubFilters.Options[level]).Values.Options)
					if (((YougleFilterValue)V).Text == text)
						return ((YougleFilterValue)V).Status;
				return -1;
			});
		}

		[Fact]
		public void SaveFilterMarksAFilterThatTheSourceOffersAgain()
		{
			YougleInterface iface = OpenSoapbox();
			// A top-level filter is not saved.
			OnApp(() => iface.SaveFilter());
			Pick(iface, 0, "lists >");
			Pick(iface, 1, "most recent");
			string mostRecent = Catalog + "VideoByTag.aspx?mk=uv-en-us&sf=ActiveStartDate&ns=VideoScrubber&tag=done" + Paging;
			WaitForRequest(mostRecent);
			OnApp(() => iface.SaveFilter());
			// Saving the picked filter marks it with status 1.
			Assert.Equal(1, Status(iface, 1, "most recent"));

			Open(iface, "MSN Soapbox");
			// Reopening the source asks for the saved filter at once, the second request for this
			// URL, and lists it first at its level.
			WaitForRequest(mostRecent, 2);
			Pick(iface, 0, "lists >");
			Assert.Equal(new[] { "most recent", "featured" }, Level(iface, 1).Take(2));
			Assert.Equal(1, Status(iface, 1, "most recent"));
			Pick(iface, 1, "most recent");
			OnApp(() => iface.SaveFilter());
			// Saving a filter that is already marked clears the mark, status 0.
			Assert.Equal(0, Status(iface, 1, "most recent"));

			// After the filter is unmarked, a further save and a source-type change leave no
			// filter element in the saved file.
			OnApp(() => iface.SaveFilter());
			OnApp(() => iface.ChangeSourceType(0));
			Assert.DoesNotContain("<filter ", File.ReadAllText(AddIn + "DownloadFolders.xml"));
			Close();
		}

		[Fact]
		public void PlayStreamsTheFeedsLinkFullScreen()
		{
			YougleInterface iface = OpenSoapbox();
			int mark = Output().Length;
			OnApp(() => { iface.Movies.ChosenIndex = 1; ((YougleMovieObject)iface.Movies.Chosen).Play(); });
			string address = "http://soapbox.msn.com/streamingurl.aspx?vid=00000002-0000-0000-0000-000000000000";
			// Playing opens the feed's link as video and then goes full screen, in consecutive
			// output lines.
			Assert.Contains("PlayMedia: Video " + address + "\nGoToFullScreen", Output().Substring(mark));
			// The played address is also put on the clipboard.
			Assert.Equal(address, OnApp(() => System.Windows.Forms.Clipboard.GetText()));
			Close();
		}
	}
}
