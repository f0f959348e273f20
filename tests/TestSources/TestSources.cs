// Source plug-ins of other makers' kinds, for the tests: the add-in loads them from its Sources
// folder like any source. Their files come from the web stand-in's folder.
using YougleSDK;

namespace TestSources
{
	// Ten clips a page; the second page is the last. Its settings offer a quality.
	public class PagedSource : YougleSource
	{
		public PagedSource()
		{
			_Name = "Paged Clips";
			_Type = YougleSourceType.animation;
		}

		public override bool Load()
		{
			Filters.Add(new YougleFilter("All"));
			YougleFilter quality = new YougleFilter("quality");
			quality.Children.Add(new YougleFilter("low"));
			quality.Children.Add(new YougleFilter("high & low"));
			YougleFilter settings = new YougleFilter("settings", "^");
			settings.Children.Add(quality);
			Filters.Add(settings);
			return true;
		}

		public override bool GetMedia(int page)
		{
			Movies.Clear();
			for (int i = 0; i < 10; i++)
			{
				YougleMovie M = new YougleMovie();
				M.Name = "Page " + page + " Clip " + i;
				Movies.Add(M);
			}
			return page < 2;
		}
	}

	// Offers its clips for download.
	public class ClipSource : YougleSource
	{
		public ClipSource()
		{
			_Name = "Clip Store";
			_Rating = YougleSourceRating.children;
		}

		public override bool Load()
		{
			Filters.Add(new YougleFilter("all"));
			return true;
		}

		public override bool GetMedia(int page)
		{
			Movies.Clear();
			foreach (string clip in new string[] { "first.avi", "second.mp4" })
			{
				YougleMovie M = new YougleMovie();
				M.Name = clip.Substring(0, clip.IndexOf('.'));
				M.URLs.Add(new YougleMovieURL("http://clips.example/" + clip, "video/x-msvideo", true));
				Movies.Add(M);
			}
			return false;
		}

		public override bool CanDo(YougleSourceCaps Cap)
		{
			return Cap == YougleSourceCaps.downloads;
		}
	}

	public class PhotoSource : YougleSource
	{
		public PhotoSource()
		{
			_Name = "Photo Wall";
			_Type = YougleSourceType.picture;
			_Rating = YougleSourceRating.children;
		}

		public override bool Load()
		{
			Filters.Add(new YougleFilter("all"));
			return true;
		}

		public override bool GetMedia(int page)
		{
			Movies.Clear();
			YougleMovie M = new YougleMovie();
			M.Name = "Sunset";
			M.URLs.Add(new YougleMovieURL("http://clips.example/sunset.jpg", "image/jpeg", true));
			Movies.Add(M);
			return false;
		}
	}

	public class RadioSource : YougleSource
	{
		public RadioSource()
		{
			_Name = "Radio Waves";
			_Type = YougleSourceType.audio;
			_Rating = YougleSourceRating.children;
		}
	}

	public class NightSource : YougleSource
	{
		public NightSource()
		{
			_Name = "Night Shows";
			_Rating = YougleSourceRating.adult;
		}
	}
}
