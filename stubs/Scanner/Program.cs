// A stand-in for the scanner device, which no machine here has: it answers RemoteControl's RMT
// packets on a serial port from small tables of its own, so that the program can be started and
// tried without the device. Scanner <serial port> answers each line it reads until it is ended.
using System;
using System.IO.Ports;
namespace HomePatrol_1x_RemoteControl
{
    static class Scanner
    {
        // Systems, departments and channels; the current entry and the hold flag of each level.
        private static readonly string[][] Levels =
        {
            new string[] { "North County", "City", "State" },
            new string[] { "Police", "Fire", "Public Works" },
            new string[] { "Dispatch", "Tactical", "Ground" },
        };
        private static readonly int[] Current = new int[3];
        private static readonly bool[] Hold = new bool[3];
        private static readonly string[] Favorites = { "Home", "Work", "Travel" };
        private static readonly bool[] FavoritesOn = { true, false, false };
        private static bool ProgramMode = false;

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: Scanner <serial port>");
                return 1;
            }
            SerialPort ComPort = new SerialPort(args[0], 115200);
            ComPort.NewLine = "\r";
            ComPort.Open();
            while (true)
            {
                ComPort.WriteLine(Answer(ComPort.ReadLine()));
            }
        }

        private static uint Sum(string Text)
        {
            uint sum = 0;
            foreach (char c in Text) sum = (sum + c) & 0xffff;
            return sum;
        }

        private static string Reply(string Command, string Code, params string[] Values)
        {
            string Packet = "RMT\t" + Command + "\t" + Code + "\t";
            foreach (string Value in Values) Packet += Value + "\t";
            return Packet + Sum(Packet);
        }

        private static string OnOff(bool bOn)
        {
            return bOn ? "ON" : "OFF";
        }

        private static string Answer(string Packet)
        {
            string[] Tokens = Packet.Split('\t');
            string Command = Tokens.Length > 1 ? Tokens[1] : "";
            int Last = Packet.LastIndexOf('\t');
            uint checksum;
            if (Last < 0 || !uint.TryParse(Packet.Substring(Last + 1), out checksum) || checksum != Sum(Packet.Substring(0, Last + 1)))
            {
                return Reply(Command, "ERR");
            }
            string[] Args = Tokens[2..^1];
            int Level = "SDC".IndexOf(Command.Length == 5 ? Command[0] : '?');
            string Action = Command.Length == 5 ? Command.Substring(1) : "";
            int n;
            switch (Command)
            {
                case "STATUS":
                    return Reply(Command, "OK", Levels[0][Current[0]], Levels[1][Current[1]], Levels[2][Current[2]],
                        OnOff(Hold[0]), OnOff(Hold[1]), OnOff(Hold[2]));
                case "MODEL":
                    return Reply(Command, "OK", "STAND-IN-1");
                case "VERSION":
                    return Reply(Command, "OK", "0.1.0");
                case "PRG":
                case "EPG":
                    bool bOk = ProgramMode == (Command == "EPG");
                    if (bOk) ProgramMode = !ProgramMode;
                    return Reply(Command, bOk ? "OK" : "NG");
                case "HFAV" when int.TryParse(Args.Length > 0 ? Args[0] : "", out n) && n >= 1 && n <= Favorites.Length:
                    if (Args.Length == 1) return Reply(Command, "OK", Favorites[n - 1], OnOff(FavoritesOn[n - 1]));
                    if (Args.Length != 2 || (Args[1] != "ON" && Args[1] != "OFF")) break;
                    FavoritesOn[n - 1] = Args[1] == "ON";
                    return Reply(Command, "OK");
                case not null when Level >= 0 && !ProgramMode && Action == "HOLD" && Args.Length == 1 && (Args[0] == "ON" || Args[0] == "OFF"):
                    Hold[Level] = Args[0] == "ON";
                    return Reply(Command, "OK");
                case not null when Level >= 0 && !ProgramMode && (Action == "NEXT" || Action == "PREV"):
                    int Count = Levels[Level].Length;
                    Current[Level] = (Current[Level] + (Action == "NEXT" ? 1 : Count - 1)) % Count;
                    return Reply(Command, "OK", Levels[Level][Current[Level]]);
            }
            return Reply(Command, "NG");
        }
    }
}
