#if WINDOWS
using Microsoft.Maui.Handlers;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
#endif

namespace drabeRa.Controls;

// Editor whose Tab key inserts a tab character instead of moving the focus on.
public class TableAwareEditor : Editor
{
#if WINDOWS
    /// <summary>
    /// Remembers which native text boxes already carry the Tab hook, without keeping them alive, so
    /// a re-run mapping never adds a second handler.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, object> HookedBoxes = new();

    // Wires up the Tab-key interception via PreviewKeyDown on the WinUI TextBox.
    public static void RegisterHandlerMappings()
    {
        // The mapping runs for every Editor; only TableAwareEditor instances get the hook.
        EditorHandler.Mapper.AppendToMapping("TableTabKey", (handler, view) =>
        {
            if (view is TableAwareEditor)
                HookTabKey(handler);
        });
    }

    private static void HookTabKey(IEditorHandler handler)
    {
        var textBox = handler.PlatformView;
        if (HookedBoxes.TryGetValue(textBox, out _))
            return;
        HookedBoxes.Add(textBox, new object());

        textBox.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Tab)
                return;
            // The handler can be reused for a different view, so the check happens on every
            // keypress.
            if (handler.VirtualView is not TableAwareEditor)
                return;

            // The caret moves to just after the inserted tab, and returning handled stops WinUI
            // from moving focus.
            var start = textBox.SelectionStart;
            textBox.SelectedText = "\t";
            textBox.SelectionStart = start + 1;
            textBox.SelectionLength = 0;
            e.Handled = true;
        };
    }
#endif
}
