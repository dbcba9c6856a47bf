/*
 * Prints each message to the console, then emits it as a "LogError" event over the shared SocketIO
 * client, with the message tagged by identifier and the payload carrying UID.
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
        System.Console.WriteLine(msg);
        try
        {
            var payload = new Dictionary<string, object>();
            payload.Add("guid", UID);
            payload.Add("message", "[" + identifier + "] " + msg);
            // EmitAsync is not awaited, so only exceptions thrown before it returns, such as from
            // a null WebSocket, reach the catch.
            WebSocket.EmitAsync("LogError", payload);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine(ex.ToString());
        }

    }
}
