namespace LantaNix.Hub.Client.Tests;

public class HubReconnectPolicyTests
{
    [Fact]
    public void Backoff_doubles_from_one_second_and_caps_at_thirty()
    {
        Assert.Equal(new[] { 1, 2, 4, 8, 16, 30, 30, 30 },
            new[] { 0, 1, 2, 3, 4, 5, 6, 1000 }.Select(a => (int)HubReconnectPolicy.GetDelay(a).TotalSeconds));
    }
}
