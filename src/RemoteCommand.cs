/*
 * Sends remote-control commands to a receiver over a serial port supplied by the caller, and reads
 * back checksummed, tab-separated replies. Each command method builds a command name and optional
 * arguments, passes them to TransferPacket, then immediately blocks in a ReceivePacket overload on
 * the same port, so every call is one request/reply pair and calls must not overlap on one port. A
 * reply is accepted only when its trailing checksum matches; callers that pass true also need "OK"
 * in the third field. Failures are logged and returned as false, with a null response where one is
 * requested.
 */
using System;
using System.Text;
namespace HomePatrol_1x_RemoteControl
{
    // R10,R15,R30用リモートコマンド
    class RemoteCommand
    {
        /// <summary>
        /// Owned by the caller; opening the port and its timeouts and NewLine setting stay the
        /// caller's, except the temporary change in ExitCommand.
        /// </summary>
        private System.IO.Ports.SerialPort ComPort = null;

        internal RemoteCommand(System.IO.Ports.SerialPort ComPort)
        {
            this.ComPort = ComPort;
        }


        // --------------
        // リモートコマンド
        // --------------

        // ステータス
        internal bool StatusCommand(out string[] response)
        {
            // Passes false, so only the checksum decides success; any reply fields come back to
            // the caller unvalidated.
            TransferPacket("STATUS", null);
            return ReceivePacket(out response, false);
        }
        // プログラムモード開始
        internal bool ProgramCommand()
        {
            TransferPacket("PRG", null);
            return ReceivePacket(true);
        }
        // プログラムモード終了
        internal bool ExitCommand()
        {
            // The current timeouts are saved so they can be put back after the EPG exchange, which
            // waits with no time limit on either direction.
            int ReadTimeout = ComPort.ReadTimeout;
            int WriteTimeout = ComPort.WriteTimeout;
            ComPort.ReadTimeout = System.IO.Ports.SerialPort.InfiniteTimeout;
            ComPort.WriteTimeout = System.IO.Ports.SerialPort.InfiniteTimeout;
            TransferPacket("EPG", null);
            bool retval = ReceivePacket(true);
            ComPort.ReadTimeout = ReadTimeout;
            ComPort.WriteTimeout = WriteTimeout;
            return retval;
        }

        // モデル名
        internal bool ModelCommand(out string[] response)
        {
            TransferPacket("MODEL", null);
            return ReceivePacket(out response, false);
        }

        // Version
        internal bool VersionCommand(out string[] response)
        {
            TransferPacket("VERSION", null);
            return ReceivePacket(out response, false);
        }


        // --------------
        // リモートコマンド(R30のみ)
        // --------------

        // ホームフォルダーのリスト取得
        internal bool FavoritesLsitCommand(string index, out string[] response)
        {
            // The single index token makes this a query whose reply tokens are returned, unlike
            // the overload below, which adds ON/OFF and only checks for OK.
            string[] Tokens = new string[1] { index };
            TransferPacket("HFAV", Tokens);
            return ReceivePacket(out response, false);
        }

        // ホームフォルダーON/OFF
        internal bool FavoritesLsitCommand(string index, bool bOn)
        {
            string sOn;
            if (bOn) sOn = "ON"; else sOn = "OFF";
            string[] Tokens = new string[2] { index, sOn };
            TransferPacket("HFAV", Tokens);
            return ReceivePacket(true);
        }

        // system/department/channel hold
        internal bool xHoldCommand(string type, bool bHold)
        {
            // An unknown type leaves command null, so nothing is sent and false is returned
            // without touching the port.
            bool retval = false;
            string command = null;
            switch (type)
            {
                case "System":
                    command = "SHOLD";
                    break;
                case "Department":
                    command = "DHOLD";
                    break;
                case "Channel":
                    command = "CHOLD";
                    break;
            }
            string sHold;
            if (bHold) sHold = "ON"; else sHold = "OFF";
            if (command != null)
            {
                string[] Tokens = new string[1] { sHold };
                TransferPacket(command, Tokens);
                retval = ReceivePacket(true);
            }
            return retval;
        }

        // system/department/channel search
        // Up:"SNEXT","DNEXT","CNEXT"
        // Down:"SPREV","DPREV","CPREV"
        internal bool xNextCommand(string type)
        {
            // Same mapping as xHoldCommand, but with no argument token; an unrecognised type
            // returns false without sending.
            bool retval = false;
            string command = null;
            switch (type)
            {
                case "System":
                    command = "SNEXT";
                    break;
                case "Department":
                    command = "DNEXT";
                    break;
                case "Channel":
                    command = "CNEXT";
                    break;
            }
            if (command != null)
            {
                TransferPacket(command, null);
                retval = ReceivePacket(true);
            }
            return retval;
        }
        internal bool xPrevCommand(string type)
        {
            bool retval = false;
            string command = null;
            switch (type)
            {
                case "System":
                    command = "SPREV";
                    break;
                case "Department":
                    command = "DPREV";
                    break;
                case "Channel":
                    command = "CPREV";
                    break;
            }
            if (command != null)
            {
                TransferPacket(command, null);
                retval = ReceivePacket(true);
            }
            return retval;
        }


