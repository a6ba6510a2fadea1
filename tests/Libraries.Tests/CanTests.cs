using System;
using System.IO;
using System.Text;
using Sydalix.Util.TrakerLibrary.BTLibrary;
using Xunit;

public class CanTests : IClassFixture<TerminalFixture>
{
    private readonly TerminalFixture terminal;

    public CanTests( TerminalFixture terminal )
    {
        this.terminal = terminal;
    }

    [Fact]
    public void A_CAN_link_carries_requests_and_replies_in_8_byte_frames()
    {
        // No CAN port is expected while PCAN_SERIAL is unset, which is when the PCAN stub reports
        // its channel unavailable; once the variable names the fixture's port, PCAN_USBBUS1 must
        // be the only port listed.
        Assert.Empty( PortEngine.getPorts( PortEngine.ConnectionType.CAN ) );
        Environment.SetEnvironmentVariable( "PCAN_SERIAL", terminal.Port );
        Assert.Equal( new[] { "PCAN_USBBUS1" }, PortEngine.getPorts( PortEngine.ConnectionType.CAN ) );
        Assert.Contains( PortEngine.DefaultBaudRate( PortEngine.ConnectionType.CAN ), PortEngine.getBaudRates( PortEngine.ConnectionType.CAN ) );
        Assert.Contains( PortEngine.DefaultBaudRate(), PortEngine.getBaudRates() );

        PortEngine engine = new PortEngine( "PCAN_USBBUS1", PortEngine.DefaultBaudRate( PortEngine.ConnectionType.CAN ), PortEngine.DefaultID( PortEngine.ConnectionType.CAN ), PortEngine.ConnectionType.CAN );
        try
        {
            Assert.True( engine.isOpen() );
            BTCommandArgs status = PortEngineTests.run( engine, () => engine.getVesselStatus() );
            Assert.Equal( BTCommandStatus.Successful, status.commandStatus );
            Assert.Equal( 57.1497, status.vesselStatus.latitude, 6 );
            Assert.Equal( 1, status.vesselStatus.power );

            string folder = Directory.CreateTempSubdirectory( "can" ).FullName;
            File.WriteAllText( Path.Combine( folder, "can.xml" ), "<Trip><Days>3</Days></Trip>" );
            BTCommandArgs uploaded = PortEngineTests.run( engine, () => engine.uploadFile( "can.xml", folder, "authority@example.org", "report", 1 ) );
            Assert.Equal( BTCommandStatus.Successful, uploaded.commandStatus );
            Assert.Equal( BTCommandStatus.Ack, PortEngineTests.run( engine, () => engine.sendFile( uploaded.listFindAll[0].key, 1, 27 ) ).commandStatus );
            TerminalFixture.Until( () => File.Exists( Path.Combine( terminal.Sent, "can.xml" ) ) );
            Assert.Equal( "<Trip><Days>3</Days></Trip>", File.ReadAllText( Path.Combine( terminal.Sent, "can.xml" ) ) );

            engine.close();
            Assert.False( engine.isOpen() );
        }
        finally
        {
            // Closing again here keeps a failed assertion from leaving the link open, and clearing
            // PCAN_SERIAL restores the no-CAN-port state that the first assertion relies on.
            engine.close();
            // Back to COM, which ends the engine's CAN read loop.
            engine.CurrentConnection = PortEngine.ConnectionType.COM;
            Environment.SetEnvironmentVariable( "PCAN_SERIAL", null );
        }
    }
}
