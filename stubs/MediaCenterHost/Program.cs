// Stand-in for Windows Media Center loading the add-in: builds the host with the entry point's
// context (Video, Audio, Pictures, Animations, Settings, or none), launches the add-in's entry
// point Base on the application thread, and runs that thread's queue until the add-in closes.
using System;
using System.Collections.Generic;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.UI;
using YougleVista;

namespace MediaCenterHost
{
	public static class Program
	{
		[STAThread]
		public static void Main(string[] args)
		{
			Dictionary<string, object> entryPointInfo = new Dictionary<string, object>();
			entryPointInfo["context"] = args.Length > 0 ? args[0] : "";

			AddInHost host = new AddInHost(entryPointInfo);
			AddInHost.Current = host;

			Base addIn = new Base();
			addIn.Initialize(new Dictionary<string, object>(), entryPointInfo);
			Application.DeferredInvoke(delegate { addIn.Launch(host); });
			Application.Run();
			addIn.Uninitialize();
		}
	}
}
