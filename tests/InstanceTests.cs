/*
 * Checks CM11A.Instance and CM17A.Instance. An empty name and a port that cannot be opened must
 * throw exact exception types, and one object is shared per port name until the last Dispose.
 * SendCommand and WaitDuration must reject out-of-range values. Each test opens simulated devices
 * on new pseudo-terminals and uses their slave names as port names.
 */
using System;
using System.IO;
using Belrovel.HomeAutomation.X10.Stubs;
using Xunit;

namespace Belrovel.HomeAutomation.X10.Tests
{
    public class InstanceTests
    {
        private const int timeout = 5000;

        [Fact]
        public void InstanceRejectsAnEmptyPortNameAndAPortThatCannotBeOpened()
        {
            // Assert.Throws needs the exact type, so an empty name must give ArgumentNullException
            // and not a plain ArgumentException.
            Assert.Throws<ArgumentNullException>(() => CM11A.Instance(""));
            // A device path that does not exist must surface as IOException.
            Assert.Throws<IOException>(() => CM11A.Instance("/dev/ttyNONE"));
            Assert.Throws<ArgumentNullException>(() => CM17A.Instance(""));
            Assert.Throws<IOException>(() => CM17A.Instance("/dev/ttyNONE"));
        }

        [Fact]
        public void InstanceSharesOneDevicePerPortUntilTheLastDispose()
        {
            string sent;
            CM11ADevice cm11aDevice = new CM11ADevice();
            CM11A cm11a = CM11A.Instance(cm11aDevice.PortName);
            CM11A sameCM11A = CM11A.Instance(cm11aDevice.PortName);
            Assert.Same(cm11a, sameCM11A);
            // One Dispose of the two obtained references leaves the port open, so the next send
            // still reaches the device.
            cm11a.Dispose();
            sameCM11A.SendCommand(X10HouseCode.A, 1, X10Command.TurnOn);
            Assert.True(cm11aDevice.Transmitted.TryTake(out sent, timeout));
            sameCM11A.Dispose();
            // After the last Dispose, Instance builds a new object on the same port, and that
            // object must open the port again before it can transmit.
            using (CM11A newCM11A = CM11A.Instance(cm11aDevice.PortName))
            {
                Assert.NotSame(cm11a, newCM11A);
                newCM11A.SendCommand(X10HouseCode.A, 1, X10Command.TurnOff);
                Assert.True(cm11aDevice.Transmitted.TryTake(out sent, timeout));
            }

            CM17ADevice cm17aDevice = new CM17ADevice();
            CM17A cm17a = CM17A.Instance(cm17aDevice.PortName);
            CM17A sameCM17A = CM17A.Instance(cm17aDevice.PortName);
            Assert.Same(cm17a, sameCM17A);
            cm17a.Dispose();
            sameCM17A.SendCommand(X10HouseCode.A, 1, X10Command.TurnOn);
            Assert.True(cm17aDevice.Sent.TryTake(out sent, timeout));
            sameCM17A.Dispose();
            using (CM17A newCM17A = CM17A.Instance(cm17aDevice.PortName))
            {
                Assert.NotSame(cm17a, newCM17A);
                newCM17A.SendCommand(X10HouseCode.A, 1, X10Command.TurnOff);
                Assert.True(cm17aDevice.Sent.TryTake(out sent, timeout));
            }
        }

        [Fact]
        public void OutOfRangeArgumentsAreRejected()
        {
            CM11ADevice cm11aDevice = new CM11ADevice();
            CM17ADevice cm17aDevice = new CM17ADevice();
            using (CM11A cm11a = CM11A.Instance(cm11aDevice.PortName))
            using (CM17A cm17a = CM17A.Instance(cm17aDevice.PortName))
            {
                // Each bad unit, each bad dim amount and a WaitDuration of 0 must throw
                // ArgumentOutOfRangeException, which Assert.Throws again matches exactly.
                Assert.Throws<ArgumentOutOfRangeException>(() => cm11a.SendCommand(X10HouseCode.A, 0, X10Command.TurnOn));
                Assert.Throws<ArgumentOutOfRangeException>(() => cm11a.SendCommand(X10HouseCode.A, 17, X10Command.TurnOn));
                Assert.Throws<ArgumentOutOfRangeException>(() => cm11a.SendCommand(X10HouseCode.A, 1, X10Command.Dim, 0));
                Assert.Throws<ArgumentOutOfRangeException>(() => cm11a.SendCommand(X10HouseCode.A, 1, X10Command.Dim, 101));
                Assert.Throws<ArgumentOutOfRangeException>(() => cm17a.SendCommand(X10HouseCode.A, 0, X10Command.TurnOn));
                Assert.Throws<ArgumentOutOfRangeException>(() => cm17a.SendCommand(X10HouseCode.A, 17, X10Command.TurnOn));
                Assert.Throws<ArgumentOutOfRangeException>(() => cm17a.WaitDuration = 0);
            }
        }
    }
}
