/*
 * Adds a video site as a source for the YougleSDK framework. Load builds three filter trees
 * (lists, channels and search) whose data strings are pieces of a catalog query. GetMedia splits
 * the tab-separated Query, joins those pieces onto the catalog host, downloads the RSS feed and
 * turns each item into a YougleMovie with a name, thumbnail and stream address. Play hands those
 * addresses back unchanged, and CanDo adds the post capability to whatever the base reports.
 */
using YougleSDK;
using System;
using System.IO;
using System.Net;
using System.Xml;
namespace Soapbox
{
    public class SoapboxSource : YougleSource
    {
        public SoapboxSource()
            : base()
        {
            // Init runs before the name, image and description are set, so these three values are
            // the ones in place once construction ends.
            base.Init();
            _Name = "MSN Soapbox";
            _ImageURL = "http://images.soapbox.msn.com/i/header/soapbox_white.gif";
            _Description = "Fast-streaming community video from Microsoft's video sharing website.";
        }

        /// <summary>
        /// The new channel is given Base's own Children list, not a copy. Every channel added this
        /// way therefore shares one sort-order subtree, and a change to that list shows under all
        /// of them.
        /// </summary>
        void AddChannel(YougleFilter Channels, YougleFilter Base, String Name, String Data)
        {
            YougleFilter YF = new YougleFilter(Name, Data, "Sort Order");
            YF.Children = Base.Children;
            Channels.Children.Add(YF);
        }

