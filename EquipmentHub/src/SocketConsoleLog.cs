/*
 * Sends one message to three places: the console, the local log file with a UTC timestamp, and the
 * socket as a LogError event tagged with UID.
 */
using System;
using System.Collections.Generic;
using SocketIOClient;

public static class SocketConsoleLog
{
    public static string UID { get; set; }
    public static SocketIO WebSocket { get; set; }

    public static void Log(string identifier, string msg)
    {
        Console.WriteLine(msg);
        // Persist 'msg' to log file with timestamp
        LocalLog.Append("[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] [" + identifier + "] " + msg + Environment.NewLine);
        // The file write comes before this try, so a null WebSocket or a throwing emit still
        // leaves the message logged locally.
        try
        {
            Dictionary<string, object> logMessage = new Dictionary<string, object>();
            string m = "[" + identifier + "] " + msg;
            logMessage.Add("guid", UID);
            logMessage.Add("message", m);
            WebSocket.EmitAsync("LogError", logMessage);
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
        }
    }
}
