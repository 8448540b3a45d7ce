using System.Runtime.InteropServices;
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using UIKit;

namespace drabeRa.Platforms.MacCatalyst;

/// <summary>
/// Mac Catalyst-specific window configuration.
///
/// On iOS and Mac Catalyst the window frame is owned by UIKit/UIScene and cannot be
/// set via NSWindow like on WinUI or GTK. Position/size changes go through
/// UIWindowScene.RequestGeometryUpdate.
///
/// Floating/always-on-top (NSWindowLevel.Floating) is implemented by locating the
/// backing NSWindow via the Objective-C runtime. The candidate UIWindow tags its
/// own scene with a unique marker title, after which the matching NSWindow appears
/// in NSApplication.sharedApplication.windows.
/// </summary>
public static class MacWindowInterop
{
    // https://developer.apple.com/documentation/appkit/nswindow/level/floating
    private const nint NSFloatingWindowLevel = 3;
    /// <summary>
    /// Level 0 restores ordinary stacking when floating is turned off.
    /// </summary>
    private const nint NSNormalWindowLevel = 0;

    // objc_msgSend variants via P/Invoke.
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint IntPtr_objc_msgSend(nint receiver, nint selector);

    /// <summary>
    /// Each signature binds the same objc_msgSend entry point; the declared argument and return
    /// types must match the selector being sent.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint IntPtr_objc_msgSend_IntPtr(nint receiver, nint selector, nint arg1);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void void_objc_msgSend_nint(nint receiver, nint selector, nint arg1);

    /// <summary>
    /// The one-byte marshalling matches the Objective-C BOOL returned by respondsToSelector:.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool bool_objc_msgSend_IntPtr(nint receiver, nint selector, nint arg1);

    /// <summary>
    /// Requests a geometry update to move/resize the window. Coordinates are in screen
    /// points. No-op before Mac Catalyst 16 or when the window lacks a UIWindowScene.
    /// </summary>
    public static void SetFrame(UIWindow window, double x, double y, double width, double height)
    {
        // The geometry-preferences API used below needs Mac Catalyst 16 or later.
        if (!OperatingSystem.IsMacCatalystVersionAtLeast(16, 0))
            return;
        var scene = window.WindowScene;
        if (scene is null)
            return;

        var prefs = new UIWindowSceneGeometryPreferencesMac(new CGRect(x, y, width, height));
        // The completion handler is empty, so a rejected geometry request is silently ignored.
        scene.RequestGeometryUpdate(prefs, _ => { });
    }

    /// <summary>
    /// Hides the titlebar title and removes its toolbar.
    /// </summary>
    public static void HideTitleBar(UIWindow window)
    {
        var tb = window.WindowScene?.Titlebar;
        if (tb is null)
            return;
        tb.TitleVisibility = UITitlebarTitleVisibility.Hidden;
        tb.Toolbar = null;
    }

