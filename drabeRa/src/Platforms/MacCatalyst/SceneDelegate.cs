/*
 * Registers an empty scene delegate under the Objective-C name "SceneDelegate", so all scene
 * handling is inherited unchanged from MauiUISceneDelegate.
 */
using Foundation;
using Microsoft.Maui;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.Maui.ApplicationModel;
using UIKit;
namespace drabeRa.Platforms.MacCatalyst;

[Register("SceneDelegate")]
public class SceneDelegate : MauiUISceneDelegate
{
}
