/*
 * Checks RemoteCommand, Program.Run and the log against a scanner played by hand. Each test queues
 * the scanner's reply on end B before making the call, so the reply is already waiting when the
 * program reads; afterwards it reads back on B the request that was sent. xUnit builds a new
 * instance for every test, so each test gets its own socat pair, ports and temporary folder, and
 * Dispose removes them. Log tests look only at the text a call appends to the shared log file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Xunit;

// The tests share the log file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HomePatrol_1x_RemoteControl
{
    // Each test opens end A of a socat pseudo-terminal pair as the program does and plays the scanner on end B.
    public class RemoteCommandTests : IDisposable
    {
        private readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        private readonly Process Socat;
        private readonly SerialPort ComPort;
        private readonly SerialPort Scanner;
        private readonly RemoteCommand Remote;

        public RemoteCommandTests()
        {
            string A = Path.Combine(Folder, "A"), B = Path.Combine(Folder, "B");
            // Raw mode with echo off passes bytes between the two linked pseudo-terminals
            // unchanged, so whatever one end writes is read only at the other.
            Socat = Process.Start("socat", $"pty,raw,echo=0,link={A} pty,raw,echo=0,link={B}");
            // The wait gives up after 100 tries of 50 ms, 5 seconds, and the ports are opened
            // either way.
            for (int i = 0; i < 100 && !(File.Exists(A) && File.Exists(B)); i++) Thread.Sleep(50);
            ComPort = Program.OpenPort(A);
            // End B also goes through OpenPort, so it uses the same "\r" line end and 3-second
            // timeouts; a Scanner.ReadLine with nothing sent fails after 3 seconds.
            Scanner = Program.OpenPort(B);
            Remote = new RemoteCommand(ComPort);
        }

        public void Dispose()
        {
            // The ports are closed before socat is killed, and the folder holding the links is
            // deleted only after socat has exited.
            ComPort.Close();
            Scanner.Close();
            Socat.Kill();
            Socat.WaitForExit();
            Directory.Delete(Folder, true);
        }

        // Writes a reply from its fields with its right checksum.
        private void Reply(string Fields)
        {
            // The checksum is the sum of all character codes, final tab included, kept below 65536
            // and appended in decimal: RMT\tPRG\t gives 82+77+84+9+80+82+71+9 = 494.
            uint sum = 0;
            foreach (char c in Fields) sum = (sum + c) & 0xffff;
            Scanner.WriteLine(Fields + sum);
        }

        private string Log(Action Run)
        {
            // The starting offset is the log's length before Run, or 0 when no log exists yet. Run
            // must leave the file in place, because it is opened for reading afterwards.
            long Start = File.Exists("RemoteControl.log") ? new FileInfo("RemoteControl.log").Length : 0;
            Run();
            using (FileStream Stream = File.OpenRead("RemoteControl.log"))
            {
                Stream.Position = Start;
                return new StreamReader(Stream).ReadToEnd();
            }
        }

        [Fact]
        public void StatusModelVersionHandBackTheReply()
        {
            string[] response;
            Reply("RMT\tSTATUS\tOK\tCity\tFire\tTac\tON\tOFF\tOFF\t");
            Assert.True(Remote.StatusCommand(out response));
            Assert.Equal("RMT\tSTATUS\t745", Scanner.ReadLine());
            // The assertions expect the response to hold every reply field from index 0, so the
            // values start at index 3.
            Assert.Equal(new[] { "City", "Fire", "Tac", "ON" }, response[3..7]);
            Reply("RMT\tMODEL\tOK\tX1\t");
            Assert.True(Remote.ModelCommand(out response));
            Assert.Equal("RMT\tMODEL\t630", Scanner.ReadLine());
            Assert.Equal("X1", response[3]);
            Reply("RMT\tVERSION\tOK\t1.2\t");
            Assert.True(Remote.VersionCommand(out response));
            Assert.Equal("RMT\tVERSION\t811", Scanner.ReadLine());
            Assert.Equal("1.2", response[3]);
        }

        [Fact]
        public void ProgramMode()
        {
            Reply("RMT\tPRG\tOK\t");
            Assert.True(Remote.ProgramCommand());
            Assert.Equal("RMT\tPRG\t494", Scanner.ReadLine());
            ComPort.ReadTimeout = 1234;
            Reply("RMT\tEPG\tOK\t");
            Assert.True(Remote.ExitCommand());
            Assert.Equal("RMT\tEPG\t481", Scanner.ReadLine());
            // ExitCommand must leave the read timeout set by the caller, 1234 here, and the write
            // timeout at 3000.
            Assert.Equal(1234, ComPort.ReadTimeout);
            Assert.Equal(3000, ComPort.WriteTimeout);
        }

        [Fact]
        public void FavoritesList()
        {
            string[] response;
            Reply("RMT\tHFAV\tOK\tHome\tON\t");
            Assert.True(Remote.FavoritesLsitCommand("1", out response));
            Assert.Equal("RMT\tHFAV\t1\t612", Scanner.ReadLine());
            Assert.Equal(new[] { "Home", "ON" }, response[3..5]);
            Reply("RMT\tHFAV\tOK\t");
            Assert.True(Remote.FavoritesLsitCommand("2", false));
            // Setting a list sends its number and an uppercase OFF; reading one sends only the
            // number.
            Assert.Equal("RMT\tHFAV\t2\tOFF\t841", Scanner.ReadLine());
        }

        [Fact]
        public void HoldNextPrev()
        {
            Reply("RMT\tSHOLD\tOK\t");
            Assert.True(Remote.xHoldCommand("System", true));
            // The expected command words begin with S, D or C for System, Department or Channel,
            // and hold adds ON.
            Assert.Equal("RMT\tSHOLD\tON\t805", Scanner.ReadLine());
            Reply("RMT\tCNEXT\tOK\tGround\t");
            Assert.True(Remote.xNextCommand("Channel"));
            Assert.Equal("RMT\tCNEXT\t647", Scanner.ReadLine());
            Reply("RMT\tDPREV\tOK\tFire\t");
            Assert.True(Remote.xPrevCommand("Department"));
            Assert.Equal("RMT\tDPREV\t646", Scanner.ReadLine());
        }

        [Fact]
        public void TypedCommands()
        {
            Reply("RMT\tMODEL\tOK\tX1\t");
            Reply("RMT\tPRG\tNG\t");
            // Status has no queued reply, so this short timeout lets it fail quickly.
            ComPort.ReadTimeout = 300;
            StringWriter Output = new StringWriter();
            // Trace: model reads its queued reply, the blank line prints nothing, hfav alone gives
            // the usage text, prg reads the queued NG reply, bogus gives the usage text, and
            // status times out.
            Program.Run(Remote, new StringReader("model\n\nhfav\nprg\nbogus\nstatus\n"), Output);
            string[] Lines = Output.ToString().Split(Environment.NewLine);
            // 630 for RMT\tMODEL\t plus 163 for OK\t and 146 for X1\t makes 939.
            Assert.Equal("RMT\tMODEL\tOK\tX1\t939", Lines[0]);
            Assert.Equal(Program.Usage, Lines[1]);
            Assert.Equal("NG", Lines[2]);
            Assert.Equal(Program.Usage, Lines[3]);
            Assert.Equal("No reply", Lines[4]);
            // Only the MODEL and PRG requests are expected first, so hfav and bogus must send
            // nothing.
            Assert.Equal("RMT\tMODEL\t630", Scanner.ReadLine());
            Assert.Equal("RMT\tPRG\t494", Scanner.ReadLine());
        }

        [Fact]
        public void LogKeepsStatusOut()
        {
            string Text = Log(() =>
            {
                Reply("RMT\tSTATUS\tOK\t");
                Remote.StatusCommand(out _);
                Reply("RMT\tPRG\tOK\t");
                Remote.ProgramCommand();
            });
            // Exactly two lines must be appended, the PRG request and its reply, each a date and
            // time, a tab, Tx or Rx, a tab and the packet. The STATUS exchange must leave no line.
            Assert.Matches(@"^\S+ \S+\tTx\tRMT\tPRG\t494\r?\n\S+ \S+\tRx\tRMT\tPRG\tOK\t657\r?\n$", Text);
        }

        [Theory]
        [InlineData("PRG", "RMT\tPRG\tOK\t1", "Checksum Error")]
        [InlineData("PRG", "RMT", "Checksum Error")]
        [InlineData("PRG", "RMT\tPRG\tERR\t", "ERR Response")]
        [InlineData("PRG", "RMT\tPRG\tNG\t", "NG Response")]
        [InlineData("PRG", "RMT\tPRG\tBUSY\t", "Illegal Response")]
        [InlineData("HFAV", "RMT\tHFAV\tNG\t", "NG Response")]
        public void CheckedCallsFailOnBadReplies(string Command, string Packet, string Kind)
        {
            // Packets ending in a tab get a valid checksum appended; the others go out unchanged.
            // RMT\tPRG\tOK\t1 carries 1 where the sum is 657, and RMT has no tab at all.
            if (Packet.EndsWith("\t")) Reply(Packet); else Scanner.WriteLine(Packet);
            bool retval = true;
            string Text = Log(() => retval = Command == "PRG" ? Remote.ProgramCommand() : Remote.FavoritesLsitCommand("9", true));
            Assert.False(retval);
            // The log must name the failure kind between tabs.
            Assert.Contains("\t" + Kind + "\t", Text);
        }

        [Fact]
        public void UnknownTypeSendsNothing()
        {
            Assert.False(Remote.xHoldCommand("Site", true));
            Assert.False(Remote.xNextCommand("Site"));
            Assert.False(Remote.xPrevCommand("Site"));
            Reply("RMT\tPRG\tOK\t");
            Assert.True(Remote.ProgramCommand());
            // The PRG request is the first thing read on B, so the three calls with an unknown
            // type wrote nothing.
            Assert.Equal("RMT\tPRG\t494", Scanner.ReadLine());
        }

        [Fact]
        public void StatusCarryingNgStillSucceeds()
        {
            string[] response;
            Reply("RMT\tSTATUS\tNG\t");
            // The assertions expect StatusCommand to succeed on an NG reply and hand the code back
            // at index 2.
            Assert.True(Remote.StatusCommand(out response));
            Assert.Equal("NG", response[2]);
        }
    }
}