    /// <summary>
    /// Sets or clears the floating (always-on-top) NSWindowLevel.
    /// Returns false when the level could not be applied (e.g. the underlying
    /// NSWindow could not be found).
    /// </summary>
    public static async Task<bool> SetFloatingAsync(UIWindow window, bool floating)
    {
        var scene = window.WindowScene;
        if (scene is null)
            return false;

        // Tag this scene with a unique title so we can locate the matching NSWindow
        // by title afterwards — works even with multiple stickies open.
        var marker = "ralnonoStickies-" + Guid.NewGuid().ToString("N");
        // The scene title is saved here and always restored in the finally block, even on failure.
        var oldTitle = scene.Title;
        scene.Title = marker;

        try
        {
            // The NSWindow title may not reflect the new scene title at once, so this polls up to
            // 20 times at 50 ms, about one second in all, before giving up.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                var nsWindow = FindNSWindowByTitle(marker);
                if (nsWindow != IntPtr.Zero)
                {
                    var sel = Selector.GetHandle("setLevel:");
                    // Checking first avoids sending setLevel: to an object that does not implement
                    // it.
                    if (!RespondsTo(nsWindow, sel))
                        return false;

                    void_objc_msgSend_nint(nsWindow, sel, floating
                        ? NSFloatingWindowLevel
                        : NSNormalWindowLevel);
                    return true;
                }

                await Task.Delay(50);
            }

            return false;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Restore original title.
            scene.Title = oldTitle ?? string.Empty;
        }
    }

    /// <summary>
    /// Walks NSApplication.sharedApplication.windows looking for an NSWindow whose
    /// title equals the given marker. Returns IntPtr.Zero if not found.
    /// </summary>
    private static IntPtr FindNSWindowByTitle(string title)
    {
        var appClass = Class.GetHandle("NSApplication");
        if (appClass == IntPtr.Zero)
            return IntPtr.Zero;

        // [NSApplication sharedApplication] → singleton instance.
        var sharedAppSel = Selector.GetHandle("sharedApplication");
        var app = IntPtr_objc_msgSend(appClass, sharedAppSel);
        if (app == IntPtr.Zero)
            return IntPtr.Zero;

        // [NSApplication windows] → NSArray<NSWindow>.
        var windowsSel = Selector.GetHandle("windows");
        var arrayHandle = IntPtr_objc_msgSend(app, windowsSel);
        // A null array means no window list was available, so no match is reported.
        var array = Runtime.GetNSObject<NSArray>(arrayHandle);
        if (array is null)
            return IntPtr.Zero;

        var titleSel = Selector.GetHandle("title");
        for (nuint i = 0; i < array.Count; i++)
        {
            nint winHandle = array.ValueAt(i);
            if (winHandle == IntPtr.Zero) continue;
            // Some entries may not answer title; they are skipped instead of messaged.
            if (!RespondsTo(winHandle, titleSel)) continue;

            var titleObj = Runtime.GetNSObject<NSString>(IntPtr_objc_msgSend(winHandle, titleSel));
            if (titleObj?.ToString() == title)
                return winHandle;
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Lets the content extend into the titlebar area by offsetting the root view
    /// controller's additional safe-area insets by the window's top inset, or resets
    /// the insets when <paramref name="extend"/> is false. Runs on the main thread and
    /// retries until the root view controller is available.
    /// </summary>
    public static void SetContentExtendsIntoTitlebar(UIWindow window, bool extend)
    {
        Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(async () => {
			for (var attempt = 0; attempt < 20; attempt++)
			{
				var vc = window.RootViewController;
				if (vc != null)
				{
					if (!extend)
					{
						vc.AdditionalSafeAreaInsets = UIEdgeInsets.Zero;
						ForceRelayout(vc);
						return;
					}

					// The root view's inset holds the extra inset (the window's does not), so the
					// extra inset is subtracted and repeated calls do not stack.
					// Example: top 28 with an existing extra of -28: the view's inset is then 0,
					// so normal = 0 - (-28) = 28 and the same -28 is applied again.
					var top = vc.View?.SafeAreaInsets.Top ?? 0;
					var normal = top - vc.AdditionalSafeAreaInsets.Top;
					// A zero inset means the window has no titlebar inset yet, so the loop retries
					// rather than applying nothing.
					if (normal > 0)
					{
						vc.AdditionalSafeAreaInsets = new UIEdgeInsets(-normal, 0, 0, 0);
						ForceRelayout(vc);
						return;
					}
				}

				// Retries up to 20 times at 100 ms, about two seconds; after that the call ends
				// without changing the insets.
				await Task.Delay(100);
			}
		});
	}

	// Marks the view tree (up to a depth of 6) as needing layout and lays it out
	// immediately, so a changed safe area takes effect.
	private static void ForceRelayout(UIViewController vc)
	{
		var root = vc.View;
		if (root == null) return;
		MarkNeedsLayoutRecursive(root, 0);
		root.LayoutIfNeeded();
	}

	private static void MarkNeedsLayoutRecursive(UIView view, int depth)
	{
		view.SetNeedsLayout();
		// Recursion stops at depth 6, so deeper subviews are not marked here.
		if (depth >= 6) return;
		foreach (var sub in view.Subviews)
			MarkNeedsLayoutRecursive(sub, depth + 1);
	}

	private static bool RespondsTo(IntPtr instance, IntPtr selector)
	{
		var sel = Selector.GetHandle("respondsToSelector:");
		return bool_objc_msgSend_IntPtr(instance, sel, selector);
	}
}
