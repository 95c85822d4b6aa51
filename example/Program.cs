/*
 * Sends one X10 command through a CM17A when the first argument is "cm17a", and through a CM11A
 * otherwise. On the CM11A path, PrintMessage is subscribed to X10MessageReceived and the device
 * stays open, printing each heard message, until standard input yields a line or ends. A bad
 * argument or a port that cannot be opened ends with its message on standard error and exit code
 * 1.
 */
using System;
using System.IO;
using Belrovel.HomeAutomation.X10;

namespace Belrovel.HomeAutomation.X10.Example
{
    // Sends one X10 command through a CM11A or a CM17A; a CM11A then
    // prints what it hears until a line is read.
    public class Program
    {
        static void Main(string[] args)
        {
            // Five arguments are the minimum for either device; a sixth, the amount, is read only
            // on the CM11A path.
            if (args.Length < 5)
            {
                Console.Error.WriteLine("Usage: cm11a PORT HOUSE UNIT COMMAND [AMOUNT]");
                Console.Error.WriteLine("       cm17a PORT HOUSE UNIT COMMAND");
                Environment.ExitCode = 1;
                return;
            }

            try
            {
                // Enum.Parse matches names case-sensitively, so "A" and "TurnOn" work but "a"
                // throws ArgumentException, which the filter below catches.
                X10HouseCode houseCode = (X10HouseCode)Enum.Parse(typeof(X10HouseCode), args[2]);
                int unitCode = int.Parse(args[3]);
                X10Command command = (X10Command)Enum.Parse(typeof(X10Command), args[4]);

                if (args[0] == "cm17a")
                {
                    using (CM17A cm17a = CM17A.Instance(args[1]))
                    {
                        cm17a.SendCommand(houseCode, unitCode, command);
                        Console.WriteLine("Sent {0}{1} {2}.", houseCode, unitCode, command);
                    }
                    return;
                }

                using (CM11A cm11a = CM11A.Instance(args[1]))
                {
                    // Subscribed before sending, so a message reported while the command goes out
                    // is printed too.
                    cm11a.X10MessageReceived +=
                        new CM11A.X10MessageReceivedEventHandler(Program.PrintMessage);
                    if (args.Length > 5)
                        cm11a.SendCommand(houseCode, unitCode, command, int.Parse(args[5]));
                    else
                        cm11a.SendCommand(houseCode, unitCode, command);
                    Console.WriteLine("Sent {0}{1} {2}.", houseCode, unitCode, command);

                    // listen until a line or the end of input
                    Console.ReadLine();
                }
            }
            catch (Exception e) when (e is ArgumentException || e is IOException ||
                e is FormatException || e is OverflowException)
            {
                // ArgumentNullException and ArgumentOutOfRangeException derive from
                // ArgumentException, so an empty port, a bad unit or a bad dim amount also ends
                // here.
                Console.Error.WriteLine(e.Message);
                Environment.ExitCode = 1;
            }
        }

        static void PrintMessage(X10MessageReceivedEventArgs e)
        {
            Console.WriteLine(e.ToString());
        }
    }
}