        public override bool Load()
        {
            YougleFilter Lists, Channels, YFLFeatured;
            Lists = new YougleFilter("lists", "VideoByTag.aspx?mk=uv-en-us", "List");
            Lists.Children.Add(new YougleFilter("featured", "tag=featuredvideos&ns=Gallery&sf=ActiveStartDate"));
            Lists.Children.Add(new YougleFilter("top rated", "st=3&ns=VideoScrubber&tag=done", "Time Span"));
            Lists.Children.Add(new YougleFilter("top favourites", "st=8&ns=VideoScrubber&tag=done", "Time Span"));
            Lists.Children.Add(new YougleFilter("most commented", "st=5&ns=VideoScrubber&tag=done", "Time Span"));
            Lists.Children.Add(new YougleFilter("most recent", "sf=ActiveStartDate&ns=VideoScrubber&tag=done", "Time Span"));
            // Index 1 is "top rated", the second child added above. The time-span choices hang off
            // it first and are then shared out.
            Lists.Children[1].Children.Add(new YougleFilter("this hour", "sf=HourlyCount"));
            Lists.Children[1].Children.Add(new YougleFilter("this day", "sf=DailyCount"));
            Lists.Children[1].Children.Add(new YougleFilter("this week", "sf=WeeklyCount"));
            Lists.Children[1].Children.Add(new YougleFilter("this month", "sf=MonthlyCount"));
            Lists.Children[1].Children.Add(new YougleFilter("ever", "sf=TotalCount"));
            // The "top favourites" and "most commented" entries get the same list object, not a
            // copy. All three lists offer the same five time spans, and those spans can be edited
            // in one place.
            Lists.Children[2].Children = Lists.Children[1].Children;
            Lists.Children[3].Children = Lists.Children[1].Children;
            Filters.Add(Lists);

            Channels = new YougleFilter("channels", "VideoByTag.aspx?mk=uv-en-us", "Channel");
            // This first channel holds the sort-order subtree that AddChannel later hands to every
            // other channel.
            YFLFeatured = new YougleFilter("animals", "ns=Category&tag=8118b646-92c6-4051-a1eb-40ef4ee49ec1");
            YFLFeatured.Children.Add(new YougleFilter("most recent", "sf=ActiveStartDate", "Time Span"));
            YFLFeatured.Children.Add(new YougleFilter("top rated", "st=3", "Time Span"));
            YFLFeatured.Children.Add(new YougleFilter("top favourites", "st=8", "Time Span"));
            YFLFeatured.Children.Add(new YougleFilter("most commented", "st=5", "Time Span"));
            YFLFeatured.Children[1].Children.Add(new YougleFilter("this hour", "sf=HourlyCount"));
            YFLFeatured.Children[1].Children.Add(new YougleFilter("this day", "sf=DailyCount"));
            YFLFeatured.Children[1].Children.Add(new YougleFilter("this week", "sf=WeeklyCount"));
            YFLFeatured.Children[1].Children.Add(new YougleFilter("this month", "sf=MonthlyCount"));
            YFLFeatured.Children[1].Children.Add(new YougleFilter("ever", "sf=TotalCount"));
            // The sharing works as it does for the lists above, but here index 1 is "top rated"
            // because "most recent" comes first in this set.
            YFLFeatured.Children[2].Children = YFLFeatured.Children[1].Children;
            YFLFeatured.Children[3].Children = YFLFeatured.Children[1].Children;
            Channels.Children.Add(YFLFeatured);
            // Each call adds a channel that differs from "animals" only in its name and category
            // data string.
            AddChannel(Channels, YFLFeatured, "animation", "ns=Category&tag=17e581a0-6bd4-420e-ae5b-5ade81536e3f");
            AddChannel(Channels, YFLFeatured, "autos", "ns=Category&tag=dffa3b9b-2c27-4157-842a-eacf778e24b2");
            AddChannel(Channels, YFLFeatured, "blogs", "ns=Category&tag=400a6d4f-f645-4abe-a363-278324817872");
            AddChannel(Channels, YFLFeatured, "comedy", "ns=Category&tag=81900fe9-38ba-4435-8f0f-46b93772cb94");
            AddChannel(Channels, YFLFeatured, "commercials", "ns=Category&tag=4e5164b5-6244-42da-b89e-fa7fb2d1df19");
            AddChannel(Channels, YFLFeatured, "entertainment", "ns=Category&tag=74dc25f5-1dd0-4217-8583-ead4d14f1794");
            AddChannel(Channels, YFLFeatured, "games", "ns=Category&tag=22f89f8c-bd61-43a3-be41-6784beda1fd2");
            AddChannel(Channels, YFLFeatured, "movies", "ns=Category&tag=23f89f8c-bd61-43a3-be41-6784beda1fd2");
            AddChannel(Channels, YFLFeatured, "music", "ns=Category&tag=6b19a7a8-c920-4ca9-a879-f0df25730239");
            AddChannel(Channels, YFLFeatured, "people", "ns=Category&tag=22f89f8c-bd64-43a3-be41-6785beda1fd2");
            AddChannel(Channels, YFLFeatured, "politics", "ns=Category&tag=22f89f8c-bd14-43a3-be41-6784beda1fd2");
            AddChannel(Channels, YFLFeatured, "screencast", "ns=Category&tag=23f89f8c-bd64-43a3-be41-6784bed31fd2");
            AddChannel(Channels, YFLFeatured, "sports", "ns=Category&tag=22f89f8c-bd64-43a3-be41-6784bed31fd2");
            AddChannel(Channels, YFLFeatured, "technology", "ns=Category&tag=22f89f8c-bd64-43a3-be41-67842eda1fd2");
            AddChannel(Channels, YFLFeatured, "travel", "ns=Category&tag=22f89f8c-bd64-43a3-be41-1784beda1fd2");
            Filters.Add(Channels);

            // The variable is reused for the search node. This is harmless because Channels
            // already holds the animals node it pointed to before.
            YFLFeatured = new YougleFilter("search", "Search.aspx?mk=uv-en-us&st=8&sf=Relevance&q=", "For");
            // The empty data string gives nothing to the URL. GetMedia skips empty pieces, so the
            // search request ends at "q=" unless other text fills that slot.
            YFLFeatured.Children.Add(new YougleFilter("enter text", "", "Text Entry"));
            Filters.Add(YFLFeatured);
            // This returns whatever the base Load reports once the three trees are in Filters.
            return base.Load();
        }

