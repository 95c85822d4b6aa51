// Stand-in for a CM17A radio transmitter, at the master end of a
// pseudo-terminal. modemlines.so writes each change of DTR and RTS there as
// one byte; the stand-in reads the bits from them and records and prints
// the data of each frame that it would send by radio.
using System;
using System.Collections.Concurrent;

namespace Belrovel.HomeAutomation.X10.Stubs
{
    public sealed class CM17ADevice
    {
        private const byte dataTerminalReady = 0x002; // TIOCM_DTR
        private const byte requestToSend = 0x004;     // TIOCM_RTS
        private const int frameBits = 40;

        private byte lines;
        private ulong bits;
        private int bitCount;
        private BlockingCollection<string> sent = new BlockingCollection<string>();
        private PseudoTerminal terminal;

        public CM17ADevice()
        {
            this.terminal = new PseudoTerminal(this.Receive);
        }

        public string PortName
        {
            get { return this.terminal.SlaveName; }
        }

        // The 2 data bytes of each good frame, in hex.
        public BlockingCollection<string> Sent
        {
            get { return this.sent; }
        }

        private void Receive(byte lines)
        {
            if (lines == 0)
            {
                // both lines low: start over
                this.bits = 0;
                this.bitCount = 0;
            }
            else if (this.lines == (dataTerminalReady | requestToSend) && lines != this.lines)
            {
                // from both high, DTR dropped is a 1 bit and RTS dropped a 0 bit
                this.bits = (this.bits << 1) | (lines == requestToSend ? 1UL : 0UL);
                this.bitCount++;
            }
            this.lines = lines;

            if (this.bitCount == frameBits)
            {
                string data = CM11ADevice.Hex(new byte[] { (byte)(this.bits >> 16), (byte)(this.bits >> 8) });
                if ((this.bits >> 24) == 0xd5aa && (this.bits & 0xff) == 0xad)
                {
                    Console.WriteLine("CM17A sends: {0}", data);
                    this.sent.Add(data);
                }
                else
                {
                    Console.WriteLine("CM17A bad frame: {0:x10}", this.bits);
                }
                this.bits = 0;
                this.bitCount = 0;
            }
        }
    }
}
