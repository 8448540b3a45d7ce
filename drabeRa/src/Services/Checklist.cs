namespace drabeRa.Services;

/// <summary>
/// Check-Listen im Notiztext: Zeilen, die mit ☐ (offen) oder ☑ (erledigt) und einem
/// Leerzeichen beginnen.
/// </summary>
public static class Checklist
{
    public const char Open = '☐';
    public const char Done = '☑';

    /// <summary>
    /// The typing rules, for one typed character: "o " at a line's start becomes "☐ ", and Enter at
    /// the end of a checkbox line starts the next line with "☐ ". Returns the new text and caret,
    /// or null when no rule applies.
    /// </summary>
    public static (string Text, int Caret)? AfterTyping(string oldText, string newText)
    {
        if (newText.Length != oldText.Length + 1)
            return null;
        var i = 0;
        while (i < oldText.Length && oldText[i] == newText[i])
            i++;
        if (newText[(i + 1)..] != oldText[i..])
            return null;
        var lineStart = i == 0 ? 0 : newText.LastIndexOf('\n', i - 1) + 1;
        if (newText[i] == ' ' && i == lineStart + 1 && newText[lineStart] == 'o')
            return (newText[..lineStart] + Open + newText[i..], i + 1);
        if (newText[i] == '\n' && IsBoxLine(newText[lineStart..i]) && (i + 1 == newText.Length || newText[i + 1] == '\n'))
            return (newText[..(i + 1)] + Open + " " + newText[(i + 1)..], i + 3);
        return null;
    }

    /// <summary>
    /// The caret right after a box at a line's start toggles it between ☐ and ☑; with
    /// sortDoneLast the done lines then go below the open ones. Null when the caret is on no box.
    /// </summary>
    public static string? ToggleAt(string text, int caret, bool sortDoneLast)
    {
        var box = caret - 1;
        if (box < 0 || box >= text.Length || !IsBoxLine(text[box..]) || (box > 0 && text[box - 1] != '\n'))
            return null;
        var toggled = text[..box] + (text[box] == Open ? Done : Open) + text[(box + 1)..];
        return sortDoneLast ? SortDoneLast(toggled) : toggled;
    }

    /// <summary>In every run of checkbox lines the done lines go below the open ones, in order.</summary>
    public static string SortDoneLast(string text)
    {
        var result = new List<string>();
        var run = new List<string>();
        foreach (var line in text.Split('\n').Append(null))
        {
            if (line is not null && IsBoxLine(line))
            {
                run.Add(line);
                continue;
            }
            result.AddRange(run.Where(l => l[0] == Open));
            result.AddRange(run.Where(l => l[0] == Done));
            run.Clear();
            if (line is not null)
                result.Add(line);
        }
        return string.Join('\n', result);
    }

    public static bool IsDoneLine(string line) => line.Length > 1 && line[0] == Done && line[1] == ' ';

    private static bool IsBoxLine(string line) => line.Length > 1 && (line[0] == Open || line[0] == Done) && line[1] == ' ';
}
