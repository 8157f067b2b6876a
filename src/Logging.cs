using System;
using System.IO;
namespace HomePatrol_1x_RemoteControl
{
    // Log of sent and received packets, RemoteControl.log in the working directory
    static class Logging
    {
        internal static void WriteLen(string Text)
        {
            File.AppendAllText("RemoteControl.log", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "\t" + Text + Environment.NewLine);
        }
    }
}
