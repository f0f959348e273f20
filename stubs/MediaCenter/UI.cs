// Stand-in for Windows Media Center's Microsoft.MediaCenter.UI: the model classes that the
// add-in's pages bind to, and the application thread's queue. Only what the add-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace Microsoft.MediaCenter.UI
{
	public delegate void DeferredHandler(object args);

	public class ModelItem
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void FirePropertyChanged(string property)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(property));
		}
	}

	public class ArrayListDataSet : ArrayList
	{
	}

	public class Choice : ModelItem
	{
		private IList _Options;
		private int _ChosenIndex = -1;

		public event EventHandler ChosenChanged;

		// A new list chooses its first item.
		public IList Options
		{
			get { return _Options; }
			set
			{
				_Options = value;
				_ChosenIndex = (value != null && value.Count > 0) ? 0 : -1;
				FirePropertyChanged("Options");
			}
		}

		// A list changed in place that has shrunk below the chosen item chooses its first item.
		public int ChosenIndex
		{
			get
			{
				if (_Options != null && _Options.Count > 0 && _ChosenIndex >= _Options.Count)
					_ChosenIndex = 0;
				return _ChosenIndex;
			}
			set
			{
				_ChosenIndex = value;
				OnChosenChanged();
			}
		}

		public object Chosen
		{
			get
			{
				int index = ChosenIndex;
				if (_Options == null || index < 0 || index >= _Options.Count)
					return null;
				return _Options[index];
			}
			set
			{
				_ChosenIndex = _Options == null ? -1 : _Options.IndexOf(value);
				OnChosenChanged();
			}
		}

		protected virtual void OnChosenChanged()
		{
			FirePropertyChanged("Chosen");
			EventHandler handler = ChosenChanged;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}
	}

	public class EditableText : ModelItem
	{
		private string _Value = "";

		public string Value
		{
			get { return _Value; }
			set
			{
				_Value = value;
				FirePropertyChanged("Value");
			}
		}
	}

	public class Command : ModelItem
	{
		public event EventHandler Invoked;

		public void Invoke()
		{
			EventHandler handler = Invoked;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}
	}

	public struct Vector3
	{
		public float X;
		public float Y;
		public float Z;
	}

	// The application thread: calls queued from other threads run on it, one at a time.
	public static class Application
	{
		private static readonly Queue<KeyValuePair<DeferredHandler, object>> Pending = new Queue<KeyValuePair<DeferredHandler, object>>();
		private static Thread AppThread;
		private static bool Closing;

		public static bool IsApplicationThread
		{
			get { return Thread.CurrentThread == AppThread; }
		}

		public static void DeferredInvoke(DeferredHandler handler)
		{
			DeferredInvoke(handler, null);
		}

		public static void DeferredInvoke(DeferredHandler handler, object args)
		{
			lock (Pending)
			{
				Pending.Enqueue(new KeyValuePair<DeferredHandler, object>(handler, args));
				Monitor.PulseAll(Pending);
			}
		}

		// For the host: makes the calling thread the application thread and runs the queued
		// calls until the application is closed.
		public static void Run()
		{
			AppThread = Thread.CurrentThread;
			while (true)
			{
				KeyValuePair<DeferredHandler, object> call;
				lock (Pending)
				{
					while (Pending.Count == 0 && !Closing)
						Monitor.Wait(Pending);
					if (Closing)
					{
						Closing = false;
						Pending.Clear();
						AppThread = null;
						return;
					}
					call = Pending.Dequeue();
				}
				try
				{
					call.Key(call.Value);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine(e);
				}
			}
		}

		internal static void Close()
		{
			lock (Pending)
			{
				Closing = true;
				Monitor.PulseAll(Pending);
			}
		}
	}
}
