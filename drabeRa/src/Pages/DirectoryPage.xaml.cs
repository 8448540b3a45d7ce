/*
 * Shows the signed-in user's groups and single contacts, as fetched from the hub service, and lets
 * the user create, change, leave or redeem invitations for them. LadenAsync fetches groups, then
 * contacts, into two fields and rebuilds both layouts from them on the main thread. Each group or
 * contact change that the server accepts calls LadenAsync again, so the page always redraws from
 * server state rather than editing its own lists. Buttons are built in code by KleinerKnopf and
 * capture the group or contact they act on. Invitation codes are shown in an alert that can copy
 * them, and redeeming one also refreshes notes before reloading.
 */
using quateBex;
using drabeRa.Services;
using System.Linq;

namespace drabeRa.Pages;

public partial class DirectoryPage : ContentPage
{
    private readonly StickiesHubService _hub;
    private readonly AuthService _auth;
    private readonly AppLogService _log;
    /// <summary>
    /// Last loaded lists, replaced wholesale by LadenAsync and read only by the list builders.
    /// </summary>
    private List<GroupDto> _groups = new();
    private List<string> _contacts = new();

    public DirectoryPage(StickiesHubService hub, AuthService auth, AppLogService log)
    {
        InitializeComponent();
        _hub = hub;
        _auth = auth;
        _log = log;

        // On Mac Catalyst and Windows the Shell navigation bar is hidden and the page's own header
        // row with its back button is shown instead; Windows also gets extra horizontal padding.
        if (DeviceInfo.Platform == DevicePlatform.MacCatalyst)
        {
            Shell.SetNavBarIsVisible(this, false);
            MacHeaderRow.IsVisible = true;
        }

        if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            Shell.SetNavBarIsVisible(this, false);
            MacHeaderRow.IsVisible = true;
            MacHeaderRow.Padding = new Thickness(12, 0, 8, 0);
        }
    }

    /// <summary>
    /// ".." pops one level off the Shell navigation stack.
    /// </summary>
    private async void OnMacBackClicked(object sender, EventArgs e) => await Shell.Current.GoToAsync("..");

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The task is discarded so appearing is not blocked; LadenAsync catches exceptions from
        // its hub calls itself.
        _ = LadenAsync();
    }

    private async Task LadenAsync()
    {
        // Without a connection no request is made and both sections show a notice; the old field
        // values stay but are no longer displayed.
        if (!_hub.IsConnected)
        {
            ZeigeHinweis(GroupsLayout, "Keine Verbindung zum Server.");
            ZeigeHinweis(ContactsLayout, "Keine Verbindung zum Server.");
            return;
        }

        try
        {
            // The two fetches run one after the other. If either throws, the catch replaces only
            // the groups section, and the contacts section keeps whatever it showed before.
            _groups = await _hub.GetMyGroupsAsync();
            _contacts = await _hub.GetMyContactsAsync();
            // Both rebuilds run together in one main-thread dispatch, so the two sections update
            // as one step.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                BaueGruppenListe();
                BaueKontaktListe();
            });
        }
        catch (Exception error)
        {
            _log.Warning("DirectoryPage", "Laden fehlgeschlagen: " + error.Message);
            ZeigeHinweis(GroupsLayout, "Konnte nicht geladen werden.");
        }
    }

    /// <summary>
    /// Replaces every child of the target layout with a single small grey label. It dispatches to
    /// the main thread, so it can be called from any thread. It needs the application resource
    /// FontSizeSmall to exist as a double.
    /// </summary>
    private void ZeigeHinweis(Layout ziel, string text)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ziel.Children.Clear();
            ziel.Children.Add(new Label
            {
                Text = text,
                FontSize = (double)Application.Current!.Resources["FontSizeSmall"],
                TextColor = Colors.Gray
            });
        });
    }

    // ---------------------------------------------------------------------
    // Gruppen
    // ---------------------------------------------------------------------

    private void BaueGruppenListe()
    {
        // Clearing first keeps repeated loads from appending duplicate blocks.
        GroupsLayout.Children.Clear();
        if (_groups.Count == 0)
        {
            GroupsLayout.Children.Add(new Label
            {
                Text = "Du bist in keiner Gruppe. Lege eine an oder lös eine Einladung ein.",
                FontSize = (double)Application.Current!.Resources["FontSizeSmall"],
                TextColor = Colors.Gray
            });
            return;
        }

        // Ordinal, case-insensitive ordering by name; for example "büro", "Arbeit" and "anna" sort
        // as "anna", "Arbeit", "büro".
        foreach (var gruppe in _groups.OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase))
        {
            GroupsLayout.Children.Add(BaueGruppenBlock(gruppe));
        }
    }

    /// <summary>
    /// Builds one group as three stacked parts: an icon and bold name row, a grey line with the
    /// other members, and a row of action buttons.
    /// </summary>
    private View BaueGruppenBlock(GroupDto gruppe)
    {
        var block = new VerticalStackLayout { Spacing = 6 };

        var kopf = new HorizontalStackLayout { Spacing = 8 };
        kopf.Children.Add(new Label
        {
            Text = "👥",
            FontSize = (double)Application.Current!.Resources["FontSizeBody"],
            VerticalOptions = LayoutOptions.Center
        });
        kopf.Children.Add(new Label
        {
            Text = gruppe.Name,
            FontAttributes = FontAttributes.Bold,
            FontSize = (double)Application.Current!.Resources["FontSizeBody"],
            VerticalOptions = LayoutOptions.Center
        });
        block.Children.Add(kopf);

        // The current user is removed by exact string comparison. For members [anna, ben] with
        // anna signed in, the line reads "mit ben"; if only anna is a member, it reads "nur du".
        // The same filtered list feeds the removal action sheet.
        var mitglieder = gruppe.Members.Where(m => m != _auth.CurrentUsername).ToList();
        block.Children.Add(new Label
        {
            Text = mitglieder.Count == 0 ? "nur du" : "mit " + string.Join(", ", mitglieder),
            FontSize = (double)Application.Current!.Resources["FontSizeSmall"],
            TextColor = Colors.Gray
        });

        var aktionen = new HorizontalStackLayout { Spacing = 8 };
        // Owners get invite, rename and dissolve, and also remove when other members exist.
        // Everyone else gets only leave.
        if (gruppe.IsOwner)
        {
            aktionen.Children.Add(KleinerKnopf("Einladen", async () => await EinladenAsync(gruppe)));
            aktionen.Children.Add(KleinerKnopf("Umbenennen", async () => await UmbenennenAsync(gruppe)));
            if (mitglieder.Count > 0)
            {
                aktionen.Children.Add(KleinerKnopf("Mitglied entfernen", async () => await MitgliedEntfernenAsync(gruppe, mitglieder)));
            }
            aktionen.Children.Add(KleinerKnopf("Auflösen", async () => await AufloesenAsync(gruppe)));
        }
        else
        {
            aktionen.Children.Add(KleinerKnopf("Verlassen", async () => await VerlassenAsync(gruppe)));
        }
        block.Children.Add(aktionen);

        return block;
    }

    /// <summary>
    /// Creates a compact transparent button in the Accent resource colour whose click awaits the
    /// given action.
    /// </summary>
    private Button KleinerKnopf(string text, Func<Task> aktion)
    {
        var knopf = new Button
        {
            Text = text,
            FontSize = (double)Application.Current!.Resources["FontSizeSmall"],
            Padding = new Thickness(10, 4),
            HeightRequest = 32,
            BackgroundColor = Colors.Transparent,
            TextColor = (Color)Application.Current.Resources["Accent"]
        };
        knopf.Clicked += async (_, _) => await aktion();
        return knopf;
    }

    private async Task EinladenAsync(GroupDto gruppe)
    {
        try
        {
            // A null invitation is treated as a refusal by the server; thrown exceptions show
            // their message instead.
            var einladung = await _hub.CreateGroupInvitationAsync(gruppe.Id);
            if (einladung is null)
            {
                await DisplayAlertAsync("Einladen", "Der Server hat die Einladung abgelehnt.", "OK");
                return;
            }
            await ZeigeCodeAsync(einladung, $"Einladung in „{gruppe.Name}\"");
        }
        catch (Exception error)
        {
            await DisplayAlertAsync("Einladen", error.Message, "OK");
        }
    }

    private async Task ZeigeCodeAsync(InvitationDto einladung, string titel)
    {
        // The expiry is converted from UTC to local time and shown as day.month.year with a
        // 24-hour clock.
        string gueltigBis = einladung.ExpiresAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        bool kopieren = await DisplayAlertAsync(titel,
            $"Code: {einladung.Code}\n\nGültig bis {gueltigBis}. Er lässt sich genau einmal einlösen.",
            "Kopieren", "Schließen");
        // DisplayAlertAsync returns true for the accept button "Kopieren"; only the code itself
        // goes to the clipboard.
        if (kopieren)
        {
            await Clipboard.Default.SetTextAsync(einladung.Code);
        }
    }

    private async Task UmbenennenAsync(GroupDto gruppe)
    {
        string? neu = await DisplayPromptAsync("Gruppe umbenennen", "Neuer Name",
            initialValue: gruppe.Name, maxLength: 60);
        // Nothing is sent for a cancelled (null) or blank prompt, or when the trimmed name equals
        // the current one; for example, " Büro " against "Büro" sends no request.
        if (string.IsNullOrWhiteSpace(neu) || neu.Trim() == gruppe.Name)
        {
            return;
        }
        // There is no try/catch here, so an exception from the hub goes to the button's click
        // handler.
        if (await _hub.RenameGroupAsync(gruppe.Id, neu.Trim()))
        {
            await LadenAsync();
        }
        else
        {
            await DisplayAlertAsync("Umbenennen", "Das hat der Server abgelehnt.", "OK");
        }
    }

    private async Task MitgliedEntfernenAsync(GroupDto gruppe, List<string> mitglieder)
    {
        // The sheet lists only the other members. Cancelling returns the cancel button text, so
        // that text is checked along with null or blank.
        string? wer = await DisplayActionSheetAsync("Wen entfernen?", "Abbrechen", null, mitglieder.ToArray());
        if (string.IsNullOrWhiteSpace(wer) || wer == "Abbrechen")
        {
            return;
        }
        if (!await DisplayAlertAsync("Mitglied entfernen",
            $"{wer} aus „{gruppe.Name}\" entfernen? Notizen, die nur über diese Gruppe geteilt sind, verschwinden dann sofort von {wer}s Geräten.",
            "Entfernen", "Abbrechen"))
        {
            return;
        }
        // The member is identified only by the name string chosen in the sheet.
        if (await _hub.RemoveGroupMemberAsync(gruppe.Id, wer))
        {
            await LadenAsync();
        }
        else
        {
            await DisplayAlertAsync("Mitglied entfernen", "Das hat der Server abgelehnt.", "OK");
        }
    }

    private async Task AufloesenAsync(GroupDto gruppe)
    {
        if (!await DisplayAlertAsync("Gruppe auflösen",
            $"„{gruppe.Name}\" wirklich auflösen? Notizen, die an diese Gruppe freigegeben sind, sehen danach nur noch ihre Eigentümer.",
            "Auflösen", "Abbrechen"))
        {
            return;
        }
        // A rejected dissolve leaves the page as it was; a successful one reloads, so the block
        // disappears.
        if (await _hub.DeleteGroupAsync(gruppe.Id))
        {
            await LadenAsync();
        }
        else
        {
            await DisplayAlertAsync("Gruppe auflösen", "Das hat der Server abgelehnt.", "OK");
        }
    }

    private async Task VerlassenAsync(GroupDto gruppe)
    {
        if (!await DisplayAlertAsync("Gruppe verlassen",
            $"„{gruppe.Name}\" verlassen? Notizen, die nur über diese Gruppe geteilt sind, verschwinden danach von deinen Geräten.",
            "Verlassen", "Abbrechen"))
        {
            return;
        }
        // After leaving, the reload drops the group from the list, since the server no longer
        // returns it.
        if (await _hub.LeaveGroupAsync(gruppe.Id))
        {
            await LadenAsync();
        }
        else
        {
            await DisplayAlertAsync("Gruppe verlassen", "Das hat der Server abgelehnt.", "OK");
        }
    }

    private async void OnNewGroupClicked(object sender, EventArgs e)
    {
        string? name = await DisplayPromptAsync("Neue Gruppe", "Wie soll sie heißen?",
            accept: "OK", cancel: "Cancel", placeholder: "z. B. Büro", maxLength: 60);
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }
        try
        {
            // A null result from group creation counts as a refusal; the name is trimmed before
            // sending.
            if (await _hub.CreateGroupAsync(name.Trim()) is null)
            {
                await DisplayAlertAsync("Neue Gruppe", "Der Server hat das abgelehnt.", "OK");
                return;
            }
            await LadenAsync();
        }
        catch (Exception error)
        {
            await DisplayAlertAsync("Neue Gruppe", error.Message, "OK");
        }
    }

    // ---------------------------------------------------------------------
    // Kontakte
    // ---------------------------------------------------------------------

    private void BaueKontaktListe()
    {
        ContactsLayout.Children.Clear();
        if (_contacts.Count == 0)
        {
            ContactsLayout.Children.Add(new Label
            {
                Text = "Noch keine Einzelkontakte. Lade jemanden ein, um Notizen ohne gemeinsame Gruppe zu teilen.",
                FontSize = (double)Application.Current!.Resources["FontSizeSmall"],
                TextColor = Colors.Gray
            });
            return;
        }

        // Contacts are sorted case-insensitively like groups. Each row is a two-column grid: the
        // name fills the remaining width and the button takes its natural width.
        foreach (var kontakt in _contacts.OrderBy(c => c, StringComparer.OrdinalIgnoreCase))
        {
            var zeile = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            var name = new Label
            {
                Text = kontakt,
                FontSize = (double)Application.Current!.Resources["FontSizeBody"],
                VerticalOptions = LayoutOptions.Center
            };
            zeile.Add(name, 0, 0);
            // Each loop iteration has its own kontakt variable, so every button removes the
            // contact of its own row.
            var entfernen = KleinerKnopf("Entfernen", async () => await KontaktEntfernenAsync(kontakt));
            zeile.Add(entfernen, 1, 0);
            ContactsLayout.Children.Add(zeile);
        }
    }

    private async Task KontaktEntfernenAsync(string kontakt)
    {
        if (!await DisplayAlertAsync("Kontakt entfernen",
            $"Verbindung zu {kontakt} lösen? Bereits geteilte Notizen bleiben geteilt — neue Freigaben sind dann nicht mehr möglich.",
            "Entfernen", "Abbrechen"))
        {
            return;
        }
        // Only a true result reloads the list; false shows a refusal alert.
        if (await _hub.RemoveContactAsync(kontakt))
        {
            await LadenAsync();
        }
        else
        {
            await DisplayAlertAsync("Kontakt entfernen", "Das hat der Server abgelehnt.", "OK");
        }
    }

    private async void OnInvitePersonClicked(object sender, EventArgs e)
    {
        try
        {
            // A contact invitation is not tied to a group, and its code is shown through the same
            // dialog as group invitations.
            var einladung = await _hub.CreateContactInvitationAsync();
            if (einladung is null)
            {
                await DisplayAlertAsync("Person einladen", "Der Server hat die Einladung abgelehnt.", "OK");
                return;
            }
            await ZeigeCodeAsync(einladung, "Einladung als Einzelkontakt");
        }
        catch (Exception error)
        {
            await DisplayAlertAsync("Person einladen", error.Message, "OK");
        }
    }

    private async void OnRedeemClicked(object sender, EventArgs e)
    {
        // Null entry text counts as empty, and blank input returns without any message.
        string code = RedeemEntry.Text?.Trim() ?? "";
        if (code.Length == 0)
        {
            return;
        }
        try
        {
            var ergebnis = await _hub.RedeemInvitationAsync(code);
            // The server's message is shown in the Accent colour on success and in OrangeRed on
            // failure.
            RedeemResultLabel.Text = ergebnis.Message;
            RedeemResultLabel.TextColor = ergebnis.Success
                ? (Color)Application.Current!.Resources["Accent"]
                : Colors.OrangeRed;
            RedeemResultLabel.IsVisible = true;

            if (ergebnis.Success)
            {
                // The entry is cleared only on success, so a rejected code stays in place for
                // editing.
                RedeemEntry.Text = "";
                // Eine Notiz eines neuen Mitglieds kann jetzt sichtbar werden —
                // Buch komplett nachziehen.
                await _hub.RefreshNotesAsync();
                // The directory reloads after the notes refresh, so the new group or contact
                // appears.
                await LadenAsync();
            }
        }
        catch (Exception error)
        {
            // An exception's message is shown in the same result label, styled as a failure.
            RedeemResultLabel.Text = error.Message;
            RedeemResultLabel.TextColor = Colors.OrangeRed;
            RedeemResultLabel.IsVisible = true;
        }
    }
}
