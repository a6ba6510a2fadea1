using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using TerminalStandIn;
using Xunit;

// The libraries share static connections, and the PCAN stand-in one serial line.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

/// <summary>
/// A socat pty pair: the library opens Port, the terminal stand-in holds the other end.
/// </summary>
public class TerminalFixture : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory( "tlink" ).FullName;
    public readonly string Port;
    public readonly Terminal Terminal;
    private readonly Process socat;

    public TerminalFixture()
    {
        Port = Path.Combine( Folder, "library" );
        string terminalPort = Path.Combine( Folder, "terminal" );
        // The two link paths exist only once socat has created the ptys, so the constructor waits
        // for both before the terminal opens its end.
        socat = Process.Start( "socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={terminalPort}" );
        Until( () => File.Exists( Port ) && File.Exists( terminalPort ) );
        Terminal = new Terminal( terminalPort, Path.Combine( Folder, "mailbox" ), Path.Combine( AppContext.BaseDirectory, "terminal.settings" ) );
        Terminal.start();
    }

    public string Inbox => Path.Combine( Folder, "mailbox", "inbox" );
    public string Sent => Path.Combine( Folder, "mailbox", "sent" );

    /// <summary>
    /// Checks condition every 100 ms and throws TimeoutException once the given seconds have
    /// passed, 30 by default.
    /// </summary>
    public static void Until( Func<bool> condition, int seconds = 30 )
    {
        DateTime end = DateTime.Now.AddSeconds( seconds );
        while( !condition() )
        {
            if( DateTime.Now > end )
                throw new TimeoutException();
            Thread.Sleep( 100 );
        }
    }

    public void Dispose()
    {
        // The terminal is stopped before socat is killed, so it lets go of its port first.
        Terminal.stop();
        socat.Kill();
    }
}