        // ------------------

        private void TransferPacket(string Command, string[] Tokens)
        {
            // Packets have the form RMT, command and each token, each followed by a tab, then a
            // decimal checksum of everything before it.
            StringBuilder sb = new StringBuilder("RMT\t");
            sb.Append(Command + "\t");
            if (Tokens != null)
            {
                foreach (string token in Tokens)
                {
                    sb.Append(token + "\t");
                }
            }
            // Checksum is the sum of UTF-16 code units kept to 16 bits; for "RMT\tPRG\t" it is
            // 82+77+84+9+80+82+71+9 = 494, giving the packet RMT\tPRG\t494.
            uint sum = 0;
            for (int i = 0; i < sb.Length; i++)
            {
                sum += sb[i];
                sum &= 0xffff;
            }
            sb.Append(sum.ToString());
            string Packet = sb.ToString();
            // WriteLine appends the port's NewLine, which is what ReceivePacket on the receiver
            // side expects to end a line.
            this.ComPort.WriteLine(Packet);
            // STATUSはログに残さない
            if (Command != "STATUS") Logging.WriteLen("Tx\t" + Packet);
        }

        /// <summary>
        /// For commands whose reply values are not needed; the tokens are read and then discarded.
        /// </summary>
        private bool ReceivePacket(bool bCheckResponse)
        {
             string[] response;
             return ReceivePacket(out response, bCheckResponse);
        }
        
        /// <summary>
        /// Records why a reply failed so the log line can say so; Sum is the default and covers
        /// both bad and missing checksums.
        /// </summary>
        private enum ErrorType { Sum, Err, Ng, Illegal}

        private bool ReceivePacket(out string[] response, bool bCheckResponse)
        {
            bool retval = false;
            ErrorType type = ErrorType.Sum;
            // ReadLine blocks until a full line arrives or ReadTimeout expires, in which case the
            // TimeoutException reaches the caller uncaught.
            string Packet = this.ComPort.ReadLine();
            string[] Tokens = Packet.Split(new char[] { '\t' });
            if (Tokens.Length >= 2)
            {
                uint sum = 0;
                // Mirrors TransferPacket: every token except the last is summed plus 9 for the tab
                // that followed it, so a packet with fields RMT, PRG, OK should end in 494+79+75+9
                // = 657.
                for (int i = 0; i < Tokens.Length - 1; i++)
                {
                    string token = Tokens[i];
                    for (int j = 0; j < token.Length; j++)
                    {
                        char c = token[j];
                        sum += c;
                        sum &= 0xffff;
                    }
                    sum += 9; // '\t'
                    sum &= 0xffff;
                }
                uint checksum;
                // A last field that is not a number leaves retval false, which is reported as a
                // checksum error.
                if (uint.TryParse(Tokens[Tokens.Length - 1], out checksum))
                {
                    retval = (sum == checksum);
                }
             }
            //
            // 4: R10/R15:
            //      a[0] : "RMT"
            //      a[1] : "commandname"
            //      a[2] : “OK” or “ERR” or “NG”
            //      a[3] : Returned value (set or key) or Returned program
            //             information (command only) or Return value(query only)
            // 6: R30:
            //      a[0] : "RMT"
            //      a[1] : "commandname"
            //      a[2] : “OK” or “ERR” or “NG”
            //      a[3] : "SUCCEEDED" or other
            //      a[4] : Returned value (set or key) or Returned program
            //             information (command only) or Return value(query only)
            //      a[5] : command response or error code
            //
            if (Tokens.Length >= 4)
            {
                // Replies with fewer than four fields skip this check, so their result rests on
                // the checksum alone.
                if (bCheckResponse)    
                {
                    // Any value other than OK fails the reply even if the checksum matched; the
                    // error type set here replaces Sum in the log message.
                    switch (Tokens[2]) // Response
                    {
                        case "OK":
                            break;
                        case "ERR":
                            retval = false;
                            type = ErrorType.Err;
                            break;
                        case "NG":
                            retval = false;
                            type = ErrorType.Ng;
                            break;
                        default:
                            retval = false;
                            type = ErrorType.Illegal;
                            break;
                    }
                }
  
            }
            // retval can only be true when at least two tokens were found, so Tokens[1] below is
            // always present.
            if (retval)
            {
                response = Tokens;
                // STATUS is skipped here as on the send side, keeping repeated status polling out
                // of the log.
                if (Tokens[1] != "STATUS") 
                   Logging.WriteLen("Rx\t" + Packet);
            }
            else
            {
                response = null;
                string str;
                switch (type)
                {
                    case ErrorType.Sum:
                        str = "Checksum Error";
                        break;
                    case ErrorType.Err:
                        str = "ERR Response";
                        break;
                    case ErrorType.Ng:
                        str = "NG Response";
                        break;
                    default:
                        str = "Illegal Response";
                        break;
                }
                // The raw packet is logged with the reason, so failed replies are recorded even
                // when their command is STATUS.
                Logging.WriteLen(str + "\t" + Packet);
            }
            return retval;
        }
    }
}
