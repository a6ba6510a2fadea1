using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// Starts the e-catch service stand-in of stubs/ECatchService on a free port of 127.0.0.1.
/// </summary>
public class ECatchServiceFixture : IDisposable
{
    public readonly string Url;
    private readonly Process service;

    public ECatchServiceFixture()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        // Walks up from the output folder until it reaches the one holding Libraries.slnx, the
        // root under which the stub is found.
        while( !File.Exists( Path.Combine( root, "Libraries.slnx" ) ) )
            root = Path.GetDirectoryName( root.TrimEnd( Path.DirectorySeparatorChar ) );
        string stub = Path.Combine( root, "stubs", "ECatchService" );
        string dll = Directory.GetFiles( Path.Combine( stub, "bin" ), "ECatchService.dll", SearchOption.AllDirectories ).First();

        // Binding to port 0 lets the system pick a free port, which is read and released for the
        // service to take.
        TcpListener free = new TcpListener( IPAddress.Loopback, 0 );
        free.Start();
        int port = ( (IPEndPoint)free.LocalEndpoint ).Port;
        free.Stop();
        Url = "https://localhost:" + port + "/CommService.svc";

        // The service is given the port and the path of its certificate folder as arguments.
        service = Process.Start( new ProcessStartInfo( "dotnet", "\"" + dll + "\" " + port + " \"" + Path.Combine( stub, "certs" ) + "\"" ) { UseShellExecute = false } );
        // Connects until one attempt succeeds, 200 ms apart. The filter stops catching after 100
        // failures, so the next SocketException ends the fixture with an error after about 20
        // seconds.
        for( int i = 0; ; i++ )
        {
            try
            {
                using( new TcpClient( "127.0.0.1", port ) )
                    break;
            }
            catch( SocketException ) when( i < 100 )
            {
                Thread.Sleep( 200 );
            }
        }
    }

    public void Dispose()
    {
        service.Kill();
    }
}
