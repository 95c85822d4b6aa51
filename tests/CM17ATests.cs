using System;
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

                cm17a.WaitDuration = 1;
                cm17a.SendCommand(X10HouseCode.B, 9, X10Command.TurnOff);
                Assert.True(device.Sent.TryTake(out sent, timeout));
                Assert.Equal("74 20", sent);

                cm17a.SendCommand(X10HouseCode.P, 16, X10Command.TurnOff);
                Assert.True(device.Sent.TryTake(out sent, timeout));
                Assert.Equal("54 78", sent);
            }
        }
    }
}
