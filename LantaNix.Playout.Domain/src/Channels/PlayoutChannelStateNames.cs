using System.Reflection;

namespace LantaNix.Playout.Domain.Channels;

/// <summary>
/// The stored name of a channel state: the first name declared for its value. Enum.ToString may
/// answer any of a value's names, while the database and the workspace read the stored ones.
/// </summary>
public static class PlayoutChannelStateNames
{
    private static readonly Dictionary<PlayoutChannelState, string> Names = typeof(PlayoutChannelState)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .GroupBy(field => (PlayoutChannelState)field.GetValue(null)!)
        .ToDictionary(group => group.Key, group => group.First().Name);

    public static string StoredName(this PlayoutChannelState state) =>
        Names.TryGetValue(state, out var name) ? name : state.ToString();
}
