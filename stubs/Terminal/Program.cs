// Stand-in for the satellite terminal: Terminal SERIALPORT MAILBOX [SETTINGS]
using System;
using TerminalStandIn;

if( args.Length < 2 )
{
    Console.Error.WriteLine( "usage: Terminal SERIALPORT MAILBOX [SETTINGS]" );
    return 2;
}
Terminal terminal = new Terminal( args[0], args[1], args.Length > 2 ? args[2] : System.IO.Path.Combine( AppContext.BaseDirectory, "terminal.settings" ) );
terminal.start();
Console.WriteLine( "terminal stand-in on " + args[0] + ", mailbox " + args[1] );
System.Threading.Thread.Sleep( System.Threading.Timeout.Infinite );
return 0;
