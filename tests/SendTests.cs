using System;
using Xunit;

namespace Torritix.Pla.P1.MessageClient.Tests
{
    public class SendTests
    {
        [Fact]
        public void HeartbeatArrivesWithProfiles()
        {
            using (var h = new Harness())
            {
                h.Connect().Heartbeat();
                var m = Assert.Single(h.Received());
                Assert.Equal("HB", (string)m["ET"]);
            }
        }
    }
}
