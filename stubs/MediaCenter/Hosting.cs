// Stand-in for Windows Media Center's Microsoft.MediaCenter.Hosting: the host object that an
// add-in is launched with, and the page session. Pages are the host's scenes and are not
// rendered: each page shown is printed.
using System;
using System.Collections.Generic;
using Microsoft.MediaCenter.UI;

namespace Microsoft.MediaCenter.Hosting
{
	public interface IAddInModule
	{
		void Initialize(Dictionary<string, object> appInfo, Dictionary<string, object> entryPointInfo);
		void Uninitialize();
	}

	public interface IAddInEntryPoint
	{
		void Launch(AddInHost host);
	}

	public class ApplicationContext
	{
		public Dictionary<string, object> EntryPointInfo;

		// Ends the host's application thread.
		public void CloseApplication()
		{
			Console.WriteLine("CloseApplication");
			Application.Close();
		}
	}

	public class AddInHost
	{
		public static AddInHost Current;

		public ApplicationContext ApplicationContext = new ApplicationContext();
		public MediaCenterEnvironment MediaCenterEnvironment = new MediaCenterEnvironment();

		public AddInHost(Dictionary<string, object> entryPointInfo)
		{
			ApplicationContext.EntryPointInfo = entryPointInfo;
		}
	}

	public class HistoryOrientedPageSession
	{
		private readonly Stack<string> History = new Stack<string>();

		protected void LoadPage(string source, IDictionary<string, object> sourceData, IDictionary<string, object> uiProperties)
		{
			History.Push(source);
			Console.WriteLine("Page: " + source);
		}

		public void GoToPage(string source, IDictionary<string, object> uiProperties)
		{
			LoadPage(source, null, uiProperties);
		}

		public void BackPage()
		{
			if (History.Count > 1)
				History.Pop();
			Console.WriteLine("Page: " + History.Peek());
		}
	}
}
