/*
 * Defines four schedule file formats and five column header constants; ExternalId's header text is
 * "Id", not its member name.
 */
using System.IO.Compression;
using LantaNix.Playout.Domain;

namespace LantaNix.UI.Services.ScheduleImport;

public enum ScheduleFileFormat
{
    Delimited,
    Workbook,
    Xmltv,
    FdOnAir
}

internal static class ScheduleImportColumns
{
    public const string Start = "Start";
    public const string Title = "Title";
    public const string Duration = "Duration";
    public const string File = "File";
    public const string ExternalId = "Id";
}
