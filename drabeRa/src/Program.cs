using AppKit;

namespace drabeRa;

/// <summary>
/// Process entry point that hands control to UIKit's run loop.
/// </summary>
public class Program
{
	// This is the main entry point of the application.
	private static void Main(string[] args)
	{
		// if you want to use a different Application Delegate class from "AppDelegate"
		// you can specify it here.
        UIKit.UIApplication.Main(args, null, typeof(AppDelegate));
	}
}
