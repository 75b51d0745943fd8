using System.Text.Json;

namespace LantaNix.Hub.Client.Tests;

public class HubHeartbeatBuilderTests
{
    [Fact]
    public void Summaries_fill_defaults_and_carry_their_json()
    {
        // Null bitrate and uptime fall back to "0k" and "00:00:00". The object is serialised with
        // camelCase names.
        var withObject = HubHeartbeatBuilder.BuildSummary("m1", "Cam", "transcoder", "Running", 25, null!, null!, 3, new { InputUrl = "srt://x" });
        Assert.Equal(("0k", "00:00:00", 25, 3), (withObject.Bitrate, withObject.Uptime, withObject.Fps, withObject.Drop));
        Assert.Equal("{\"inputUrl\":\"srt://x\"}", withObject.Json);
        // Without an object, Json is empty.
        Assert.Equal("", HubHeartbeatBuilder.BuildSummary("m1", "Cam", "t", "s", 0, "1k", "1", 0).Json);

        // A null JSON string becomes "{}"; any other string is passed on unchanged.
        Assert.Equal("{}", HubHeartbeatBuilder.BuildSummaryWithJson("m2", "n", "t", "s", 0, "1k", "1", 0, null!).Json);
        Assert.Equal("{\"A\":1}", HubHeartbeatBuilder.BuildSummaryWithJson("m2", "n", "t", "s", 0, "1k", "1", 0, "{\"A\":1}").Json);
    }

    [Fact]
    public void Group_summary_nests_its_children_under_a_prefixed_id()
    {
        var child = HubHeartbeatBuilder.BuildSummaryWithJson("m1", "Cam", "transcoder", "Running", 25, "2500", "00:01:00", 0, "{\"a\":1}");
        // Null colour and description fall back to "#FFCCCCCC" and "". The group's id gets the
        // "group-" prefix, and each child's JSON is nested as a string.
        var group = HubHeartbeatBuilder.BuildGroupSummary("g1", "Studio", null!, "", null!, new[] { child });

        Assert.Equal(("group-g1", "group", "", 0, ""), (group.Id, group.Type, group.Status, group.Fps, group.Bitrate));
        var root = JsonDocument.Parse(group.Json).RootElement;
        Assert.Equal("#FFCCCCCC", root.GetProperty("color").GetString());
        Assert.Equal("", root.GetProperty("description").GetString());
        var c = Assert.Single(root.GetProperty("children").EnumerateArray());
        Assert.Equal("m1", c.GetProperty("id").GetString());
        Assert.Equal("{\"a\":1}", c.GetProperty("json").GetString());
    }

    [Fact]
    public void Status_string_names_rtmp_state_and_a_trimmed_name()
    {
        // The name is trimmed. A blank or null name leaves out the ";name=" part.
        Assert.Equal("rtmp:active;name=Cam 1", HubHeartbeatBuilder.BuildStatusString(true, "  Cam 1 "));
        Assert.Equal("rtmp:stopped", HubHeartbeatBuilder.BuildStatusString(false, "   "));
        Assert.Equal("rtmp:stopped", HubHeartbeatBuilder.BuildStatusString(false, null));
    }
}
