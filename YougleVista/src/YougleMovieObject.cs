/*
 * Wraps one provider movie record for the Media Center UI, exposing its name, description,
 * thumbnail and a state image, and carries out the save, play and download actions on it.
 * GetSuggestedFile is the hub: it ranks the record's URLs by format and streamability, passes the
 * winner through the active provider, and for one prefixed result resolves the final link through
 * a form POST. Play, Save and the URL property all go through it, so each call repeats the ranking
 * and the provider lookup. State records whether the item was played or downloaded, and StateImage
 * exposes it with change notices so bound views refresh.
 */
using System;
using System.Net;
using System.Text;
using System.Timers;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.UI;
using System.Web;
using Microsoft.Win32;

namespace YougleVista
{
	public	class	YougleMovieObject	:	ModelItem
	{
		/// <summary>
		/// The provider record behind this item; the parameterless constructor leaves it null, and
		/// GetSuggestedFile answers that with an empty string.
		/// </summary>
		YougleSDK.YougleMovie						Mv;
		/// <summary>
		/// Holds 0, 1 or 2, which StateImage reads as none, playing and downloading.
		/// </summary>
		int											State;
		private bool								SubItem;

		/// <summary>
		/// Shared by every instance, so once it is set the promotional stream in Play is not chosen
		/// again for the rest of the process.
		/// </summary>
		public static bool ShownAd = false;


		public	YougleMovieObject()
		{
			Mv = null;
			State = 0;
			SubItem = false;
		}

		public	YougleMovieObject(YougleSDK.YougleMovie M)
		{
			Mv = M;
			State = 0;
			SubItem = false;
		}

		/// <summary>
		/// Saves the picture under My Pictures\Yougle, in a per-provider subfolder unless a
		/// UserDonated registry value exists, in which case the chosen download folder is used. All
		/// failures are swallowed, and a picture that was not read to its end is not kept.
		/// </summary>
		public	void	Save()
		{
			String		Param;

			// Reading URL runs GetSuggestedFile(0), including the provider's Play call; the
			// property is read again further down, and each read repeats that work.
			Param = URL;

			String			Path = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
			Path += "\\Yougle";

			if (!Directory.Exists(Path))
				Directory.CreateDirectory(Path);

			String			Paid = (String) Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\IxsaTo\Yougle Vista", "UserDonated", "");

			// Without a UserDonated value the subfolder is named after the active provider; with
			// one, the chosen download folder name is used instead.
			if ((Paid == null) || (Paid == ""))
				Path = Path + "\\" + YougleInterface.ActiveProvider.Name;
			else
				Path = Path + "\\" + YougleInterface.Active._DownloadFolders.Chosen;

			try
			{
				if (!Directory.Exists(Path))
					Directory.CreateDirectory(Path);

				// Folder is the full target directory with exactly one trailing separator, so the
				// prefix test below cannot accept a sibling such as "Yougle\Cats2" as lying inside
				// "Yougle\Cats".
				String	Folder = System.IO.Path.GetFullPath(Path).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;

				Path = Path + "\\" + MakeValidFileName(Name);

				// A name that resolves outside the target folder ends the save quietly, with
				// nothing written.
				if (!System.IO.Path.GetFullPath(Path).StartsWith(Folder, StringComparison.OrdinalIgnoreCase))
					return;

				// Each check appends on its own: a URL with none of these extensions leaves the
				// file without one, and a URL containing two of them gets both.
				String	TestURL = URL.ToLower();

				if (TestURL.IndexOf(".jpg") != -1)
					Path += ".jpg";

				if (TestURL.IndexOf(".jpeg") != -1)
					Path += ".jpeg";

				if (TestURL.IndexOf(".gif") != -1)
					Path += ".gif";

				if (TestURL.IndexOf(".png") != -1)
					Path += ".png";
		
				HttpWebRequest			Request = null;
				HttpWebResponse			Response = null;

				// A failed first request is issued once more; if that also fails, the exception
				// reaches the outer catch and nothing is saved.
				try
				{
					Request = (HttpWebRequest) WebRequest.Create(URL);
					Request.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0b; Windows NT 6.0)";

					Response = (HttpWebResponse)Request.GetResponse();
				}
				catch
				{
					Request = (HttpWebRequest) WebRequest.Create(URL);
					Request.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0b; Windows NT 6.0)";

					Response = (HttpWebResponse)Request.GetResponse();
				}