        public override bool GetMedia(int page)
        {
            // The list is emptied first, so a failed request leaves it empty or holding only the
            // items parsed before the failure.
            Movies.Clear();
            // The first piece is the page path with its query start. Each later piece is a
            // fragment to join on.
            string[] QArgs = Query.Split('\t');
            String URL = "http://edge3.catalog.video.msn.com/" + QArgs[0];
            for (int i = 1; i < QArgs.Length; i++)
            {
                if (QArgs[i] == "") continue;
                // A piece is glued on directly after an "=". For example, "...&q=" plus "cats"
                // gives "...&q=cats". Otherwise an "&" goes between, so "mk=uv-en-us" followed by
                // "st=3&ns=VideoScrubber&tag=done" becomes
                // "mk=uv-en-us&st=3&ns=VideoScrubber&tag=done".
                if (URL[URL.Length - 1] == '=') URL += QArgs[i];
                else URL = URL + "&" + QArgs[i];
            }
            // This fixed set of parameters is always appended after the filter pieces, whatever
            // was chosen.
            URL += "&ps=100&ind=&rct=&sd=-1&ff=88&vs=0&responseEncoding=rss";
            int n = 0;
            try
            {
                HttpWebRequest wreq = (HttpWebRequest)HttpWebRequest.Create(URL);
                String feed;
                try
                {
                    HttpWebResponse wres = (HttpWebResponse)wreq.GetResponse();
                    TextReader streamReader = new StreamReader(wres.GetResponseStream());
                    feed = streamReader.ReadToEnd();
                    wres.Close();
                }
                catch
                {
                    // The add-in aborts a list that is still loading when another is asked for.
                    // The request is aborted too, or its connection stays taken.
                    wreq.Abort();
                    throw;
                }
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(feed);
                // Every item element in the feed becomes one movie, in document order.
                XmlNodeList list = doc.GetElementsByTagName("item");
                foreach (XmlNode node in list)
                {
                    n++;
                    YougleMovie YM = new YougleMovie();
                    foreach (XmlNode child in node.ChildNodes)
                    {
                        if (child.Name == "title")
                        {
                            YM.Name = child.InnerText;
                            // The description starts out as the title. Nothing below changes it.
                            YM.Description = YM.Name;
                        }
                        if (child.Name == "description")
                        {
                            String desc = child.InnerText;
                            // The thumbnail address is cut from the HTML in the description,
                            // between the text after "img src=" and the start of the "title=" that
                            // follows it. It is kept only when both markers are found.
                            int idx = desc.IndexOf("img src=");
                            // Math.Max keeps the start index valid when "img src=" is missing. The
                            // result is then discarded by the test below.
                            int idx2 = desc.IndexOf("title=", Math.Max(idx, 0));
                            if ((idx != -1) && (idx2 != -1))
                            {
                                // Eight is the length of "img src=", so the cut starts just after
                                // the marker.
                                idx += 8;
                                YM.Thumbnail = desc.Substring(idx, idx2 - idx);
                            }
                        }
                        if (child.Name == "link")
                        {
                            String link = child.InnerText;
                            int dex = link.IndexOf("vid=");
                            if (dex != -1)
                            {
                                // Everything from "vid=" to the end of the link becomes the query
                                // of the streaming address. A link without "vid=" is used as it
                                // stands.
                                link = "http://soapbox.msn.com/streamingurl.aspx?" + link.Substring(dex);
                            }

                            // Each link child adds one URL to the movie, always marked as
                            // "video/wmv".
                            YM.URLs.Add(new YougleSDK.YougleMovieURL(link, "video/wmv", true));
                        }
                    }
                    Movies.Add(YM);
                }
            }catch{}

            // The result is false in every case, whether or not movies were found or an exception
            // was swallowed.
            return false;
        }
        public override string Play(string URL)
        {
            // The stored URL is already the playable address, so it is returned as is.
            return URL;
        }

        public override bool CanDo(YougleSourceCaps Cap)
        {
            // Only post is forced on. Every other capability is left to the base class.
            if (Cap == YougleSourceCaps.post) return true;
            return base.CanDo(Cap);
        }
    }
}
