/*
 * Starts the app by setting AppDelegate as the delegate before NSApplication.Main runs the event
 * loop.
 */
using AppKit;

namespace Connect.App.Mac
{
	static class MainClass
	{
		static void Main(string[] args)
		{
			NSApplication.Init();
			NSApplication.SharedApplication.Delegate = new AppDelegate();
			NSApplication.Main(args);
		}
	}
}
