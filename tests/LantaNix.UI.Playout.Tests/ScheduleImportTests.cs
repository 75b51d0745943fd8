/*
 * Runs each schedule reader (delimited text, FDOnAir, XMLTV and XLSX) on small inputs and checks
 * the ImportedSheet it builds. Each sheet holds header strings and rows of string cells. For some
 * inputs, ScheduleImportMappingGuess.From then picks column indexes and ScheduleImportPlanner.Plan
 * matches rows against the shared Library candidates. BuildBlock finally turns a plan into one
 * schedule block on a date. The planner test also checks how each row is classified and how frames
 * are derived from durations at 25 fps.
 */
using System.IO.Compression;
using System.Text;
using LantaNix.UI.Services.ScheduleImport;

namespace LantaNix.UI.Playout.Tests;

public class ScheduleImportTests
{
    /// <summary>
    /// Candidates are given by revision id, title, file name, external id and duration in frames.
    /// 1500 frames is 60 s at 25 fps.
    /// </summary>
    private static readonly ImportMediaCandidate[] Library =
    [
        new("rev-news", "Evening News", "news.mxf", "N-1", 1500),
        new("rev-film", "Film", "film.mxf", null, 3000),
    ];

    [Fact]
    public void DelimitedReaderDetectsDelimiterHeaderAndQuotes()
    {
        // The semicolon is detected as the delimiter. The quoted title keeps its inner semicolon,
        // and the empty line is skipped, so two data rows remain.
        var csv = DelimitedScheduleReader.Parse("Time;Title;File;Duration\r\n06:00:00;\"News; late\";news.mxf;00:01:00\r\n\r\n06:01:00;Film;film.mxf;\r\n", "day.csv");
        Assert.Equal(["Time", "Title", "File", "Duration"], csv.Headers);
        Assert.Equal(2, csv.Rows.Count);
        Assert.Equal("News; late", csv.Rows[0][1]);

        // Tabs win over commas, and a first row that is already data is not taken as a header.
        var tsv = DelimitedScheduleReader.Parse("06:00:00\tNews, late\tnews.mxf\n", "day.tsv");
        // Without headers, ColumnLabel names a column by its one-based position: index 1 becomes
        // "#2".
        Assert.Empty(tsv.Headers);
        Assert.Equal("News, late", Assert.Single(tsv.Rows)[1]);
        Assert.Equal("#2", tsv.ColumnLabel(1));

        // Bytes that are not UTF-8 are read as CP1251.
        var cp1251 = new byte[] { 0xCD, 0xEE, 0xE2, 0xEE, 0xF1, 0xF2, 0xE8, 0x3B, 0x30, 0x36, 0x3A, 0x30, 0x30, 0x0A, 0x78, 0x3B, 0x30, 0x37, 0x3A, 0x30, 0x30 };
        Assert.Equal("Новости", DelimitedScheduleReader.Read(new MemoryStream(cp1251), "ru.csv").Rows[0][0]);
    }

    [Fact]
    public void FdOnAirReaderKeepsPlayCommandsWithTheStartOfTheWaitBeforeThem()
    {
        // Code 4 carries a start time that passes to the next play row only. Codes 1 and 2 become
        // rows, and code 9 and the "#" line produce none. Each row is laid out as start, title,
        // duration, file and an empty last cell.
        var sheet = FdOnAirScheduleReader.Parse("# FDOnAir\n4\t20:00:00\n1\tD:\\air\\news.mxf\t00:30:00.00\tEvening\n2\tclip.mxf\t00:00:10.00\n9\tignored\n", "day.air");
        Assert.Equal(2, sheet.Rows.Count);
        Assert.Equal(["20:00:00", "Evening", "00:30:00.00", "D:\\air\\news.mxf", ""], sheet.Rows[0]);
        // With no title given, the file name without its extension ("clip") becomes the title.
        Assert.Equal(["", "clip", "00:00:10.00", "clip.mxf", ""], sheet.Rows[1]);
        // FDOnAir rows name files, so media is matched by file rather than by title.
        Assert.False(sheet.MatchMediaByTitle);
        // With the neutral ".txt" extension, the format is chosen from the content. Tab-separated
        // lines that begin with numeric codes count as FDOnAir; comma-separated header text counts
        // as delimited.
        Assert.Equal(ScheduleFileFormat.FdOnAir, ScheduleFileFormats.Detect("day.txt", "1\ta.mxf\n2\tb.mxf\n"));
        Assert.Equal(ScheduleFileFormat.Delimited, ScheduleFileFormats.Detect("day.txt", "Time,Title\n06:00,News\n"));
    }

