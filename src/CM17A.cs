/*
 * Drives an X10 transmitter by switching the port's DTR and RTS lines instead of writing bytes.
 * Each command is a 40-bit frame, made of a two-byte header, two command bytes and a one-byte
 * footer, sent most significant bit first. Each bit raises both lines, drops one of them and
 * pauses for WaitDuration milliseconds. Devices are shared per port name with a reference count,
 * and sends hold lockObject so frames from different callers do not interleave.
 */
using System;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Threading;
using Belrovel.HomeAutomation;

namespace Belrovel.HomeAutomation.X10
{

    public sealed class CM17A : IDisposable
    {
        private string portName;
        private static Dictionary<string, CM17A> instances =
                    new Dictionary<string, CM17A>();

        // instance is the ACTUAL serial port.
        private SerialPort serialPort;

        // NOTE: This is the count of instances that CALLERS HOLD thru
        // the Instance property.  Once this goes to zero, the
        // instances are explicitly disposed.
        private int refCount;

        // Timeout between bits in milliseconds.
        private int waitDuration = 5;

        // Held while a command is sent, by every holder of the device.
        private object lockObject = new object();

        /// <summary>
        /// Opens the port, drops both lines, pauses, raises both lines and waits 15 ms more, so the
        /// device starts with both lines high before the first bit.
        /// </summary>
        private CM17A(string portName)
        {
            this.portName = portName;
            serialPort = new SerialPort(portName);
            serialPort.Open();
            this.Reset();
            this.Wait();
            this.Initialize();
            System.Threading.Thread.Sleep(15);
        }

        /// <summary>
        /// Returns the shared device for portName and builds it on first use; each call must be
        /// matched by one Dispose. A construction failure is rethrown as IOException, with nothing
        /// registered.
        /// </summary>
        public static CM17A Instance(string portName)
        {
            if (portName == null || portName == "")
                throw new ArgumentNullException("portName",
                    "portName must not be null or empty.");

            lock (instances)
            {
                CM17A result = null;
                if (instances.ContainsKey(portName))
                {
                    result = instances[portName];
                    Interlocked.Increment(ref result.refCount);
                }
                else
                {
                    try
                    {
                        result = new CM17A(portName);
                    }
                    catch (Exception e)
                    {
                        result = null;
                        throw new System.IO.IOException(string.Format(
                            "There was an error creating the CM17A device on {0}.",
                            portName), e);
                    }
                    finally
                    {
                        if (result != null)
                        {
                            Interlocked.Increment(ref result.refCount);
                            instances.Add(portName, result);
                        }
                    }
                }
                return result;
            }
        }

        /// SendCommand method.

        public void SendCommand(X10HouseCode houseCode, int unitCode,
            X10Command command)
        {
            if (unitCode < 1 || unitCode > 16)
                throw new ArgumentOutOfRangeException("unitCode", unitCode,
                    "The unit code must be between 1 - 16.");


            // At the default 5 ms per bit a frame takes at least 200 ms, and other callers block
            // for that long.
            lock (lockObject)
            {
                this.SendHeader();
                this.SendByte(this.BuildFirstCommandByte(houseCode, unitCode,
                    command));
                this.SendByte(this.BuildSecondCommandByte(houseCode, unitCode,
                    command));
                this.SendFooter();
            }
        }

        public string PortName
        {
            get { return portName; }
        }

        /// WaitDuration property.

        public int WaitDuration
        {
            get { return waitDuration; }
            // Read once per bit, so a new value applies from the next bit sent.
            set
            {
                if (value < 1)
                    throw new ArgumentOutOfRangeException("WaitDuration",
                        value, "WaitDuration must be a positive integer.");
                waitDuration = value;
            }
        }

        /// IDisposable implementation

        public void Dispose()
        {
            // The call that brings refCount to zero unregisters the port and closes it; later
            // calls only decrement.
            if (Interlocked.Decrement(ref this.refCount) == 0)
            {
                lock (instances)
                {
                    instances.Remove(this.portName);
                }
                this.RealDispose();
            }
        }

