using System;
using AppKit;
using Foundation;

namespace Connect.App.Mac
{
	[Register ("SplashWindowController")]
	public class SplashWindowController : NSWindowController
	{
		#region Constructors
		
		// Called when created from unmanaged code
		public SplashWindowController (IntPtr handle) : base (handle)
		{}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public SplashWindowController (NSCoder coder) : base (coder)
		{}


		// Call to load from the XIB/NIB file
		public SplashWindowController () : base ("SplashWindow")
		{}

		public override void AwakeFromNib()
		{
			base.AwakeFromNib();
		}
		#endregion
		
		//strongly typed window accessor
		public new SplashWindow Window {
			get {
				return (SplashWindow)base.Window;
			}
		}

		/// <summary>
		/// Activates the app so the splash appears in front of other applications' windows.
		/// </summary>
		public void Show()
		{
			ShowWindow(null);
			BecomeFirstResponder();
			NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
			// After five seconds the timer closes the splash window, whatever the user has done.
			NSTimer.CreateScheduledTimer(5, timerTick);
		}

		private void timerTick(NSObject sender)
		{
			this.Close();
		}

		private void ReleaseDesignerOutlets ()
		{
		}
	}
}
