/*
 * Defines the data model and base class for media sources: a YougleSource holds settings, filters,
 * category sets and a list of movies, each movie carrying playable URLs and metadata. Subclasses
 * override the virtual hooks to fill those lists; the base versions report nothing fetched, pass
 * URLs through unchanged and claim no capabilities. Filters, options and sources order by name
 * through IComparable. The constructor calls Init, so Movies and Categories exist before any hook
 * runs.
 */
using System;
using System.Collections.Generic;

namespace YougleSDK 
{
	public enum YougleSourceCaps {downloads, streaming, searching, embeddedplayback, post}
	public enum YougleSourceRating {children, teen, mature, adult}
	public enum YougleSourceType {video, audio, picture, animation}

	public class YougleMovieURL {
		public string URL ;
		public string Format ;
		public bool Streamable ;
		public YougleMovieURL() {
			URL = "" ;
			Format = "" ;
			// URLs built with the parameterless constructor count as streamable unless changed.
			Streamable = true ;
		}
		public YougleMovieURL(string _URL, string _Format, bool _Streamable) {
			URL = _URL ;
			Format = _Format ;
			Streamable = _Streamable ;
		}
	}

	public class YougleMovie {
		public string Name ;
		public string Description ;
		public string Thumbnail ;
		public List<YougleMovieURL> URLs ;
		public Dictionary<string, string> Metadata ;
		public YougleMovie() {
			URLs = new List<YougleMovieURL>() ;
			Metadata = new Dictionary<string, string>() ;
		}
	}

	public class YougleFilter : IComparable {
		public string Name ;
		public string Data ;
		public string ChildType ;
		public bool Loaded ;
		public bool Selected ;
		public List<YougleFilter> Children ;
		public YougleFilter() {
			Name = "" ;
			Data = "" ;
			Children = new List<YougleFilter>() ;
		}
		public YougleFilter(string Nm, string Dta) {
			Name = Nm ;
			Data = Dta ;
			Children = new List<YougleFilter>() ;
		}
		public YougleFilter(string Nm, string Dta, string Chtype) {
				Name = Nm;
				Data = Dta;
				// Only this constructor sets ChildType; the others leave it null, and Loaded and
				// Selected start false in all of them.
				ChildType = Chtype;
				Children = new List<YougleFilter>() ;
		}
		public YougleFilter(string Nm) {
			Name = Nm ;
			// The name doubles as Data, so display text and payload are the same string.
			Data = Nm ;
			Children = new List<YougleFilter>() ;
		}
		
		#region IComparable Members
		
		public int CompareTo(object obj)
		{
			// Ordering uses Name alone with culture-sensitive comparison, so filters with equal
			// names but different Data compare as equal.
			return Name.CompareTo(((YougleFilter) obj).Name) ;
		}
		
		#endregion
	}

	public class YougleOption : IComparable {
		public string Name ;
		public string Data ;
		public YougleOption() { Name = "" ; Data = "" ; }
		public YougleOption(string Na, string Da) { Name = Na ; Data = Da ; }
		#region IComparable Members

		public int CompareTo(object obj) {
			YougleOption temp = (YougleOption)obj ;
			return Name.CompareTo(temp.Name) ;
		}

		#endregion
	}

	public class YougleCategorySet {
		public string Name ;
		public List<YougleOption> Options ;
		public int PageLoaded ;
		public bool AnyLeft ;
		public int Selected ;
		public YougleCategorySet() {
			Name = "" ;
			Options = new List<YougleOption>() ;
			Selected = 0 ;
			// A fresh set starts at page 0 with AnyLeft true.
			AnyLeft = true ;
			PageLoaded = 0 ;
		}
		/// <summary>
		/// Both accessors index Options by Selected; with the default of 0, an empty Options list
		/// throws ArgumentOutOfRangeException.
		/// </summary>
		public string GetName() { return Options[Selected].Name ; }
		public string GetData() { return Options[Selected].Data ; }
	}

	public class YouglePagePoint {
		public string Action ;
		public double X ;
		public double Y ;
		public YouglePagePoint() { }
		public YouglePagePoint(string Act, double x, double y) {
			Action = Act ;
			X = x ; Y = y ;
		}
	}

	public class YouglePage {
		public string URL ;
		public double Aspect ;
		public List<YouglePagePoint> Points ;
		public YouglePage() { Points = new List<YouglePagePoint>() ; }
	}

	public class YougleSource : IComparable {
		
		public Dictionary<string, string> Settings ;
		public List<YougleMovie> Movies ;
		public List<YougleFilter> Filters ;
		public List<YougleCategorySet> Categories ;
		public string _Name ;
		public string _ImageURL ;
		public string _Description ;
		public string _Version ;
		/// <summary>
		/// _CurrentRating has no initializer, so it starts at the first enum member, children.
		/// </summary>
		public YougleSourceRating _Rating = YougleSourceRating.mature ;
		public YougleSourceType _Type = YougleSourceType.video ;
		public YougleSourceRating _CurrentRating ;
		
		/// <summary>
		/// Exact ordinal match; the first set wins when names repeat, and null comes back when none
		/// matches.
		/// </summary>
		public YougleCategorySet GetCategory(string Nm) {
			foreach (YougleCategorySet Set in Categories) {
				if (Set.Name == Nm) {
					return Set ;
				}
			}
			
			return null ;
		}
		public YougleSource() {
			Settings = new Dictionary<string, string>() ;
			Filters = new List<YougleFilter>() ;
			// Init assigns Categories again, so this list is replaced by the one Init creates.
			Categories = new List<YougleCategorySet>() ;
			Init() ;
		}
		
		public string Name {
			get { return _Name ; }
		}
		public string ImageURL {
			get { return _ImageURL ; }
		}
		public string Description {
			get { return _Description ; }
		}
		public string Version {
			get { return _Version ; }
		}
		
		public virtual bool GetOptions(string Category, int page) { return false ; }
		public virtual bool GetMedia(int page) { return false; }
		
		/// <summary>
		/// Returning the URL unchanged lets sources with directly playable links skip overriding
		/// this.
		/// </summary>
		public virtual string Play(string URL)
		{
			return URL ;
		}
		public virtual YouglePage Page(string URL)
		{
			return null ;
		}
		
		public virtual bool Load() {
			return true ;
		}
		public virtual bool Valid() {
			return true ;
		}
		public void Init() {
			// Init swaps in new Movies and Categories lists but keeps Filters and Settings,
			// whereas Clear empties all three lists in place.
			Movies = new List<YougleMovie>() ;
			Categories = new List<YougleCategorySet>() ;
		}

		public virtual bool CanDo(YougleSourceCaps Cap) {
			return false ;
		}
		
		/// <summary>
		/// This part stores the current query/filtering options
		/// </summary>
		public string SearchQuery ;
		public string Query ;

		public void Clear() {
			Filters.Clear();
			Movies.Clear();
			Categories.Clear();
		}
		public string GetSetting(string Name, string Default) {
			// A missing key yields Default, for example ("x", "def") gives "def"; a key stored
			// with a null value returns null.
			if (Settings.ContainsKey(Name)) {
				return Settings[Name] ;
			} else {
				return Default ;
			}
		}

		#region IComparable Members

		public int CompareTo(object obj) {
			YougleSource Source = (YougleSource) obj ;
			return _Name.CompareTo(Source._Name) ;
		}
		#endregion
	}
}