				Int64		LengthOfFile = 0;

				// A missing or unparsable Content-Length leaves the length at zero.
				try
				{
					LengthOfFile = int.Parse(Response.Headers["Content-Length"]);
				}
				catch
				{
					LengthOfFile = 0;
				}

				YougleInterface._Feed.Message("Saving Picture");

				Stream					ResponseStream = Response.GetResponseStream();
				BinaryReader			Reader = new BinaryReader(ResponseStream);
				BinaryWriter			Writer;

				try
				{
					// If the file cannot be created, the response is closed before the exception
					// goes on to the outer catch.
					Writer = new BinaryWriter(File.Create(Path));
				}
				catch
				{
					Response.Close();
					throw;
				}

				bool		Complete = false;

				// A read or write error stops the copy; the file is still flushed and closed
				// below, then deleted.
				try
				{
					Int64		DoneSoFar = 0;

					if (LengthOfFile != 0)
					{
						DoneSoFar += (LengthOfFile / 100);
					}

					Byte[]		InBytes = new Byte[2048];

					int count = Reader.Read(InBytes, 0, 2048);
					while (count != 0)
					{
						DoneSoFar += count;

						Writer.Write(InBytes, 0, count);

						count = Reader.Read(InBytes, 0, 2048);
					}

					// Reached only when the reader returns 0 bytes, meaning the stream ended
					// without an error.
					Complete = true;
				}
				catch (Exception)
				{
				}

				Writer.Flush();
				Writer.Close();

				ResponseStream.Close();
				Response.Close();

				if (!Complete)
				{
					File.Delete(Path);
					return;
				}