    [Fact]
    public void FdOnAirReaderFindsTheFileWhenTheDurationIsWrittenBeforeIt()
    {
        // The duration and path fields are swapped here, yet the row comes out identical to the
        // one in the previous test.
        var sheet = FdOnAirScheduleReader.Parse("# FDOnAir\n4\t20:00:00\n1\t00:30:00.00\tD:\\air\\news.mxf\tEvening\n", "day.air");
        Assert.Equal(["20:00:00", "Evening", "00:30:00.00", "D:\\air\\news.mxf", ""], Assert.Single(sheet.Rows));
    }

    [Fact]
    public void XmltvReaderGivesStartTitleAndDurationAndMatchesByTitle()
    {
        // Start and stop use the yyyyMMddHHmmss form with a zone offset. The third, empty
        // programme yields no row.
        const string xml = """
            <tv><programme start="20260101200000 +0000" stop="20260101203000 +0000" channel="one"><title>Evening News</title></programme>
            <programme start="20260101203000 +0000"><title> Film </title></programme><programme /></tv>
            """;
        Assert.Equal(ScheduleFileFormat.Xmltv, ScheduleFileFormats.Detect("guide.xml", xml));
        var sheet = XmltvScheduleReader.Parse(xml, "guide.xml");
        Assert.True(sheet.MatchMediaByTitle);
        Assert.Equal(2, sheet.Rows.Count);
        Assert.Equal("Evening News", sheet.Rows[0][1]);
        // The duration is stop minus start: 20:30 − 20:00 gives 00:30:00. The second programme has
        // no stop, so its duration stays empty.
        Assert.Equal("00:30:00", sheet.Rows[0][2]);
        Assert.Equal("", sheet.Rows[1][2]);
        // An unclosed document is reported as InvalidDataException rather than returning a partial
        // sheet.
        Assert.Throws<InvalidDataException>(() => XmltvScheduleReader.Parse("<tv><programme>", "bad.xml"));

        // XMLTV rows carry no file, so the titles "Evening News" and "Film" select the candidates.
        var result = ScheduleImportPlanner.Plan(sheet, ScheduleImportMappingGuess.From(sheet), new ScheduleImportOptions(25, "Guide", StartTimesAreHardTimes: false), Library);
        Assert.Equal(["rev-news", "rev-film"], result.Rows.Select(row => row.MediaRevisionId));
    }

