using System.IO.Compression;
using System.Text;
using Avalonia.Headless.XUnit;
using LantaNix.UI.Services.ScheduleImport;
using LantaNix.UI.ViewModels;

namespace LantaNix.UI.Playout.Tests;

/// <summary>Each schedule format through the reader, the mapping guess, the planner and the workspace into the host's day.</summary>
public class ScheduleImportWorkspaceTests
{
    [AvaloniaFact]
    public async Task EachFormatImportsIntoTheDayDraftThatTheHostReadsBack()
    {
        var workspace = await PlayoutHostFixture.OpenAsync();
        // The host takes media only under its allowed roots: the user's home is one.
        var folder = Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "schedule-import")).FullName;
        try
        {
            var channel = await OpenDayAsync(workspace);
            // One clip ingested by the host, for the rows to match.
            var clip = MediaLibraryTests.MakeClip(folder, "news.mp4", "2");
            workspace.BeginMediaImportCommand.Execute(null);
            workspace.AddPendingMediaFiles([clip]);
            await workspace.ConfirmMediaImportCommand.ExecuteAsync(null);
            PlayoutMediaItemViewModel? news = null;
            for (var i = 0; i < 60 && news is null; i++)
            {
                await workspace.ShowMediaSectionCommand.ExecuteAsync(null);
                news = workspace.MediaItems.FirstOrDefault(item => item.Title == "news" && item.RevisionId is not null);
                if (news is null) await Task.Delay(500);
            }
            Assert.NotNull(news);

            var files = new (string Name, string Block, Action<string> Write)[]
            {
                ("day.csv", "Csv", path => File.WriteAllText(path, "Start;Title;File;Duration\n20:00:00;Evening News;news.mp4;00:00:02\n20:00:02;Weather;weather.mp4;00:00:10\n")),
                ("day.tsv", "Tsv", path => File.WriteAllText(path, "Time\tTitle\tFile\n21:00:00\tEvening News\tnews.mp4\n")),
                ("day.air", "FdOnAir", path => File.WriteAllText(path, "# FDOnAir\n4\t22:00:00\n1\t/air/news.mp4\t00:00:02.00\tEvening\n")),
                ("day.xlsx", "Xlsx", WriteWorkbook),
                ("guide.xml", "Xmltv", path => File.WriteAllText(path, """<tv><programme start="20260101230000 +0000" stop="20260101230002 +0000"><title>news</title></programme></tv>""")),
            };
            foreach (var (name, block, write) in files)
            {
                var path = Path.Combine(folder, name);
                write(path);
                workspace.BeginScheduleImportCommand.Execute(null);
                workspace.LoadScheduleImportFile(path);
                Assert.True(workspace.HasScheduleImportSheet, name + ": " + workspace.SetupErrorText);
                // The mapping guess picks the start and title columns before the operator touches them.
                Assert.NotEqual("", workspace.SelectedImportStartColumn?.Id);
                Assert.NotEqual("", workspace.SelectedImportTitleColumn?.Id);
                Assert.Equal("Healthy", workspace.ScheduleImportPreview[0].StatusTone);
                // A row naming no library file is kept, and the preview warns of it.
                if (name == "day.csv") Assert.Equal("Warning", workspace.ScheduleImportPreview[1].StatusTone);
                Assert.True(workspace.CanConfirmScheduleImport, name + ": " + workspace.ScheduleImportErrorText);
                workspace.ScheduleImportBlockName = block;
                await workspace.ConfirmScheduleImportCommand.ExecuteAsync(null);
                Assert.False(workspace.IsScheduleImportOpen, name + ": " + workspace.SetupErrorText);
            }

            // A bad start time stops the import and names its line; a broken XMLTV file is not read at all.
            var bad = Path.Combine(folder, "bad.csv");
            File.WriteAllText(bad, "Start,Title\n20:00:00,Evening News\nlate,Film\n");
            workspace.BeginScheduleImportCommand.Execute(null);
            workspace.LoadScheduleImportFile(bad);
            Assert.False(workspace.CanConfirmScheduleImport);
            Assert.Contains("3", workspace.ScheduleImportErrorText);
            var broken = Path.Combine(folder, "broken.xml");
            File.WriteAllText(broken, "<tv><programme start=\"20260101200000 +0000\">");
            workspace.LoadScheduleImportFile(broken);
            Assert.False(workspace.HasScheduleImportSheet);
            Assert.NotNull(workspace.SetupErrorText);
            workspace.CancelScheduleImportCommand.Execute(null);

            // The host saved the draft: a second workspace reads the same day back.
            var reader = await PlayoutHostFixture.OpenAsync(fresh: false);
            try
            {
                await reader.EnterChannelCommand.ExecuteAsync(reader.ChannelGroups.SelectMany(group => group.Channels).Single(item => item.Id == channel.Id));
                await reader.SelectScheduleDateAsync(Day.ToDateTime(TimeOnly.MinValue));
                Assert.Equal(["Csv", "Tsv", "FdOnAir", "Xlsx", "Xmltv"], reader.ScheduleBlocks.Select(item => item.Source.Name));
                Assert.All(reader.ScheduleBlocks, block => Assert.Equal(news.RevisionId, block.Source.Events[0].SourceReferenceId));
                // The CSV's second row names no library file: it is kept, unresolved, for the operator.
                Assert.Equal(ScheduleImportPlanner.UnresolvedSourcePrefix + "weather.mp4", reader.ScheduleBlocks[0].Source.Events[1].SourceReferenceId);
                Assert.Equal(["20:00:00", "20:00:02"], reader.ScheduleBlocks[0].Source.Events.Select(item => item.PlannedStart.Time[..8]));
            }
            finally
            {
                await reader.DisposeAsync();
            }
            // The Free tier's one channel is handed back for the other tests of this host.
            workspace.SelectedChannel = workspace.ChannelGroups.SelectMany(group => group.Channels).Single(item => item.Id == channel.Id);
            workspace.BeginDeleteChannelCommand.Execute(null);
            await workspace.ConfirmDeleteChannelWithDaysCommand.ExecuteAsync(null);
            Assert.Empty(workspace.ChannelGroups.SelectMany(group => group.Channels));
        }
        finally
        {
            await PlayoutHostFixture.StopHostAsync(workspace);
            Directory.Delete(folder, true);
        }
    }

    private static readonly DateOnly Day = new(2026, 1, 1);

    /// <summary>The Free tier's one channel (made here when no other test made it first), on a day with a fresh draft.</summary>
    private static async Task<PlayoutChannelItemViewModel> OpenDayAsync(PlayoutWorkspaceViewModel workspace)
    {
        if (!workspace.ChannelGroups.SelectMany(group => group.Channels).Any())
        {
            workspace.BeginChannelSetupCommand.Execute(null);
            workspace.NewChannelName = "Import";
            await workspace.SaveChannelCommand.ExecuteAsync(null);
        }
        var channel = workspace.ChannelGroups.SelectMany(group => group.Channels).First();
        await workspace.EnterChannelCommand.ExecuteAsync(channel);
        await workspace.SelectScheduleDateAsync(Day.ToDateTime(TimeOnly.MinValue));
        await workspace.CreateScheduleCommand.ExecuteAsync(null);
        Assert.True(workspace.CanEditSchedule, workspace.SetupErrorText);
        return channel;
    }

    private static void WriteWorkbook(string path)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Part(string name, string xml)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open(), Encoding.UTF8);
            writer.Write(xml);
        }
        const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        Part("xl/workbook.xml", $"""<workbook xmlns="{ns}" xmlns:r="http://schemas.openxmlformats.org/officeDocument/2006/relationships"><sheets><sheet name="Day" sheetId="1" r:id="rId1"/></sheets></workbook>""");
        Part("xl/_rels/workbook.xml.rels", """<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Target="worksheets/day.xml"/></Relationships>""");
        // 22:30 as the fraction of a day Excel stores.
        Part("xl/worksheets/day.xml", $"""<worksheet xmlns="{ns}"><sheetData><row r="1"><c r="A1" t="inlineStr"><is><t>Start</t></is></c><c r="B1" t="inlineStr"><is><t>Title</t></is></c><c r="C1" t="inlineStr"><is><t>File</t></is></c></row><row r="2"><c r="A2"><v>0.9375</v></c><c r="B2" t="inlineStr"><is><t>Evening News</t></is></c><c r="C2" t="inlineStr"><is><t>news.mp4</t></is></c></row></sheetData></worksheet>""");
    }
}
