// Stand-in for a CM11A power-line interface, at the master end of a
// pseudo-terminal. It answers the library's bytes as the interface does,
// records and prints what it would transmit on the power line and the
// clock it is given, and reports what it hears and a power failure by a
// ring and a poll byte.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Belrovel.HomeAutomation.X10.Stubs
{
    public sealed class CM11ADevice
    {
        private const byte transmitCode = 0x00;
        private const byte setClockCode = 0x9b;
        private const byte uploadCode = 0xc3;
        private const byte readyCode = 0x55;
        private const byte pollCode = 0x5a;
        private const byte powerFailureCode = 0xa5;

        private List<byte> received = new List<byte>();
        private List<byte> pair = new List<byte>();
        private byte[] heard;
        private bool powerFailed;
        private BlockingCollection<string> transmitted = new BlockingCollection<string>();
        private BlockingCollection<byte[]> clocks = new BlockingCollection<byte[]>();
        private PseudoTerminal terminal;

        public CM11ADevice()
        {
            this.terminal = new PseudoTerminal(this.Receive);
        }

        public string PortName
        {
            get { return this.terminal.SlaveName; }
        }

        // What went out on the power line, in hex, one entry a transmission.
        public BlockingCollection<string> Transmitted
        {
            get { return this.transmitted; }
        }

        // The 6 bytes of each clock set, after the 0x9b header.
        public BlockingCollection<byte[]> Clocks
        {
            get { return this.clocks; }
        }

        // Reports a message heard on the power line: the mask, then the data.
        public void Hear(byte[] message)
        {
            lock (this)
            {
                this.heard = message;
            }
            this.Report(pollCode);
        }

        public void FailPower()
        {
            lock (this)
            {
                this.powerFailed = true;
            }
            this.Report(powerFailureCode);
        }

        /// <summary>
        /// The CM11A itself repeats a poll or power-failure byte about once a second until it is
        /// answered. This stub writes it once, and writes it again only as the answer to a two-byte
        /// command.
        /// </summary>
        private void Report(byte code)
        {
            this.terminal.Write(code);
            this.terminal.ToggleRing();
        }

        private void Receive(byte data)
        {
            lock (this)
            {
                this.received.Add(data);
                byte first = this.received[0];
                if (first == setClockCode)
                {
                    if (this.received.Count < 7)
                        return;
                    byte[] clock = this.received.GetRange(1, 6).ToArray();
                    int sum = 0;
                    foreach (byte b in clock)
                        sum += b;
                    this.powerFailed = false;
                    Console.WriteLine("CM11A clock set: {0}", Hex(clock));
                    this.clocks.Add(clock);
                    this.terminal.Write((byte)(sum & 0xff));
                }
                else if (first == transmitCode)
                {
                    if (this.pair.Count > 0)
                    {
                        string sent = Hex(this.pair.ToArray());
                        Console.WriteLine("CM11A transmits: {0}", sent);
                        this.transmitted.Add(sent);
                        this.pair.Clear();
                    }
                    this.terminal.Write(readyCode);
                }
                else if (first == uploadCode)
                {
                    if (this.heard != null)
                    {
                        Console.WriteLine("CM11A uploads: {0}", Hex(this.heard));
                        this.terminal.Write((byte)this.heard.Length);
                        this.terminal.Write(this.heard);
                        this.heard = null;
                    }
                }
                else if (this.received.Count < 2)
                {
                    return;
                }
                else if (this.powerFailed)
                {
                    this.terminal.Write(powerFailureCode);
                }
                else if (this.heard != null)
                {
                    this.terminal.Write(pollCode);
                }
                else
                {
                    // answer the checksum; only an acknowledged pair is transmitted
                    this.pair.Clear();
                    this.pair.AddRange(this.received);
                    this.terminal.Write((byte)((this.received[0] + this.received[1]) & 0xff));
                }
                this.received.Clear();
            }
        }

        public static string Hex(byte[] data)
        {
            return BitConverter.ToString(data).Replace('-', ' ').ToLowerInvariant();
        }
    }
}
