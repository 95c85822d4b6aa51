/*
 * Talks to an X10 serial interface over a serial port: it turns a house code, unit number and
 * command into two two-byte frames, sends each, and checks the byte the device sends back against
 * a checksum. Instances are shared per port name through Instance and a reference count, so every
 * caller on one port goes through one SerialPort and one lock. Unsolicited bytes from the device
 * arrive either as a ring-line change or in place of an expected checksum. Both paths go through
 * HandleResponse, which resets the device clock or reads an incoming message and raises
 * X10MessageReceived. Callers pair each Instance call with one Dispose.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Collections.Generic;
using Belrovel.HomeAutomation;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Threading;


namespace Belrovel.HomeAutomation.X10
{
    #region Event Args
    /// <summary>
    /// Carries one decoded incoming message; the values are fixed at construction and exposed
    /// read-only.
    /// </summary>
    public class X10MessageReceivedEventArgs : EventArgs
    {
        private X10HouseCode houseCode;
        private int unitCode; 
        private X10Command command;

        public X10MessageReceivedEventArgs(X10HouseCode houseCode, int unitCode, X10Command command)
        {
            this.houseCode = houseCode;
            this.unitCode = unitCode;
            this.command = command;
        }

        /// <summary>
        /// Joins the values with no separator between house and unit, so house A, unit 1, TurnOn
        /// gives "A1 TurnOn".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}{1} {2}", this.houseCode, this.unitCode, this.command);
        }

        public X10Command Command
        {
            get { return this.command; }
        }

        public X10HouseCode HouseCode
        {
            get { return this.houseCode; }
        }

        public int UnitCode
        {
            get { return this.unitCode; }
        }
    }
    #endregion

    public sealed class CM11A : IDisposable
    {

        #region Fields
        /// <summary>
        /// Applied to the port in the constructor; with readTimeout at 2500 ms, every ReadByte call
        /// in this class throws TimeoutException if the device sends nothing in that time.
        /// </summary>
        private int baudRate = 4800;
        private int dataBits = 8;
        private int readTimeout = 2500;
        private StopBits stopBits = StopBits.One;

        private const byte deviceReadyCode = 0x55;
        private const byte acknowledgeCode = 0x00;
        private const byte addressNotificationCode = 0x04;
        private const byte functionNotificationBaseCode = 0x06;
        private const byte powerFailureCode = 0xa5;

        private const byte pollSignalCode = 0x5a;
        private const byte pollAcknowledgementCode = 0xc3;

        /// <summary>
        /// Used by the three-argument SendCommand; CreateFunction turns 15 into a dim step of
        /// floor(15 × 0.22) = 3, giving header (3 &lt;&lt; 3) | 0x06 = 0x1E.
        /// </summary>
        private int defaultDimBrightAmount = 15;

        /// House code equivalent for each house code value.
        /// This value provides the correct byte representation for the 
        /// CM11A.
        private readonly byte[] addressCodes =
        {
            0x06, // A
            0x0e, // B
            0x02, // C 
            0x0a, // D 
            0x01, // E
            0x09, // F
            0x05, // G
            0x0d, // H
            0x07, // I
            0x0f, // J
            0x03, // K
            0x0b, // L
            0x00, // M
            0x08, // N
            0x04, // O
            0x0c  // P
        };

        /// Function code equivalent for each X10 command value.
        /// This value provides the correct byte representation for the 
        /// CM11A.
        private readonly byte[] functionCodes =
        {
            0x00, // All units off
            0x01, // All lights on
            0x02, // On
            0x03, // Off
            0x04, // Dim
            0x05, // Bright
            0x06  // All lights off
        };

        /// <summary>
        /// Handlers get only the message, not the device that raised it.
        /// </summary>
        public delegate void X10MessageReceivedEventHandler(X10MessageReceivedEventArgs e);

        private SerialPort serialPort;
        /// <summary>
        /// Shared by all ports and guarded by locking the dictionary itself; keys use the default
        /// case-sensitive string comparer, so port names that differ only in case get separate
        /// devices.
        /// </summary>
        private static Dictionary<string, CM11A> instances =
            new Dictionary<string, CM11A>();
        private string portName;

        // NOTE: This is the count of instances that CALLERS HOLD thru
        // the Instance property.  Once this goes to zero, the
        // instances are explicitly disposed.
        private int refCount;

        /// <summary>
        /// Read only by SetClock, which puts this house code in the high nibble of the last byte it
        /// sends.
        /// </summary>
        private X10HouseCode houseCodeToMonitor;

        // Held while the port is read or written, by every holder of the
        // device and by the ring line's handler.
        private object lockObject = new object();


        #endregion

        #region Construction

        /// <summary>
        /// Opens the port before subscribing to PinChanged, so a failure to open throws out of the
        /// constructor and leaves no handler attached; Instance wraps that failure.
        /// </summary>
        private CM11A(string portName)
        {
            this.portName = portName;
            serialPort = new SerialPort(portName);
            serialPort.BaudRate = this.baudRate;
            serialPort.DataBits = this.dataBits;
            serialPort.StopBits = this.stopBits;
            serialPort.ReadTimeout = this.readTimeout;
            serialPort.Open();
            serialPort.PinChanged += new SerialPinChangedEventHandler(serialPort_PinChanged);
            
        }

        /// <summary>
        /// Returns the shared device for portName and creates and opens it on first use; each call
        /// adds one to refCount and must be matched by one Dispose. Locking instances keeps two
        /// callers from opening the same port twice.
        /// </summary>
        public static CM11A Instance(string portName)
        {
            if (portName == null || portName == "")
                throw new ArgumentNullException("portName",
                    "portName must not be null or empty.");

            lock (instances)
            {
                CM11A result = null;
                if (instances.ContainsKey(portName))
                {
                    result = instances[portName];
                    Interlocked.Increment(ref result.refCount);
                }
                else
                {
                    try
                    {
                        result = new CM11A(portName);
                    }
                    catch (Exception e)
                    {
                        result = null;
                        throw new IOException(
                            string.Format(
                            "There was an error creating the CM11A device on {0}.",
                            portName), e);
                    }
                    finally
                    {
                        // Also runs after a failed construction, but result is then null, so
                        // nothing is counted or registered and the IOException propagates.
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


        #endregion

        #region Public members

        public event X10MessageReceivedEventHandler X10MessageReceived;
        

        public void SendCommand(X10HouseCode houseCode, int unitCode,
            X10Command command)
        {
            this.SendCommand(houseCode, unitCode, command, this.defaultDimBrightAmount);
        }

        /// <summary>
        /// Checks the arguments before taking the lock and builds both frames, then repeats address
        /// and function under lockObject until the device returns the right checksum for each. The
        /// 1–100 amount only affects Dim and Brighten.
        /// </summary>
        public void SendCommand(X10HouseCode houseCode, int unitCode,
            X10Command command, int dimOrBrightAmount)
        {
            if (unitCode < 1 || unitCode > 16)
                throw new ArgumentOutOfRangeException("unitCode", unitCode,
                    "The unit code must be between 1 - 16.");

            if (dimOrBrightAmount < 1 || dimOrBrightAmount > 100)
                throw new ArgumentOutOfRangeException("dimOrBrightAmount", dimOrBrightAmount,
                    "dimOrBrightAmount must be between 1 - 100");

            // generate the command bytes
            byte[] addressBytes = this.CreateAddress(houseCode, unitCode);
            byte[] functionBytes = this.CreateFunction(houseCode, 
                command, dimOrBrightAmount);

            // two byte checksum
            this.CreateChecksum(addressBytes);
            this.CreateChecksum(functionBytes);

            // send the commands.
            bool commandSent = false;
            int numTries = 0;

            // Holding lockObject for the whole exchange keeps the ring handler and other callers
            // from reading bytes that are replies to this command.
            lock (this.lockObject)
            {
                // Send the address and function
                do
                {
                    numTries++;
                    // Each pass resends the address, even when only the function failed; the
                    // eleventh pass throws instead of sending.
                    if (numTries > 10)
                        throw new IOException(
                            "The CM11A device was unable to send the requested address.");

                    if (SendCommandBytes(addressBytes))
                    {
                        // acknowledge the address and wait until it is sent
                        this.SerialPort.Write(new byte[] { acknowledgeCode }, 0, 1);
                        this.SerialPort.ReadByte();
                        commandSent = SendCommandBytes(functionBytes);
                    }

                } while (!commandSent);

                // After the function checksum matches, the device is acknowledged again and the
                // call blocks until it replies or the read times out.
                this.SerialPort.Write(new byte[] { acknowledgeCode }, 0, 1);
                this.SerialPort.ReadByte();
            }
            
            

            Trace.WriteLine("Command Sent");
        }

        #endregion

        #region Private members

        /// <summary>
        /// Writes a two-byte frame and reads one reply byte; returns true only when that byte
        /// equals the frame's checksum, so SendCommand retries on false.
        /// </summary>
        private bool SendCommandBytes(byte[] command)
        {
            byte checksum = this.CreateChecksum(command);

            // Drops bytes already buffered so that the next read is the reply to this frame rather
            // than an earlier leftover.
            this.SerialPort.DiscardInBuffer();
           
            this.SerialPort.Write(command, 0, 2);

            byte response = (byte)this.SerialPort.ReadByte();
            bool result = (checksum == response);

            // A reply that is not the checksum may be the device asking for attention, so it is
            // handled here before the caller retries.
            if (result == false)
                this.HandleResponse(response);
            return result;
        }

        /// <summary>
        /// Sum of the two bytes kept to the low 8 bits: {0x04, 0x66} gives 0x6A and {0x06, 0x62}
        /// gives 0x68.
        /// </summary>
        private byte CreateChecksum(byte[] command)
        {
            return Convert.ToByte(((command[0] + command[1]) & 0xff));
        }
        /// <summary>
        /// Builds {0x04, address}, with the house in the high nibble and the unit in the low
        /// nibble; units 1–16 index the same addressCodes table as houses A–P. For A1 both nibbles
        /// are 0x06, so the address is 0x66.
        /// </summary>
        private byte[] CreateAddress(X10HouseCode houseCode,
            int unitCode)
        {
            Trace.WriteLine("CreateAddress");
            byte h = addressCodes[(int)houseCode];
            byte u = addressCodes[unitCode - 1];

            byte address = Convert.ToByte(
                ((h << 4) | u));

            return new byte[2] { addressNotificationCode, address };
        }

        /// <summary>
        /// The second byte holds the house and function nibbles, so A with TurnOn gives 0x62 and
        /// header 0x06. For Dim and Brighten the header also carries the step count above bit 3.
        /// </summary>
        private byte[] CreateFunction(X10HouseCode houseCode,
            X10Command command, int dimOrBrightAmount)
        {
            Trace.WriteLine("CreateFunction");
            byte h = addressCodes[(int)houseCode];
            byte c = functionCodes[(int)command];

            byte function = Convert.ToByte(
                ((h << 4) | c));

            byte header = 0x00;
            byte dim = 0x00;

            if (command == X10Command.Brighten ||
                command == X10Command.Dim)
            {
                // Scales 1–100 to 0–22, rounding down: 50 gives 11 and header (11 << 3) | 0x06 =
                // 0x5E, while 1 gives 0 and leaves the plain header.
                dim = Convert.ToByte(Math.Floor(dimOrBrightAmount * .01 * 22));
                header = Convert.ToByte(((dim << 3) | functionNotificationBaseCode));
            }
            else
            {
                header = functionNotificationBaseCode;

            }

            return new byte[2] { header, function };
        }

        /// <summary>
        /// Reacts to two unsolicited codes and ignores any other byte.
        /// </summary>
        private void HandleResponse(byte response)
        {
            Trace.WriteLine("Handle Response");
            switch(response)
            {
                case powerFailureCode:
                    this.SetClock();
                    return;
                case pollSignalCode:
                    this.HandleIncomingData();
                    return;
            }
        }

        private void AcknowledgePoll()
        {
            Trace.WriteLine("Acknowledge Poll");
            this.SerialPort.Write(new byte[]{pollAcknowledgementCode}, 0, 1);
        }

        /// <summary>
        /// Acknowledges the poll, then reads a size byte, a mask byte and size − 1 further bytes.
        /// All of them are read even when nobody subscribes, so the whole message is taken off the
        /// port.
        /// </summary>
        private void HandleIncomingData()
        {
            Trace.WriteLine("Handle Incoming Data");
            this.AcknowledgePoll();
            byte messageSize = (byte)this.SerialPort.ReadByte();
            byte numBytes = (byte)(messageSize - 1);
            byte messageBits = (byte)this.SerialPort.ReadByte();
            List<byte> message = new List<byte>();
            for(int i = 0; i <= numBytes-1; i++)
                message.Add((byte)this.SerialPort.ReadByte());

            if (this.X10MessageReceived != null)
            {
                // Only bodies of two or four bytes with mask 2 or 10 raise the event, and only the
                // first two bytes are decoded, as address then function. Other sizes are traced;
                // other masks are dropped without a trace.
                if (message.Count == 2 || message.Count == 4)
                {
                    // Make sure that this is an incoming address notification,
                    // or an incoming address notification + 
                    // a function notification with no dim bit
                    if (messageBits == 2 || messageBits == 10)
                    {
                        X10HouseCode houseCode = this.GetHouseCode(message[0]);
                        int unitCode = this.GetUnitNumber(message[0]);
                        X10Command command = this.GetCommand(message[1]);
                        X10MessageReceivedEventArgs e =
                            new X10MessageReceivedEventArgs(houseCode, unitCode, command);
                        Trace.WriteLine(e.ToString());
                        // Runs on whichever thread read the poll, either the ring handler's or a
                        // SendCommand caller's, while that thread holds lockObject.
                        this.X10MessageReceived(e);
                    }
                }
                else
                {
                    Trace.WriteLine("Unknown command monitored.");
                }
            }
        }

        /// <summary>
        /// Looks up the high nibble in addressCodes. All 16 nibble values appear in that table, so
        /// a match is always found; 0x66 gives index 0, house A.
        /// </summary>
        private X10HouseCode GetHouseCode(byte addressCommand)
        {
            byte hc = (byte)(addressCommand >> 4);

            X10HouseCode h = X10HouseCode.A;
            for (int i = 0; i < addressCodes.Length; i++)
            {
                if (addressCodes[i] == hc)
                {
                    h = (X10HouseCode)i;
                    break;
                }
            }

            return h;
        }

        /// <summary>
        /// Does the same lookup on the low nibble and returns index + 1, so 0x66 gives unit 1 and
        /// results run from 1 to 16.
        /// </summary>
        private int GetUnitNumber(byte addressCommand)
        {
            byte unitInteger = (byte)(addressCommand & 0x0f);

            int unit = 0;
            for (int i = 0; i < addressCodes.Length; i++)
            {
                if (addressCodes[i] == unitInteger)
                {
                    unit = i + 1;
                    break;
                }
            }
            return unit;
        }

        /// <summary>
        /// functionCodes holds each command's ordinal as its code, so the low nibble casts straight
        /// back and 0x62 gives TurnOn. Nibbles 7–15 give values outside the enum.
        /// </summary>
        private X10Command GetCommand(byte functionCommand)
        {
            return (X10Command)(functionCommand & 0x0f);
        }

        /// <summary>
        /// Sends a seven-byte block with the current local time, waits for a reply byte,
        /// acknowledges it, then waits for one more byte.
        /// </summary>
        private void SetClock()
        {
            Trace.WriteLine("Set Clock");
            DateTime now = DateTime.Now;

            byte[] data = new byte[7];

            // header
            data[0] = 0x9b;

            // seconds
            data[1] = Convert.ToByte(now.Second);
            // Minutes since midnight. The next byte keeps the remainder within each two-hour block
            // and the hour byte holds the block index: at 13:45, minutes = 825, 825 % 120 = 105
            // and 13 / 2 = 6.
            int minutes = (now.Hour * 60 + now.Minute);

            // minutes/2
            data[2] = Convert.ToByte(minutes % 120);

            // hour code
            data[3] = Convert.ToByte(now.Hour / 2);

            // house code
            data[6] = Convert.ToByte(addressCodes[(int)this.houseCodeToMonitor] << 4); // House code | 0x00

            // day of year
            data[4] = Convert.ToByte((now.DayOfYear & 0xFF));

            // day of week
            data[5] = Convert.ToByte(Math.Pow(2,(int)now.DayOfWeek));
            // data[4] keeps only the low 8 bits of DayOfYear, so days past 255 set the top bit of
            // the weekday byte. The low bits of that byte hold one flag per day, from Sunday = 1
            // to Saturday = 64.
            if(now.DayOfYear > 255)
                data[5] |= 0x80;


            // Not locked here: SetClock is reached only through HandleResponse, from inside
            // SendCommand or the ring handler, and both already hold lockObject.
            this.SerialPort.Write(data, 0, 7);
            
            this.SerialPort.ReadByte();
            
            this.SerialPort.Write(new byte[] { acknowledgeCode }, 0, 1);

            this.SerialPort.ReadByte();


        }

        /// <summary>
        /// A C# lock is reentrant, so using this property while already holding lockObject does not
        /// block.
        /// </summary>
        private SerialPort SerialPort
        {
            get 
            {
                lock (lockObject)
                {
                    return this.serialPort;
                }            
            }
        }

        #endregion

        #region Public Properties

        public string PortName
        {
            get { return portName; }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Undoes one Instance call. The call that brings refCount to zero unregisters the port and
        /// closes it; later calls only decrement further.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Decrement(ref this.refCount) == 0)
            {
                lock (instances)
                {
                    instances.Remove(this.portName);
                }
                this.RealDispose();
            }
        }

        #endregion

        #region Real Dispose

        /// <summary>
        /// Closes the port if it is open and clears the field.
        /// </summary>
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

        #endregion

        /// <summary>
        /// SerialPort raises this on its own event thread when a control line changes. Only the
        /// ring line is handled: one byte is read under lockObject and passed to HandleResponse.
        /// </summary>
        void serialPort_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            if (e.EventType == SerialPinChange.Ring)
            {
                lock (this.lockObject)
                {
                    // a command sent meanwhile may have answered the ring
                    if (this.serialPort.BytesToRead == 0)
                        return;
                    byte response = (byte)this.serialPort.ReadByte();
                    this.HandleResponse(response);
                }
            }
        }
    }
}
