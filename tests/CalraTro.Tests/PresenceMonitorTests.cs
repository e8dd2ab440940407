using System;
using System.Threading.Tasks;
using Xunit;

namespace CalraTro.Tests
{
    public class PresenceMonitorTests
    {
        [Fact]
        public void UnavailableTurningOnOrOffWakesTheWaiter()
        {
            var monitor = new PresenceMonitor(() => null, null);
            byte[] atr = { 0x3B, 0x80, 0x80, 0x01, 0x01 };
            uint present = PcscInterop.SCARD_STATE_PRESENT;
            monitor.Apply("PICC", present, atr, 5, DateTime.UtcNow);
            foreach (uint state in new[] { PcscInterop.SCARD_STATE_UNAVAILABLE, present })
            {
                long version = monitor.Snapshot().Version;
                var waiter = Task.Run(() => monitor.WaitForUpdate(version, 5000));
                monitor.Apply("PICC", state, atr, 5, DateTime.UtcNow);
                Assert.True(waiter.Wait(2000) && waiter.Result);
            }
        }
    }
}
