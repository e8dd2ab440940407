using System.Diagnostics;
using Xunit;

namespace CalraTro.Tests
{
    public class StartTests
    {
        [Fact]
        public void AnswersPingUnknownCommandAndQuit()
        {
            using var bridge = new Bridge();
            Assert.Equal("ready", bridge.Ready.Str("status"));
            var pong = bridge.Ask("{\"cmd\":\"ping\"}");
            Assert.Equal(("ok", "pong"), (pong.Str("status"), pong.Str("message")));
            var unknown = bridge.Ask("{\"cmd\":\"nope\"}");
            Assert.Equal("error", unknown.Str("status"));
            Assert.Equal("unknown_command", unknown.Str("code"));
            var bye = bridge.Ask("{\"cmd\":\"quit\"}");
            Assert.Equal(("ok", "goodbye"), (bye.Str("status"), bye.Str("message")));
            Assert.True(bridge.WaitForExit(10000));
            Assert.Equal(0, bridge.ExitCode);
        }

        [Fact]
        public void ExitsAfterTheParentProcessEnds()
        {
            using var parent = Process.Start(new ProcessStartInfo("sleep", "2") { UseShellExecute = false });
            using var bridge = new Bridge("--parent-pid=" + parent.Id);
            Assert.False(bridge.WaitForExit(1000));
            Assert.True(bridge.WaitForExit(15000));
            Assert.Equal(0, bridge.ExitCode);
        }
    }
}
