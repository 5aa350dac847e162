/*
 * Drives ConnectivityState with a FakeTimeProvider, so the retry delay passes at once through
 * Advance instead of real waiting.
 */
using JalraFen.Desktop.Core;
using Microsoft.Extensions.Time.Testing;

namespace JalraFen.Tests.Desktop;

public class ConnectivityStateTests
{
    [Fact]
    public void OneEventPerTransition_AndRetryAfterTheDelayOrWhenAllowed()
    {
        var clock = new FakeTimeProvider();
        var state = new ConnectivityState(clock);
        var events = new List<bool>();
        state.Changed += events.Add;

        // Two reports of being offline raise a single Changed(false). Later, two reports of being
        // online raise a single Changed(true), which leaves events as [false, true].
        state.ReportOffline();
        state.ReportOffline();
        Assert.Equal((false, false), (state.IsOnline, state.ShouldTryNetwork));

        clock.Advance(ConnectivityState.RetryDelay);
        Assert.True(state.ShouldTryNetwork);
        // A further offline report starts the wait over, even after the delay has passed.
        state.ReportOffline();
        Assert.False(state.ShouldTryNetwork);

        // AllowRetry lets the network be tried again while the state stays offline.
        state.AllowRetry();
        Assert.Equal((false, true), (state.IsOnline, state.ShouldTryNetwork));

        state.ReportOnline();
        state.ReportOnline();
        Assert.True(state.IsOnline);
        Assert.Equal([false, true], events);
    }
}
