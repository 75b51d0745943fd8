/*
 * Guesses a ScheduleImportMapping by comparing the sheet's trimmed headers with fixed keyword
 * lists, one lookup per field. Each lookup is independent, so two fields can land on the same
 * column. A sheet without headers gives every field null, which IsUsable reports as unusable.
 */
namespace LantaNix.UI.Services.ScheduleImport;

/// <summary>
/// Picks an initial column→field mapping from header text in English, Russian and Ukrainian.
/// </summary>
public static class ScheduleImportMappingGuess
{
    private static readonly string[] StartWords =
        ["start", "time", "begin", "airtime", "on air", "время", "начало", "старт", "час", "почато", "початок", "время выхода", "время начала", "эфир"];

    private static readonly string[] TitleWords =
        ["title", "name", "programme", "program", "show", "название", "заголовок", "программа", "передача", "назва", "наименование", "материал", "ролик"];

    private static readonly string[] MediaWords =
        ["file", "filename", "media", "clip", "asset", "path", "файл", "медиа", "клип", "медіа", "имя файла", "путь"];

    private static readonly string[] DurationWords =
        ["duration", "length", "runtime", "dur", "длительность", "хронометраж", "продолжительность", "тривалість", "длит", "хрон"];

    private static readonly string[] CategoryWords =
        ["category", "type", "genre", "категория", "тип", "жанр", "категорія"];

    private static readonly string[] NotesWords =
        ["note", "notes", "comment", "remark", "примечание", "комментарий", "примітка"];

    /// <summary>
    /// Short words match broadly in the substring pass: "id" is found inside "Video", so ExternalId
    /// can point at a video column.
    /// </summary>
    private static readonly string[] ExternalIdWords =
        ["id", "external", "code", "номер", "код", "идентификатор", "ідентифікатор"];

    /// <summary>
    /// Matches exact header text first, then header substrings, separately for each field.
    /// A file without headers matches nothing.
    /// </summary>
    public static ScheduleImportMapping From(ImportedSheet sheet)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        return new ScheduleImportMapping(
            Start: Match(sheet, StartWords),
            Title: Match(sheet, TitleWords),
            Media: Match(sheet, MediaWords),
            Duration: Match(sheet, DurationWords),
            Category: Match(sheet, CategoryWords),
            Notes: Match(sheet, NotesWords),
            ExternalId: Match(sheet, ExternalIdWords));
    }

    /// <summary>
    /// An exact match in any column beats a substring match in an earlier column. In the substring
    /// pass columns form the outer loop, so column order wins over word order. For headers
    /// "Runtime" then "Air", Start gets column 0 because "Runtime" contains "time". Duration also
    /// gets column 0 through its exact "runtime".
    /// </summary>
    private static int? Match(ImportedSheet sheet, string[] words)
    {
        for (var i = 0; i < sheet.Headers.Count; i++)
        {
            var header = sheet.Headers[i].Trim();
            if (header.Length == 0)
            {
                continue;
            }

            foreach (var word in words)
            {
                // OrdinalIgnoreCase folds Cyrillic case too, so a header "Время" matches "время".
                if (header.Equals(word, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
        }

        for (var i = 0; i < sheet.Headers.Count; i++)
        {
            var header = sheet.Headers[i].Trim();
            if (header.Length == 0)
            {
                continue;
            }

            foreach (var word in words)
            {
                if (header.Contains(word, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
        }

        return null;
    }
}
