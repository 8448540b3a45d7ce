/*
 * Wraps one NoteDto for binding in the note list. Marks, Meta and both action texts are fixed in
 * the constructor, while Title, Preview and the colours read the note each time they are read. A
 * note counts as the user's own when OwnerId matches the current username, ignoring case.
 */
using drabeRa.Services;
using quateBex;

namespace drabeRa.Pages;

/// <summary>
/// Eine Kachel der Notizliste: Vorschau, Farben aus der NoteColorPalette, Markierungen
/// und die beiden Kontextmenue-Texte des Ansichtsmodus.
/// </summary>
public class NoteListItem
{
    public NoteListItem(NoteDto note, string currentUsername, NotesListMode mode)
    {
        OriginalNote = note;
        var mine = string.Equals(note.OwnerId, currentUsername, StringComparison.OrdinalIgnoreCase);
        // For example, the user's own pinned note with an alarm and no coworkers gives "📌⏰", and
        // any note owned by someone else always gets "👥".
        Marks = (note.IsPinned ? "📌" : "") + (note.AlarmAtUtc.HasValue ? "⏰" : "") + (note.Coworkers.Count > 0 || !mine ? "👥" : "");
        // The edit time is shown in local time, and notes owned by others also name their owner.
        Meta = note.UpdatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + (mine ? "" : " · von " + note.OwnerId);
        (PrimaryActionText, SecondaryActionText) = mode == NotesListMode.Trash
            ? ("Wiederherstellen", "Endgültig löschen")
            : (note.IsPinned ? "Lösen" : "Anpinnen", note.IsArchived ? "Aus dem Archiv holen" : "Archivieren");
    }

    public NoteDto OriginalNote { get; }
    public Guid Id => OriginalNote.Id;
    public string Title => string.IsNullOrWhiteSpace(OriginalNote.Title) ? "(Ohne Titel)" : OriginalNote.Title;
    public bool IsPinned => OriginalNote.IsPinned;
    public bool IsArchived => OriginalNote.IsArchived;

    /// <summary>The text without its done checklist lines, which show as a sum ("3 erledigt").</summary>
    public string Preview
    {
        get
        {
            var lines = OriginalNote.Text.Split('\n');
            var done = lines.Count(Checklist.IsDoneLine);
            var open = string.Join('\n', lines.Where(l => !Checklist.IsDoneLine(l))).Trim();
            // For example, "a\n☑ x\n☑ y" gives "a\n2 erledigt". When every line is done, Trim
            // drops the leading line break and leaves "2 erledigt".
            return done == 0 ? open : (open + $"\n{done} erledigt").Trim();
        }
    }
    public string Marks { get; }
    public string Meta { get; }

    public Color Background => NoteColorPalette.CardBackground(OriginalNote.Color);
    public Color HeaderBackground => NoteColorPalette.CardHeaderBackground(OriginalNote.Color);
    public Color TextColor => NoteColorPalette.CardText;
    public Color MetaTextColor => NoteColorPalette.CardMetaText;
    public Color Stroke => NoteColorPalette.CardStroke;

    public string PrimaryActionText { get; }
    public string SecondaryActionText { get; }
}
