/*
 * Reads commands typed one a line, runs each through a RemoteCommand bound to an open serial port
 * and prints one result line for each. Main opens the port named by its argument and disposes of
 * it when input ends. Run drives the line loop and turns read timeouts into a message. Execute
 * maps the words onto a RemoteCommand call and formats the result.
 */
using System;
using System.IO;
using System.IO.Ports;
namespace HomePatrol_1x_RemoteControl
{
    // RemoteControl <serial port>: runs typed commands, one a line, until the input ends
    static class Program
    {
        internal const string Usage = "Usage: RemoteControl <serial port>; commands: status | model | version | prg | epg"
            + " | hfav N [on|off] | hold TYPE on|off | next TYPE | prev TYPE (TYPE: System, Department, Channel)";

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine(Usage);
                return 1;
            }
            using (SerialPort ComPort = OpenPort(args[0]))
            {
                Run(new RemoteCommand(ComPort), Console.In, Console.Out);
            }
            return 0;
        }

        internal static SerialPort OpenPort(string PortName)
        {
            SerialPort ComPort = new SerialPort(PortName, 115200);
            // The scanner ends every line with a carriage return.
            ComPort.NewLine = "\r";
            // Both timeouts are in milliseconds, so a silent scanner makes a read fail after 3
            // seconds with a TimeoutException, which Run reports.
            ComPort.ReadTimeout = 3000;
            ComPort.WriteTimeout = 3000;
            ComPort.Open();
            return ComPort;
        }

        internal static void Run(RemoteCommand Remote, TextReader Input, TextWriter Output)
        {
            string Line;
            while ((Line = Input.ReadLine()) != null)
            {
                // Runs of spaces collapse, so a blank or all-space line gives no words and prints
                // nothing.
                string[] Words = Line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (Words.Length == 0) continue;
                try
                {
                    Output.WriteLine(Execute(Remote, Words));
                }
                catch (TimeoutException)
                {
                    Output.WriteLine("No reply");
                }
            }
        }

        private static string Execute(RemoteCommand Remote, string[] Words)
        {
            string[] response = null;
            bool retval;
            // Matching is case-sensitive: only a lowercase on or off as the third of exactly three
            // words counts, so hfav or hold with any other word count falls to the usage text.
            bool OnOff = Words.Length == 3 && (Words[2] == "on" || Words[2] == "off");
            switch (Words[0])
            {
                case "status":
                    retval = Remote.StatusCommand(out response);
                    break;
                case "model":
                    retval = Remote.ModelCommand(out response);
                    break;
                case "version":
                    retval = Remote.VersionCommand(out response);
                    break;
                case "prg":
                    retval = Remote.ProgramCommand();
                    break;
                case "epg":
                    retval = Remote.ExitCommand();
                    break;
                case "hfav" when Words.Length == 2:
                    retval = Remote.FavoritesLsitCommand(Words[1], out response);
                    break;
                case "hfav" when OnOff:
                    retval = Remote.FavoritesLsitCommand(Words[1], Words[2] == "on");
                    break;
                case "hold" when OnOff:
                    retval = Remote.xHoldCommand(Words[1], Words[2] == "on");
                    break;
                case "next" when Words.Length == 2:
                    retval = Remote.xNextCommand(Words[1]);
                    break;
                case "prev" when Words.Length == 2:
                    retval = Remote.xPrevCommand(Words[1]);
                    break;
                default:
                    return Usage;
            }
            // Commands that fill no response print OK on success; the others print every reply
            // field joined by tabs, checksum included, so model answered with
            // RMT\tMODEL\tOK\tX1\t939 prints exactly that.
            if (!retval) return "NG";
            return response == null ? "OK" : string.Join("\t", response);
        }
    }
}
