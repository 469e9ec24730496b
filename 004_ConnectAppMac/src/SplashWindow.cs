using System;
using AppKit;
using Foundation;

namespace Connect.App.Mac
{
	/// <summary>
	/// The register name must match the class name used in the XIB.
	/// </summary>
	[Register ("SplashWindow")]
	public class SplashWindow : NSWindow
	{
		#region Constructors
		
		// Called when created from unmanaged code
		public SplashWindow (IntPtr handle) : base (handle)
		{}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public SplashWindow (NSCoder coder) : base (coder)
		{}

		public override void AwakeFromNib()
		{
			base.AwakeFromNib();
		}
		#endregion
	}
}
