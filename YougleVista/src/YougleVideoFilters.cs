/*
 * Holds a saved filter record that sorts by source, filter and text, and a bindable sub-filter
 * entry whose name and description raise change notices.
 */
using System;

using Microsoft.MediaCenter.UI;
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.Hosting;

namespace YougleVista
{
	internal class	SavedFilter : IComparable<SavedFilter>
	{
		public	string			Source;
		public	string			Filter;
		public	string			Text;
		public	string			Value;

		public	SavedFilter(string Src, string Flt, string Txt, string Val)
		{
			Source = Src;
			Filter = Flt;
			Text = Txt;
			Value = Val;
		}

		/// <summary>
		/// Orders by Source, then Filter, then Text; Value plays no part, so two records that
		/// differ only in Value compare as equal.
		/// </summary>
		public	int				CompareTo(SavedFilter other)
		{
			int r = Source.CompareTo(other.Source);

			if (r != 0)
				return r;

			r = Filter.CompareTo(other.Filter);

			if (r != 0)
				return r;

			return Text.CompareTo(other.Text);
		}
	}

	public class YougleSubFilter : ModelItem
	{
		public	Choice			_Values;
		public	string			_Name;
		public	string			_Desc;

		public	bool			_HasChildren = false;

		public	string		Name
		{
			get
			{
				return _Name;
			}
			set
			{
				_Name = value;

				FirePropertyChanged("Name");
			}
		}

		public	string		Desc
		{
			get
			{
				return _Desc;
			}
			set
			{
				_Desc = value;

				FirePropertyChanged("Desc");
			}
		}


		public	bool		HasChildren
		{
			get
			{
				return _HasChildren;
			}
			// Unlike Name and Desc, setting this raises no change notice.
			set
			{
				_HasChildren = value;
			}
		}

		public	Choice		Values
		{
			get
			{
				return _Values;
			}
		}
	}
}
