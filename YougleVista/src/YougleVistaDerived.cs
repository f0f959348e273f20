/*
 * Supports the browsing UI with two pieces: a movie list that asks its parent to load the next
 * page as the selection nears the end, and a status panel that shows queued messages one at a
 * time. A non-holding message stays for three seconds and is then removed by a timer, while a
 * holding message stays until its Done is called. Text, image and progress changes made off the UI
 * thread are deferred to the application thread before bound views are notified.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using Microsoft.MediaCenter;
using Microsoft.MediaCenter.UI;
using Microsoft.MediaCenter.Hosting;
using System.Threading;


namespace YougleVista
{
	public	class	YougleMovieCollection	:	Choice
	{
		public YougleInterface			Parent;

		protected override void OnChosenChanged()
		{
			if ((Parent != null) && (Parent.LastPage == false))
			{
				if (Options != null)		// When clearing contents
				{
					// With 20 options, choosing index 15 to 19 calls LoadNext, and each selection
					// change within that range calls it again; a one-item list never triggers it.
					if ((ChosenIndex >= Options.Count - 5) && (Options.Count != 1))	// Clear contents while at zero had bad results
					{
						Trace.WriteLine ("Loading Next Page...");

						Parent.LoadNext();
					}
				}
			}

			base.OnChosenChanged();
		}
	}

	public	class	QueuedFeedback
	{
		public	string				Message;
		public	string				Image;
		public	Feedback			Parent;
		/// <summary>
		/// When true, the entry gets no timer and stays shown until Done is called.
		/// </summary>
		public	bool				Holding = false;

		public	void Done()
		{
			Parent.Remove(this);
		}
	}

	public class	Feedback : ModelItem
	{
		/// <summary>
		/// True while the queue head is on screen; it stops ProcessQueue from replacing the head
		/// until Remove takes it away.
		/// </summary>
		private bool			Busy = false;

		public string			_Text = "";
		public string			_Image = "";
		public System.Threading.Timer	Tmr;
		public Vector3			_Progress;

		List <QueuedFeedback>	Queue = new List <QueuedFeedback>();

		public Feedback()
		{
			_Progress.X = 0;
			_Progress.Y = 1;
			_Progress.Z = 1;
		}

		public	string	Text
		{
			get
			{
				// With no message set, an active download thread supplies the default text.
				if (_Text == "")
					if (YougleInterface.DLThread != null)
						return "Downloading...";

				return _Text;
			}
			set
			{
				// Setters may be called from timer or worker threads, so the value is handed to
				// the application thread when needed.
				if (Application.IsApplicationThread)
					SetText(value);
				else
					Application.DeferredInvoke (new DeferredHandler(SetText), value);
			}
		}

		public	string	Image
		{
			get
			{
				if (_Text == "")
					if (YougleInterface.DLThread != null)
						return "resx://YougleVista/YougleVista.Resources/Downloading";

				return _Image;
			}
			set
			{
				if (Application.IsApplicationThread)
					SetImage(value);
				else
					Application.DeferredInvoke (new DeferredHandler(SetImage), value);
			}
		}

		public	Vector3	Progress
		{
			get
			{
				return _Progress;
			}
		}

		public	void SetText(object val)
		{
			_Text = (String) val;

			FirePropertyChanged("Text");
		}

		public	void SetImage(object val)
		{
			_Image = (String) val;

			FirePropertyChanged("Image");
		}

		public	void	SetCompletion(double perc)
		{
			if (Application.IsApplicationThread)
			{
				SetProgress(perc);

				FirePropertyChanged("Progress");
			}
			else
				Application.DeferredInvoke (new DeferredHandler(SetProgress), perc);
		}

		public	void	DownloadComplete()
		{
			if (Application.IsApplicationThread)
			{
				SetProgress(0.0);

				FirePropertyChanged("Progress");
			}
			else
				Application.DeferredInvoke (new DeferredHandler(SetProgress), 0.0);
		}


		private void SetProgress(object Ob)
		{
			// Only X carries the completion; Y and Z stay at 1 from the constructor.
			_Progress.X = (float) (double) Ob;

			FirePropertyChanged("Progress");
		}

		/// <summary>
		/// Removes whatever entry is at the head when the timer fires. The queue and Busy are
		/// changed from the timer's thread and the callers' threads, under the queue's lock.
		/// </summary>
		void	TimerFired		(object cb)
		{
			lock (Queue)
			{
				if (Queue.Count > 0)
					Queue[0].Done();
			}
		}

		public	QueuedFeedback			Working(string Msg)
		{
			return	QueueMessage(Msg, "resx://YougleVista/YougleVista.Resources/Loading", true);
		}

		public	void			Message(string Msg)
		{
			QueueMessage(Msg, "resx://YougleVista/YougleVista.Resources/Loading", false);
		}

		public	void			InstantFeedback(string Msg)
		{
			// With an empty queue the message is queued normally; otherwise it only overwrites the
			// displayed text and image, and the current head's timer or Done still decides when
			// the panel moves on.
			if (Queue.Count == 0)
			{
				Message(Msg);
				return;
			}

			Text = Msg;
			Image = "resx://YougleVista/YougleVista.Resources/Loading";
		}

		public	void			Error(string Msg)
		{
			QueueMessage(Msg, "resx://YougleVista/YougleVista.Resources/Error", false);
		}

		public	void			Download(string Msg)
		{
			QueueMessage(Msg, "resx://YougleVista/YougleVista.Resources/Downloading", false);
		}

		public	QueuedFeedback			QueueMessage(string Msg, string Img, bool IsHolding)
		{
			QueuedFeedback		FBack = new QueuedFeedback();

			FBack.Parent = this;
			FBack.Image = Img;
			FBack.Message = Msg;
			FBack.Holding = IsHolding;

			lock (Queue)
			{
				Queue.Add(FBack);

				ProcessQueue();
			}

			return FBack;
		}

		/// <summary>
		/// Must run under the queue lock. Shows the head entry unless one is already showing, and
		/// gives a non-holding head a one-shot 3000 ms timer that calls TimerFired. An empty queue
		/// resets the panel to no text and the None image.
		/// </summary>
		private	void	ProcessQueue()
		{
			if (Queue.Count > 0)
			{
				if (Busy)
					return;

				Text = Queue[0].Message;
				Image = Queue[0].Image;

				Busy = true;

				if (!Queue[0].Holding)
					Tmr = new System.Threading.Timer(new TimerCallback(TimerFired), null, 3000, System.Threading.Timeout.Infinite);
			}
			else
			{
				Text = "";
				Image = "resx://YougleVista/YougleVista.Resources/None";
			}
		}

		public	void			Remove(QueuedFeedback QF)
		{
			// The lock is reentrant, so a Done call from TimerFired, which already holds it, can
			// take it again here.
			lock (Queue)
			{
				if (Queue.Count == 0)
					return;

				// Only removing the displayed head frees the panel; removing a waiting entry
				// leaves the current one in place.
				if (QF == Queue[0])
				{
					Busy = false;
				}

				Queue.Remove(QF);

				ProcessQueue();
			}
		}
	}
}