				// The confirmation dialog is shown only when running inside a Media Center host.
				if ((Microsoft.MediaCenter.Hosting.AddInHost.Current != null) )
					Microsoft.MediaCenter.Hosting.AddInHost.Current.MediaCenterEnvironment.Dialog("This picture has been added to your collection.", "Added", 0, 2000, false);

			}
			catch
			{
			}
		}

		/// <summary>
		/// Picks one URL of the movie and turns it into something playable. A use of 1 ranks
		/// formats in the WMP list order, and any other value uses the download order. A streamable
		/// URL scores its position in that list, an unlisted streamable format scores 9999, and a
		/// non-streamable URL scores 99999. For example, with use 0 a streamable mp4 scores 4 and a
		/// streamable flv scores 3. The entries are then sorted by VideoScores' own ordering, and
		/// the first one is taken.
		/// </summary>
		public	string	GetSuggestedFile(int use)
		{
			string[]		FilterForWMP = { "video/x-msvideo", "video/mp4", "video/quicktime", "video/mpeg", "video/x-flv"};
			string[]		FilterForDownload = { "video/x-msvideo", "video/quicktime", "video/mpeg", "video/x-flv", "video/mp4"};

			String[]		ThisFilter;

			string			Selected = "";

			List<VideoScores>	Scored = new List<VideoScores> ();

			if (use == 1)
			{
				ThisFilter = FilterForWMP;
			}
			else
			{
				ThisFilter = FilterForDownload;
			}

			if (Mv == null)
				return "";

			if (Mv.URLs == null)
				return "";

			foreach (YougleSDK.YougleMovieURL	URL in Mv.URLs)
			{
				if (URL.Streamable)
				{
					int		Score = 9999;

					for (int i = 0; i < ThisFilter.Length; i++)
					{
						if (URL.Format == ThisFilter[i])
						{
							Scored.Add(new VideoScores(URL.URL, i));
							Score = i;
							break;
						}
					}

					if (Score == 9999)
					{
						Scored.Add(new VideoScores(URL.URL, Score));
					}
				}
				else
				{
					Scored.Add(new VideoScores(URL.URL, 99999));
				}
			}

			Scored.Sort();

			if (Scored.Count > 0)
				Selected = Scored[0].URL;

			// A pick that starts with this prefix and is longer than it is returned as is, without
			// going through the provider.
			String		MegaupFilter = "http://www.downloads-host.example/downloads";

			if (Selected.Length > MegaupFilter.Length)
				if (Selected.Substring(0, MegaupFilter.Length) == MegaupFilter)
					return Selected;

			String		URLToPlay = "";

			URLToPlay = YougleInterface.ActiveProvider.Play(Selected);

			// For a result with this 8-character prefix, the text up to the first slash or
			// backslash is the site, and the rest is the address posted to the resolver; for the
			// prefix followed by "site/path/x", Site is "site" and the posted url is "path/x".
			if (URLToPlay.IndexOf("keepvid:") == 0)
			{

				int			Pos1, Pos2;
				String		Site;

				Pos1 = URLToPlay.IndexOf(@"\");
				Pos2 = URLToPlay.IndexOf(@"/");

				// Pos1 ends up as whichever separator comes first; the backslash position is kept
				// only when there is one.
				if (Pos1 == -1)
					Pos1 = Pos2;

				if ((Pos2 != -1) && (Pos2 < Pos1))
					Pos1 = Pos2;

				Site = URLToPlay.Substring(8, Pos1 - 8);

				HttpWebRequest request= (HttpWebRequest)WebRequest.Create("http://megaupload.net/keepvid.php");
				//
				// Create POST data and convert it to a byte array.
				//

				request.Method = "POST";

				ASCIIEncoding		encoding=new ASCIIEncoding();
				string				postData = "url=" + URLToPlay.Substring(Pos1 + 1);

				postData += "&site=" + Site;

				byte[]				data=encoding.GetBytes(postData);

				//
				// Set the content type of the data being posted.
				//

				request.ContentType = "application/x-www-form-urlencoded";

				//
				// Set the content length of the string being posted.
				//

				request.ContentLength = data.Length;

				Stream newStream = request.GetRequestStream();
				newStream.Write(data, 0, data.Length);
				newStream.Close();

				//
				// Get response from the server.
				//

				HttpWebResponse		Response = (HttpWebResponse)request.GetResponse();

				StreamReader reader = new StreamReader(Response.GetResponseStream());

				String Result = reader.ReadToEnd();

				bool				WorkingBlog = false;

				// For playback (use 0), the page is first searched for the flash download link;
				// the break makes the loop run at most once.
				if (use == 0)
				{
					Regex		R = new Regex("<br /><a href=\"([^\"].*)\"><b>&#155;&#155; Download Link &#139;&#139;</b></a> &nbsp;..flv - Flash Video.", RegexOptions.Singleline);

					Match		Match = R.Match(Result);

					while (Match.Success)
					{
						URLToPlay = Match.Groups[1].Value;
						WorkingBlog = true;
						break;
					}
				}

				// Otherwise the first link in the page is used: 15 is the length of the <br /><a
				// href=" marker, so the substring is the href value up to the quote before <b>.
				if (!WorkingBlog)
				{
					Pos1 = Result.IndexOf("<br /><a href=\"");

					if (Pos1 != -1)
					{
						Pos2 = Result.IndexOf("\"><b>", Pos1);

						if ((Pos1 == -1) || (Pos2 == -1))
						{
							return "";
						}

						URLToPlay = Result.Substring(Pos1 + 15, Pos2 - (Pos1 + 15));
					}
					else
					{
						// With no link found, the user is told, and URLToPlay keeps the provider's
						// prefixed value.
						YougleInterface._Feed.Download("KeepVid Error - File Not Found");
					}
				}


				// Links come back HTML-encoded, so &amp; is decoded before use.
				URLToPlay = URLToPlay.Replace("&amp;", "&");
			}

			int			StringEnd;

			// Anything from the first double quote onward is cut off, for resolved and
			// provider-returned URLs alike.
			StringEnd = URLToPlay.IndexOf("\"");
			if (StringEnd != -1)
				URLToPlay = URLToPlay.Substring(0, StringEnd);

			return		URLToPlay;
		}

		/// <summary>
		/// Always the playback pick (use 0), recomputed on every read.
		/// </summary>
		public	string	URL
		{
			get
			{
				return GetSuggestedFile(0);
			}
		}

		public bool IsSubItem
		{
			get
			{
				return SubItem;
			}
		}


		/// <summary>
		/// Starts playback of the item. If the provider supports embedded playback and that method
		/// is selected, the helper program is launched with the page's quoted URL, its aspect and
		/// one action-X-Y triple per page point; if the launch fails, normal playback runs instead.
		/// Otherwise the pick is copied to the clipboard and dispatched by provider type. Any
		/// exception is logged rather than thrown.
		/// </summary>
		public	void	Play()
		{
			try
			{
				if ((YougleInterface.ActiveProvider.CanDo(YougleSDK.YougleSourceCaps.embeddedplayback)) && (YougleInterface.Active.FLVPlaybackMethod == 1))
				{
					YougleSDK.YouglePage			Page = YougleInterface.ActiveProvider.Page(Mv.URLs[0].URL);

					if (Page != null)
					{
						string				EmbedPath;

						EmbedPath = System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\IxsaTo\Yougle Vista\Flashback.exe";

						// Quotes in the page URL become %22, so the whole URL stays a single
						// quoted argument.
						string				Parameters = "\"" + ("" + Page.URL).Replace("\"", "%22") + "\" " + Page.Aspect.ToString();

						foreach (YougleSDK.YouglePagePoint Point in Page.Points)
							Parameters = Parameters + " " + Point.Action + " " + Point.X.ToString() + " " + Point.Y.ToString();

						Process					P = new Process();
		
						P.StartInfo.FileName = EmbedPath;
						P.StartInfo.Arguments = Parameters;

						try
						{
							System.Diagnostics.Trace.WriteLine(EmbedPath + " " + Parameters);
							YougleInterface._Feed.Download("Starting Embedded Playback");
							P.Start();
							return;
						}
						catch
						{
						}
					}
				}

				// Marks the item as playing before the URL is resolved, so the playing image shows
				// even when no video is found.
				State = 1;
				FirePropertyChanged("StateImage");

				string				Param;

				Param = GetSuggestedFile(0);

				if (Param != "")
					System.Windows.Forms.Clipboard.SetText(Param);

				// Takes the format of the URL list entry that matches the pick, or video/avi when
				// none matches.
				string		PickedFormat = "video/avi";

				foreach (YougleSDK.YougleMovieURL	SearchURL in Mv.URLs)
					if (SearchURL.URL == Param)
					{
						PickedFormat = SearchURL.Format;
						break;
					}

				YougleInterface.Watched++;

				bool	ShowMSNHere = false;

				String			Paid = (String) Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\IxsaTo\Yougle Vista", "UserDonated", "");

				if ((Paid == null) || (Paid == ""))
				{
					if (!ShownAd)
					{
						Random	r = new Random();

						if (r.Next(20) == 20)
						{
							ShowMSNHere = true;
							ShownAd = true;
						}
					}
				}

				if (ShowMSNHere)
					Param = @"http://soapbox.msn.com/StreamingUrl.aspx?vid=91646f95-9a75-4e71-b09c-d3e51a69a4fa";

				if (Param == "")
				{
					YougleInterface._Feed.Error("Video Not Found");
					return;
				}

				// A provider can return this sentinel instead of a URL; the helper is tried, and
				// Play ends whether or not it starts.
				if (Param == "Embedded Playback Only")
				{
					YougleSDK.YouglePage			Page = YougleInterface.ActiveProvider.Page(Mv.URLs[0].URL);

					if (Page != null)
					{
						string				EmbedPath;

						EmbedPath = System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\IxsaTo\Yougle Vista\Flashback.exe";

						string				Parameters = "\"" + ("" + Page.URL).Replace("\"", "%22") + "\" " + Page.Aspect.ToString();

						foreach (YougleSDK.YouglePagePoint Point in Page.Points)
							Parameters = Parameters + " " + Point.Action + " " + Point.X.ToString() + " " + Point.Y.ToString();

						Process					P = new Process();
		
						P.StartInfo.FileName = EmbedPath;
						P.StartInfo.Arguments = Parameters;

						try
						{
							System.Diagnostics.Trace.WriteLine(EmbedPath + " " + Parameters);
							YougleInterface._Feed.Download("Starting Embedded Playback");
							P.Start();
							return;
						}
						catch
						{
						}
					}

					return;
				}

				if (YougleInterface.ActiveProvider._Type == YougleSDK.YougleSourceType.audio)
					YougleInterface._Feed.Message("Loading Audio Stream");

				// Inside a Media Center host, video and audio go to PlayMedia (video also goes
				// full screen), and any other type opens the Picture page at the chosen index of
				// the active collection.
				if (Microsoft.MediaCenter.Hosting.AddInHost.Current != null)
				{
					if (YougleInterface.ActiveProvider._Type == YougleSDK.YougleSourceType.video)
					{
						if ((Param.ToLower().IndexOf("flv") != -1) || (PickedFormat == "video/flv"))
						{
							Microsoft.MediaCenter.Hosting.AddInHost.Current.MediaCenterEnvironment.PlayMedia(Microsoft.MediaCenter.MediaType.Video, Param, false);

							Microsoft.MediaCenter.Hosting.AddInHost.Current.MediaCenterEnvironment.MediaExperience.GoToFullScreen();
						}
						else
						{
							Microsoft.MediaCenter.Hosting.AddInHost.Current.MediaCenterEnvironment.PlayMedia(Microsoft.MediaCenter.MediaType.Video, Param, false);

							Microsoft.MediaCenter.Hosting.AddInHost.Current.MediaCenterEnvironment.MediaExperience.GoToFullScreen();
						}
					}
					else
						if (YougleInterface.ActiveProvider._Type == YougleSDK.YougleSourceType.audio)
						{
							Microsoft.MediaCenter.Hosting.AddInHost.Current.MediaCenterEnvironment.PlayMedia(Microsoft.MediaCenter.MediaType.Audio, Param, false);
						}
						else
						{
							Dictionary<string, object>		SubList = new Dictionary<string, object>();
							
							SubList.Add ("Yougle", YougleInterface.Active);
							SubList.Add ("Index", YougleInterface.Active.Movies.ChosenIndex);

							Base.s_session.GoToPage ("resx://YougleVista/YougleVista.Resources/Picture", SubList);
						}
				}
				else
				{
					// Outside a host, pictures still use the Picture page, and everything else is
					// handed to Windows Media Player as a quoted argument.
					try
					{
						if (YougleInterface.ActiveProvider._Type == YougleSDK.YougleSourceType.picture)
						{
							Dictionary<string, object>		SubList = new Dictionary<string, object>();
							
							SubList.Add ("Yougle", YougleInterface.Active);
							SubList.Add ("Index", YougleInterface.Active.Movies.ChosenIndex);

							Base.s_session.GoToPage ("resx://YougleVista/YougleVista.Resources/Picture", SubList);
						}
						else
						{
							Process P = new Process();
		
							P.StartInfo.FileName = @"C:\Program Files\Windows Media Player\wmplayer.exe";
							P.StartInfo.Arguments = "/prefetch:1 \"" + Param.Replace("\"", "%22") + "\"";

							P.Start();
						}
					}
					catch
					{
					}
				}
			}
			catch (Exception X)
			{
				YougleInterface.Log("Unable To Play: " + X.Message);
			}
		}

		/// <summary>
		/// Marks the item as downloading and hands it to the active interface's DownloadMovie.
		/// Without a UserDonated value, a host present and the shared Watched count at 5, a fixed
		/// stream plays in full screen instead of the download starting.
		/// </summary>
		public	void	Download()
		{
			State = 2;
			FirePropertyChanged("StateImage");

			YougleInterface.Watched++;

			bool		ShowMSN = false;

			String			Paid = (String) Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\IxsaTo\Yougle Vista", "UserDonated", "");

			if ((Paid == null) || (Paid == ""))
			{
				if (YougleInterface.Watched == 5)
					ShowMSN = true;

				Random		r = new Random();

				if (r.Next(20) == 20)
					ShowMSN = true;
			}

			if ((ShowMSN) && (Microsoft.MediaCenter.Hosting.AddInHost.Current != null))
			{
				Microsoft.MediaCenter.Hosting.AddInHost.Current.MediaCenterEnvironment.PlayMedia(Microsoft.MediaCenter.MediaType.Video, @"http://soapbox.msn.com/StreamingUrl.aspx?vid=91646f95-9a75-4e71-b09c-d3e51a69a4fa", false);

				Microsoft.MediaCenter.Hosting.AddInHost.Current.MediaCenterEnvironment.MediaExperience.GoToFullScreen();
			}
			else
			{
				YougleInterface.Active.DownloadMovie(this);
			}
		}


		/// <summary>
		/// Replaces invalid path characters with '_', drops '!' and '*', removes colons after the
		/// first three characters so a drive prefix such as "C:\" keeps its colon, and cuts the
		/// result to 225 characters. For example, "a:b:c" becomes "a:bc".
		/// </summary>
		public	static	String	MakeValidPath(String A)
		{
			String		Result = A;

			char[]		chars = System.IO.Path.GetInvalidPathChars();

			foreach (char c in chars)
			{
				Result = Result.Replace(c, '_');
			}

			Result = Result.Replace("!","");
			Result = Result.Replace("*","");

			if (Result.Length >= 3)
				Result = Result.Substring(0, 3) + Result.Substring(3).Replace(":","");

			if (Result.Length > 225)
				Result = Result.Substring(0, 225);

			return Result;
		}

		/// <summary>
		/// Runs MakeValidPath and then replaces characters that are invalid in file names, which
		/// include separators and the colon, so "A: B" ends as "A_ B".
		/// </summary>
		private static String MakeValidFileName(String A)
		{
			String		Result = MakeValidPath(A);

			foreach (char c in System.IO.Path.GetInvalidFileNameChars())
			{
				Result = Result.Replace(c, '_');
			}

			return Result;
		}

		/// <summary>
		/// Removes every span from '&lt;' to the nearest '&gt;', across line breaks too, leaving
		/// the text between tags.
		/// </summary>
		private String StripHTML(String Nm)
		{
			return Regex.Replace(Nm, "<(.|\\n)*?>", string.Empty);
		}

		public	String	Name
		{
			get
			{
				return Mv.Name;
			}
		}

		public	String	StateImage
		{
			get
			{
				if (State == 1)
					return "resx://YougleVista/YougleVista.Resources/Playing";

				if (State == 2)
					return "resx://YougleVista/YougleVista.Resources/Downloading";

				return "resx://YougleVista/YougleVista.Resources/None";
			}
			set
			{
				// Only "Played" and "Downloaded" change State; any other value leaves it as it is
				// but still raises the change notice.
				switch (value)
				{
				case "Played":
					State = 1;
					break;

				case "Downloaded":
					State = 1;
					break;
				}

				FirePropertyChanged("StateImage");
			}
		}

		public	String	Image
		{
			get
			{
				// A null or empty thumbnail shows the None resource, the literal "Audio" selects
				// the audio icon, and anything else is used directly as the image source.
				if ((Mv.Thumbnail == null) || (Mv.Thumbnail == ""))
					return "resx://YougleVista/YougleVista.Resources/None";

				if (Mv.Thumbnail == "Audio")
					return "resx://YougleVista/YougleVista.Resources/Audio";

				return Mv.Thumbnail;
			}
		}

		public	String	Description
		{
			get
			{
				return StripHTML(Mv.Description);
			}
		}
	}
}