    [Fact]
    public void XlsxReaderReadsTheFirstSheetWithSharedAndInlineStrings()
    {
        // Builds a minimal workbook in memory with a workbook, its relationships, shared strings
        // and one sheet.
        using var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed and written out, so it
        // can be rewound and read.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            void Part(string name, string xml)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), Encoding.UTF8);
                writer.Write(xml);
            }
            const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            Part("xl/workbook.xml", $"""<workbook xmlns="{ns}" xmlns:r="http://schemas.openxmlformats.org/officeDocument/2006/relationships"><sheets><sheet name="Day" sheetId="1" r:id="rId1"/></sheets></workbook>""");
            Part("xl/_rels/workbook.xml.rels", """<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Target="worksheets/day.xml"/></Relationships>""");
            // The third shared string is split into two runs, which the reader joins into "Evening
            // News".
            Part("xl/sharedStrings.xml", $"""<sst xmlns="{ns}"><si><t>Start</t></si><si><t>Title</t></si><si><r><t>Evening </t></r><r><t>News</t></r></si></sst>""");
            // A2 is a plain number with no type, B3 is an inline string, and row 3 has no A cell.
            Part("xl/worksheets/day.xml", $"""<worksheet xmlns="{ns}"><sheetData><row r="1"><c r="A1" t="s"><v>0</v></c><c r="B1" t="s"><v>1</v></c></row><row r="2"><c r="A2"><v>0.25</v></c><c r="B2" t="s"><v>2</v></c></row><row r="3"><c r="B3" t="inlineStr"><is><t>Film</t></is></c></row></sheetData></worksheet>""");
        }
        stream.Position = 0;

        var sheet = XlsxScheduleReader.Read(stream, "day.xlsx");
        Assert.Equal(["Start", "Title"], sheet.Headers);
        // The number stays as the text "0.25". As a time of day it is a fraction of 24 h: 0.25 ×
        // 24 = 6 h, giving 06:00.
        Assert.Equal(["0.25", "Evening News"], sheet.Rows[0]);
        Assert.Equal("Film", sheet.Rows[1][1]);
        Assert.True(ScheduleImportValues.TryParseTimeOfDay(sheet.Rows[0][0], out var start));
        Assert.Equal(new TimeOnly(6, 0), start);
    }

    [Fact]
    public void MappingGuessPrefersExactHeadersThenSubstringsInSeveralLanguages()
    {
        // The exact "Start" at index 2 wins over index 0, whose header matches a start word only
        // as a substring. The other roles come from substring matches in the remaining headers.
        var sheet = new ImportedSheet("x", ["Начало эфира", "Название", "Start", "Имя файла", "Хронометраж", "Код"], []);
        var mapping = ScheduleImportMappingGuess.From(sheet);
        Assert.Equal(2, mapping.Start);
        Assert.Equal(1, mapping.Title);
        Assert.Equal(3, mapping.Media);
        Assert.Equal(4, mapping.Duration);
        Assert.Equal(5, mapping.ExternalId);
        Assert.True(mapping.IsUsable);
        // A sheet without headers yields a mapping that is not usable.
        Assert.False(ScheduleImportMappingGuess.From(new ImportedSheet("x", [], [])).IsUsable);
    }

    [Fact]
    public void PlannerMatchesMediaAndFlagsBadRowsAndBuildsOneBlock()
    {
        // News has no file but carries Id N-1; Film names its file; missing.mxf is not in the
        // library; and the last row has no start time.
        var sheet = DelimitedScheduleReader.Parse(
            "Start,Title,File,Duration,Id\n06:00,News,,00:01:00,N-1\n06:01,Film,film.mxf,,\n05:59,Unknown,missing.mxf,10,\n,Blank,,,\n", "day.csv");
        var mapping = ScheduleImportMappingGuess.From(sheet);
        var options = new ScheduleImportOptions(25, "Imported", BroadcastDayStart: new TimeOnly(6, 0));

        var result = ScheduleImportPlanner.Plan(sheet, mapping, options, Library);
        // News matches through its external id, and the blank-start row is ignored rather than
        // failed.
        Assert.Equal([ImportRowState.Matched, ImportRowState.Matched, ImportRowState.MediaNotFound, ImportRowState.Ignored], result.Rows.Select(row => row.State));
        // 00:01:00 × 25 = 1500. Film's empty duration takes the library's 3000. The bare "10" is
        // read as 10 s × 25 = 250.
        Assert.Equal([1500L, 3000L, 250L], result.Rows.Take(3).Select(row => row.DurationFrames));
        Assert.True(result.HasAnythingToImport);
        // Unmatched media and ignored rows are not errors.
        Assert.False(result.HasErrors);

        // The ignored row is left out, so the block has three events. The unmatched file is kept
        // as the unresolved prefix plus its name.
        var block = ScheduleImportPlanner.BuildBlock(result, options, new DateOnly(2026, 1, 1));
        Assert.Equal("Imported", block.Name);
        Assert.Equal(["rev-news", "rev-film", ScheduleImportPlanner.UnresolvedSourcePrefix + "missing.mxf"], block.Events.Select(item => item.SourceReferenceId));
        // With StartTimesAreHardTimes left unset, every event is triggered as HardTime.
        Assert.All(block.Events, item => Assert.Equal("HardTime", item.TriggerType));
        // 05:59 falls before the 06:00 day start, so it airs on the next calendar day.
        Assert.Equal("2026-01-02", block.Events[2].PlannedStart.Date);

        // 07:00 then 06:30 runs backwards within the broadcast day, so B is out of order, and "xx"
        // is not a time. A has neither file nor id.
        var outOfOrder = DelimitedScheduleReader.Parse("Start,Title,Duration\n07:00,A,10\n06:30,B,10\nxx,C,10\n", "bad.csv");
        var bad = ScheduleImportPlanner.Plan(outOfOrder, ScheduleImportMappingGuess.From(outOfOrder), options, Library);
        Assert.Equal([ImportRowState.MediaNotFound, ImportRowState.InvalidOrder, ImportRowState.InvalidTime], bad.Rows.Select(row => row.State));
        Assert.True(bad.HasErrors);
        // When any row is in error, nothing counts as importable, not even the media-not-found row
        // the first plan would have kept.
        Assert.False(bad.HasAnythingToImport);
    }
}
