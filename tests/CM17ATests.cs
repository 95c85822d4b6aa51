/*
 * Drives CM17A.SendCommand against a CM17ADevice on a pseudo-terminal, and checks through Sent the
 * two data bytes of each frame whose header and trailer matched. It also sends from two threads at
 * once on the one shared instance.
 */
using System;
using System.Threading;
using Belrovel.HomeAutomation.X10.Stubs;
using Xunit;

namespace Belrovel.HomeAutomation.X10.Tests
{
    public class CM17ATests
    {
        private const int timeout = 5000;

        [Fact]
        public void SendCommandSendsTheFrameByRadio()
        {
            CM17ADevice device = new CM17ADevice();
            using (CM17A cm17a = CM17A.Instance(device.PortName))
            {
                string sent;
                cm17a.SendCommand(X10HouseCode.A, 1, X10Command.TurnOn);
                Assert.True(device.Sent.TryTake(out sent, timeout));
                Assert.Equal("60 00", sent);

                // The value 1 is accepted here, while InstanceTests shows that 0 is rejected.
                cm17a.WaitDuration = 1;
                cm17a.SendCommand(X10HouseCode.B, 9, X10Command.TurnOff);
                Assert.True(device.Sent.TryTake(out sent, timeout));
                Assert.Equal("74 20", sent);

                cm17a.SendCommand(X10HouseCode.P, 16, X10Command.TurnOff);
                Assert.True(device.Sent.TryTake(out sent, timeout));
                Assert.Equal("34 78", sent);

                // two threads send on the shared device at once
                Thread thread = new Thread(() => cm17a.SendCommand(X10HouseCode.A, 2, X10Command.TurnOn));
                thread.Start();
                cm17a.SendCommand(X10HouseCode.A, 3, X10Command.TurnOn);
                thread.Join();
                string[] both = new string[2];
                // If the two threads' bits interleaved, the header or trailer check would fail.
                // The device would then print a bad frame and add nothing, and TryTake would time
                // out.
                Assert.True(device.Sent.TryTake(out both[0], timeout));
                Assert.True(device.Sent.TryTake(out both[1], timeout));
                // Sorted because the order in which the two threads send is not fixed.
                Array.Sort(both);
                Assert.Equal(new string[] { "60 08", "60 10" }, both);
            }
        }
    }
}
