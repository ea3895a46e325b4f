/*
 * Checks the single-instance handshake in one process: a second acquire is refused, and one signal
 * gives exactly one activation.
 */
namespace SeldeLin.Client.Tests;

public sealed class SingleInstanceTests
{
    [Fact]
    public void SecondLaunchIsRefusedAndItsSignalIsConsumedOnce()
    {
        string name = "SeldeLin.Tests." + Guid.NewGuid().ToString("N");
        using var first = SingleInstance.TryAcquire(name) ?? throw new InvalidOperationException("The first instance was refused.");
        Assert.Null(SingleInstance.TryAcquire(name));
        SingleInstance.SignalRunning(name);
        // The listener takes the byte asynchronously, so the test polls for up to five seconds.
        Assert.True(SpinWait.SpinUntil(first.ConsumeActivation, 5000));
        Assert.False(first.ConsumeActivation());
    }
}
