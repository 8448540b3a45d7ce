/*
 * Registers the app delegate under the Objective-C name "AppDelegate" and builds the MAUI app
 * through MauiProgram.CreateMauiApp.
 */
using Foundation;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.ApplicationModel;

namespace drabeRa;

[Register("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
	protected override MauiApp CreateMauiApp()
	{
        return MauiProgram.CreateMauiApp();
    }
}
