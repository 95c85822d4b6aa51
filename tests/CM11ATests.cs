using System;
using System.Collections.Concurrent;
using Belrovel.HomeAutomation.X10.Stubs;
using Xunit;

namespace Belrovel.HomeAutomation.X10.Tests
{
    public class CM11ATests
    {
        private const int timeout = 5000;

        [Fact]
        public void SendCommandTransmitsTheAddressAndTheFunction()
        {
            CM11ADevice device = new CM11ADevice();
            using (CM11A cm11a = CM11A.Instance(device.PortName))
            {
                string sent;
                // the address and the function are each acknowledged
                cm11a.SendCommand(X10HouseCode.A, 1, X10Command.TurnOn);
                Assert.True(device.Transmitted.TryTake(out sent, timeout));
                // 0x04 is the header of an address. The function follows as a second pair, and
                // each pair is taken from Transmitted only after its checksum was acknowledged.
                Assert.Equal("04 66", sent);
                Assert.True(device.Transmitted.TryTake(out sent, timeout));
                Assert.Equal("06 62", sent);

                cm11a.SendCommand(X10HouseCode.C, 3, X10Command.Dim, 50);
                Assert.True(device.Transmitted.TryTake(out sent, timeout));
                Assert.Equal("04 22", sent);
                Assert.True(device.Transmitted.TryTake(out sent, timeout));
                // For a dim, the header carries the dim count above bit 2. Taking 50% of 22 steps
                // as 11 gives 11 << 3 | 0x06, which is 0x5e.
                Assert.Equal("5e 24", sent);
            }
        }

        [Fact]
        public void HeardMessagesRaiseX10MessageReceived()
        {
            CM11ADevice device = new CM11ADevice();
            BlockingCollection<string> heard = new BlockingCollection<string>();
            using (CM11A cm11a = CM11A.Instance(device.PortName))
            {
                string message;
                cm11a.X10MessageReceived += e => heard.Add(e.ToString());
                // a command first: each one used to add another ring handler
                cm11a.SendCommand(X10HouseCode.A, 1, X10Command.TurnOn);

                // The stub uploads the size 3 first and then these bytes. The mask 0x02 marks the
                // second data byte as a function and the first as an address.
                device.Hear(new byte[] { 0x02, 0x66, 0x62 });
                Assert.True(heard.TryTake(out message, timeout));
                Assert.Equal("A1 TurnOn", message);

                device.Hear(new byte[] { 0x02, 0xe2, 0xe3 });
                Assert.True(heard.TryTake(out message, timeout));
                Assert.Equal("B3 TurnOff", message);

                // a message heard while a command is sent
                device.Hear(new byte[] { 0x02, 0x66, 0x63 });
                cm11a.SendCommand(X10HouseCode.A, 1, X10Command.TurnOff);
                Assert.True(heard.TryTake(out message, timeout));
                Assert.Equal("A1 TurnOff", message);

                // nothing more is heard, and the port's read timeout passes
                Assert.False(heard.TryTake(out message, 3000));
            }
        }

        [Fact]
        public void APowerFailureSetsTheClockToNow()
        {
            CM11ADevice device = new CM11ADevice();

            // A command first, so that the port watches the ring line. Left
            // open: the ring's handler still finishes the clock exchange.
            CM11A.Instance(device.PortName).SendCommand(X10HouseCode.A, 1, X10Command.TurnOn);
            // Until a clock is set, the stub answers every pair with 0xa5 instead of a checksum.
            device.FailPower();

            // bytes 1 to 6 of the clock, after its 0x9b header
            byte[] clock;
            Assert.True(device.Clocks.TryTake(out clock, timeout));
            DateTime now = DateTime.Now;
            // Byte 1 holds minutes 0 to 119 and byte 2 holds hours halved. For 14:35 that is 7 *
            // 120 + 35 = 875 = 14 * 60 + 35.
            int minutes = clock[2] * 120 + clock[1];
            // Adding 1440 before the modulo allows one minute of lag across midnight: set at 23:59
            // and checked at 00:00 gives (0 - 1439 + 1440) % 1440 = 1.
            Assert.InRange((now.Hour * 60 + now.Minute - minutes + 1440) % 1440, 0, 1);
            // Bit 7 of byte 4 is the ninth bit of the day of the year, so day 300 is 44 in byte 3
            // with that bit set.
            Assert.Equal(now.DayOfYear, clock[3] + ((clock[4] & 0x80) != 0 ? 256 : 0));
            // The low seven bits are a one-hot weekday mask, with Sunday in bit 0 because
            // DayOfWeek.Sunday is 0.
            Assert.Equal(1 << (int)now.DayOfWeek, clock[4] & 0x7f);
            Assert.Equal(0x60, clock[5]);
        }
    }
}