        // private methods.

        // Used for deterministic and non-deterimistic disposal
        private void RealDispose()
        {

            GC.SuppressFinalize(this);

            if (this.serialPort != null)
            {
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }
                serialPort = null;
            }
        }

        /// <summary>
        /// The high nibble comes from the house table, and units 9–16 add 0x04, so house A, unit 10
        /// gives 0x64.
        /// </summary>
        private byte BuildFirstCommandByte(X10HouseCode houseCode, int unitCode,
            X10Command command)
        {
            byte[] houseCodeBits = { 
                                     0x60, // A 0110
                                     0x70, // B 0111
                                     0x40, // C 0100
                                     0x50, // D 0101
                                     0x80, // E 1000
                                     0x90, // F 1001
                                     0xA0, // G 1010
                                     0xB0, // H 1011
                                     0xE0, // I 1110
                                     0xF0, // J 1111
                                       0xC0, // K 1100
                                       0xD0, // L 1101
                                       0x00, // M 0000
                                       0x10, // N 0001
                                       0x20, // O 0010
                                       0x30, // P 0011
            };
            byte b = houseCodeBits[(int)houseCode];
            if (unitCode >= 9)
                b |= 0x04;
            return b;
        }

        private byte BuildSecondCommandByte(X10HouseCode houseCode, int unitCode,
            X10Command command)
        {
            // Units 1–8 and 9–16 share bit patterns because the first byte already marks the upper
            // half.
            byte[] unitCodeBits = { 0x00, 0x10, 0x08, 0x18, 0x40, 0x50,
                                      0x48, 0x58, 0x00, 0x10, 0x08, 0x18, 0x40,
                                      0x50, 0x48, 0x58 };
            byte b = 0x00;
            switch (command)
            {
                case X10Command.TurnOn:
                    b = unitCodeBits[unitCode - 1];
                    break;
                // Off adds 0x20 to the unit pattern, so unit 10 gives 0x10 | 0x20 = 0x30.
                case X10Command.TurnOff:
                    b = unitCodeBits[unitCode - 1];
                    b |= 0x20;
                    break;
                // Dim, Brighten and the all-units commands use fixed bytes that carry no unit.
                case X10Command.Brighten:
                    b = 0x88;
                    break;
                case X10Command.Dim:
                    b = 0x98;
                    break;
                case X10Command.AllLightsOff:
                    b = 0xA0;
                    break;
                case X10Command.AllLightsOn:
                    b = 0x90;
                    break;
                case X10Command.AllUnitsOff:
                    b = 0x80;
                    break;
            }
            // An enum value outside the seven cases leaves 0x00.
            return b;
        }

        /// <summary>
        /// Both lines go high first, then DTR drops for a 1 and RTS drops for a 0. The lines stay
        /// that way through the pause until the next bit raises them again.
        /// </summary>
        private void SendBit(bool bit)
        {
            this.Initialize();

            if (bit)
                serialPort.DtrEnable = false;
            else
                serialPort.RtsEnable = false;

            this.Wait();
        }

        /// <summary>
        /// The mask runs from 0x80 down to 0x01 and the loop ends at 0, so 0xD5 goes out as
        /// 1,1,0,1,0,1,0,1.
        /// </summary>
        private void SendByte(byte data)
        {
            // send each bit
            for (byte mask = 0x80; mask != 0; mask >>= 1)
            {
                this.SendBit((mask & data) == mask);
            }
        }

        private void SendHeader()
        {
            this.SendByte(0xd5);
            this.SendByte(0xaa);
        }
        private void SendFooter()
        {
            this.SendByte(0xad);
        }

        /// <summary>
        /// Drops both lines; only the constructor calls it.
        /// </summary>
        private void Reset()
        {
            serialPort.DtrEnable = false;
            serialPort.RtsEnable = false;
        }

        private void Initialize()
        {
            serialPort.DtrEnable = true;
            serialPort.RtsEnable = true;
        }

        private void Wait()
        {
            System.Threading.Thread.Sleep(waitDuration);
        }
    }

}
