// Stand-in for Windows Media Center's Microsoft.MediaCenter environment: dialogs, playback and
// parental controls. Nothing is shown or played: each call is printed, and a dialog or PIN prompt
// gets the answer that the host is set to give.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.MediaCenter
{
	public enum MediaType { Video, Audio }

	[Flags]
	public enum DialogButtons { Ok = 1, Yes = 4, No = 8 }

	public enum DialogResult { Ok = 1, Yes = 4, No = 8 }

	public delegate void ParentalPromptCompletedCallback(bool pinCorrect);

	public class MediaExperience
	{
		public void GoToFullScreen()
		{
			Console.WriteLine("GoToFullScreen");
		}
	}

	public class ParentalControlSetting
	{
		public bool Enabled;
		public int MaxAllowed;
	}

	public class ParentalControls
	{
		private readonly Dictionary<string, ParentalControlSetting> Systems = new Dictionary<string, ParentalControlSetting>();

		// What the PIN prompt answers.
		public bool PinCorrect;

		public Collection<string> GetAvailableRatingSystems()
		{
			return new Collection<string>(new List<string>(Systems.Keys));
		}

		public ParentalControlSetting this[string ratingSystem]
		{
			get { return Systems[ratingSystem]; }
			set { Systems[ratingSystem] = value; }
		}

		public void PromptForPin(ParentalPromptCompletedCallback callback)
		{
			Console.WriteLine("PromptForPin: " + PinCorrect);
			callback(PinCorrect);
		}
	}

	public class MediaCenterEnvironment
	{
		// What every dialog answers.
		public DialogResult DialogAnswer = DialogResult.Yes;
		public ParentalControls ParentalControls = new ParentalControls();
		public MediaExperience MediaExperience = new MediaExperience();

		public DialogResult Dialog(string text, string caption, DialogButtons buttons, int timeout, bool isModal)
		{
			Console.WriteLine("Dialog: " + caption + ": " + text);
			return DialogAnswer;
		}

		public bool PlayMedia(MediaType mediaType, object media, bool addToQueue)
		{
			Console.WriteLine("PlayMedia: " + mediaType + " " + media);
			return true;
		}
	}
}
