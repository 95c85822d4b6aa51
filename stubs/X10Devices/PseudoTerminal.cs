// Part of the device stand-ins: a pseudo-terminal (pty) whose slave end is
// the serial port that the library opens. A device stand-in reads what the
// library writes at the master end, answers there, and rings through
// modemlines.so, which keeps the modem lines in the pty's window size.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Belrovel.HomeAutomation.X10.Stubs
{
    public sealed class PseudoTerminal
    {
        private const int readWrite = 0x002;             // O_RDWR
        private const int noControllingTerminal = 0x100; // O_NOCTTY
        private const int interrupted = 4;               // EINTR
        private const ulong getWindowSize = 0x5413;      // TIOCGWINSZ
        private const ulong setWindowSize = 0x5414;      // TIOCSWINSZ
        private const ushort ringIndicator = 0x080;      // TIOCM_RI

        private int master;
        private int slave;
        private string slaveName;

        [StructLayout(LayoutKind.Sequential)]
        private struct WindowSize
        {
            public ushort Rows;
            public ushort Columns;
            public ushort XPixels;
            public ushort YPixels;
        }

        public PseudoTerminal(Action<byte> receive)
        {
            this.master = posix_openpt(readWrite | noControllingTerminal);
            if (this.master < 0 || grantpt(this.master) != 0 || unlockpt(this.master) != 0)
                throw new InvalidOperationException("No pseudo-terminal could be made.");
            this.slaveName = Marshal.PtrToStringAnsi(ptsname(this.master));

            // Kept open and raw, so that reading the master doesn't fail and
            // nothing is echoed before the port is opened.
            this.slave = open(this.slaveName, readWrite | noControllingTerminal);
            byte[] settings = new byte[256];
            tcgetattr(this.slave, settings);
            cfmakeraw(settings);
            tcsetattr(this.slave, 0, settings);

            Thread reader = new Thread(() => this.Read(receive));
            reader.IsBackground = true;
            reader.Start();
        }

        public string SlaveName
        {
            get { return this.slaveName; }
        }

        public void Write(params byte[] data)
        {
            write(this.master, data, (IntPtr)data.Length);
        }

        // Changes RI once, which the port sees as a ring.
        public void ToggleRing()
        {
            WindowSize size = new WindowSize();
            ioctl(this.master, getWindowSize, ref size);
            size.XPixels ^= ringIndicator;
            ioctl(this.master, setWindowSize, ref size);
        }

        private void Read(Action<byte> receive)
        {
            byte[] buffer = new byte[64];
            while (true)
            {
                int count = read(this.master, buffer, (IntPtr)buffer.Length);
                if (count < 0 && Marshal.GetLastPInvokeError() == interrupted)
                    continue;
                if (count <= 0)
                    return;
                for (int i = 0; i < count; i++)
                    receive(buffer[i]);
            }
        }

        [DllImport("libc")]
        private static extern int posix_openpt(int flags);

        [DllImport("libc")]
        private static extern int grantpt(int fd);

        [DllImport("libc")]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc")]
        private static extern int open(string path, int flags);

        [DllImport("libc")]
        private static extern int tcgetattr(int fd, byte[] settings);

        [DllImport("libc")]
        private static extern void cfmakeraw(byte[] settings);

        [DllImport("libc")]
        private static extern int tcsetattr(int fd, int when, byte[] settings);

        [DllImport("libc", SetLastError = true)]
        private static extern int read(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc")]
        private static extern int write(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc")]
        private static extern int ioctl(int fd, ulong request, ref WindowSize size);
    }
}
