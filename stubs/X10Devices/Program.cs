// Runs a device stand-in on a new pseudo-terminal, linked from PATH:
//   dotnet run --project stubs/X10Devices -- cm11a|cm17a PATH
// For cm11a, each line of standard input reports what it hears: "powerfail",
// or the hex bytes of a message as it is uploaded after its size, e.g. 02 66 62.
using System;
using System.IO;
using System.Threading;

namespace Belrovel.HomeAutomation.X10.Stubs
{
    public class Program
    {
        static void Main(string[] args)
        {
            CM11ADevice cm11a = null;
            string portName;
            if (args[0] == "cm17a")
            {
                portName = new CM17ADevice().PortName;
            }
            else
            {
                cm11a = new CM11ADevice();
                portName = cm11a.PortName;
            }

            File.Delete(args[1]);
            File.CreateSymbolicLink(args[1], portName);
            Console.WriteLine("{0} on {1} -> {2}", args[0], args[1], portName);

            string line;
            while (cm11a != null && (line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "powerfail")
                    cm11a.FailPower();
                else if (line.Trim() != "")
                    cm11a.Hear(Convert.FromHexString(line.Replace(" ", "")));
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
