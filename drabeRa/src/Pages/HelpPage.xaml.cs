/*
 * Help page that, on Mac Catalyst and Windows, hides the Shell navigation bar and shows its own
 * header row, whose back button returns one level in Shell navigation.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace drabeRa.Pages;

public partial class HelpPage : ContentPage
{
    public HelpPage()
    {
        InitializeComponent();

        if (DeviceInfo.Platform == DevicePlatform.MacCatalyst)
        {
            Shell.SetNavBarIsVisible(this, false);
            MacHeaderRow.IsVisible = true;
        }
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            Shell.SetNavBarIsVisible(this, false);
            MacHeaderRow.IsVisible = true;
            // Only Windows gets this extra padding.
            MacHeaderRow.Padding = new Thickness(12, 0, 8, 0);
        }
    }

    private async void OnMacBackClicked(object sender, EventArgs e)
    {
        // ".." is a relative Shell route meaning one level back.
        await Shell.Current.GoToAsync("..");
    }
}
