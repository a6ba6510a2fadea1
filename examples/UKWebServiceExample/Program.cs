/*
 * Sends one file's text to the e-catch service at URL for a vessel under a fresh GUID, then prints
 * the waiting replies and the client's log. Exits 0 only when the send succeeded, and 2 on wrong
 * arguments.
 */
using System;
using System.IO;
using Jalravex.UKWebServiceClient;

// How a host calls the e-catch client (run with mono):
//   UKWebServiceExample.exe URL VESSEL FILE
class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("usage: UKWebServiceExample.exe URL VESSEL FILE");
            return 2;
        }
        IClient client = new Client();
        bool sent = client.SendFile(args[0], args[1], Path.GetFileName(args[2]), Guid.NewGuid().ToString(), File.ReadAllText(args[2]));
        Console.WriteLine("sent: " + sent);
        Console.WriteLine("received: " + client.ReceiveFile(args[0], args[1]));
        Console.WriteLine("log: " + client.GetLogging());
        return sent ? 0 : 1;
    }
}
