using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CompressionLibrary;
using eVMSLibrary;
using Xunit;

public class VmsTests : IClassFixture<TerminalFixture>, IDisposable
{
    private readonly TerminalFixture terminal;
    /// <summary>
    /// Static, so the connection opened by one test stays open for the next.
    /// </summary>
    private static readonly Vms vms = new Vms();

    public VmsTests( TerminalFixture terminal )
    {
        this.terminal = terminal;
        // An empty position is treated as a sign that there is no working connection.
        if( vms.GetCurrentPosition() == string.Empty )
            open();
        // Drains messages left by earlier tests, so a test that reads messages sees only its own.
        vms.GetLastMessage();
    }

    public void Dispose()
    {
        vms.Compression( false );
    }

    private void open()
    {
        // Polled while it connects, the old connection must not be working.
        TerminalFixture.Until( () => !vms.IsRefreshingStatus() );
        // Closing first gives OpenCommunication a clean start; the position appearing shows the
        // background connect has finished.
        vms.CloseCommunication();
        Assert.True( vms.OpenCommunication( terminal.Port, 115200 ) );
        TerminalFixture.Until( () => vms.GetCurrentPosition() != string.Empty );
    }

    private string xmlFile( string name, string text )
    {
        string folder = Directory.CreateTempSubdirectory( "vms" ).FullName;
        File.WriteAllText( Path.Combine( folder, name ), text );
        return folder;
    }

    private ulong send( string name, string folder )
    {
        vms.SendFile( name, folder, "authority@example.org", "report" );
        // The upload flag is already set when SendFile returns; its clearing marks the end of the
        // upload, after which the key must be nonzero.
        Assert.True( vms.IsUploadingFile() );
        TerminalFixture.Until( () => !vms.IsUploadingFile() );
        Assert.NotEqual( 0UL, vms.GetUploadedKey() );
        return vms.GetUploadedKey();
    }

    [Fact]
    public void OpenCommunication_connects_in_the_background_and_CloseCommunication_ends_it()
    {
        Assert.True( vms.CloseCommunication() );
        Assert.Equal( string.Empty, vms.GetCurrentPosition() );
        open();

        // Closing ends the request in flight and the queued one, so their callers return.
        TerminalFixture.Until( () => !vms.IsRefreshingStatus() );
        // With the terminal stopped nothing answers, so the firmware request stays in flight and
        // RefreshStatus queues behind it until CloseCommunication ends both.
        terminal.Terminal.stop();
        try
        {
            Task<string> firmware = Task.Run( () => vms.GetFirmwareVersion() );
            Assert.True( vms.RefreshStatus() );
            Thread.Sleep( 500 );
            vms.CloseCommunication();
            Assert.True( firmware.Wait( 5000 ) );
            Assert.Equal( string.Empty, firmware.Result );
            TerminalFixture.Until( () => !vms.IsRefreshingStatus(), 5 );
        }
        finally
        {
            terminal.Terminal.start();
        }
        open();
    }

    [Fact]
    public void GetCurrentPosition_gives_latitude_and_longitude()
    {
        // Interpolation formats the numbers in the current culture, so the expected decimal
        // separator is the one the current culture uses.
        Assert.Equal( $"{57.1497}|{-2.0943}", vms.GetCurrentPosition() );
    }

    [Fact]
    public void SendFile_uploads_and_transmits_plain_and_compressed_files()
    {
        const string text = "<Trip><Vessel>Ocean Star</Vessel><Catch Species=\"COD\"><Weight>120</Weight></Catch></Trip>";
        vms.TxProtocol( 2 );
        vms.Compression( false );
        string folder = xmlFile( "plain.xml", text );
        send( "plain.xml", folder );
        // A file that can't be uploaded gives no key, not the one of the file before.
        vms.SendFile( "missing.xml", folder, "authority@example.org", "report" );
        TerminalFixture.Until( () => !vms.IsUploadingFile() );
        Assert.Equal( 0UL, vms.GetUploadedKey() );
        // Even with compression off, the file reaches the sent folder as LZMA data under a .lzma
        // name.
        TerminalFixture.Until( () => File.Exists( Path.Combine( terminal.Sent, "plain.xml.lzma" ) ) );
        Assert.Equal( text, Encoding.ASCII.GetString( CompressionUtil.DecompressLZMA( File.ReadAllBytes( Path.Combine( terminal.Sent, "plain.xml.lzma" ) ) ) ) );

        vms.Compression( true );
        // With compression on, tag names are replaced by codes and the file is sent as CODED.DAT,
        // so "Vessel" no longer appears in it.
        send( "coded.xml", xmlFile( "coded.xml", text ) );
        string sent = Path.Combine( terminal.Sent, "CODED.DAT.lzma" );
        TerminalFixture.Until( () => File.Exists( sent ) );
        string dictionaryText = Encoding.ASCII.GetString( CompressionUtil.DecompressLZMA( File.ReadAllBytes( sent ) ) );
        Assert.DoesNotContain( "Vessel", dictionaryText );
        // Nor does one that can't be coded.
        vms.SendFile( "missing.xml", folder, "authority@example.org", "report" );
        TerminalFixture.Until( () => !vms.IsUploadingFile() );
        Assert.Equal( 0UL, vms.GetUploadedKey() );

        // Received back, the product's own expansion restores the original.
        File.Copy( sent, Path.Combine( terminal.Inbox, "CODED.DAT.lzma" ) );
        folder = Directory.CreateTempSubdirectory( "vms" ).FullName;
        // ReceiveFile returns each written path followed by "|", and expands the codes back into
        // tag names.
        Assert.Equal( Path.Combine( folder, "CODED.XML" ) + "|", vms.ReceiveFile( folder ) );
        Assert.Equal( text, File.ReadAllText( Path.Combine( folder, "CODED.XML" ) ) );
    }

    [Fact]
    public void SendFileInformation_reports_in_progress_then_completed_and_error_for_unknown_key()
    {
        ulong key = send( "status.xml", xmlFile( "status.xml", "<Trip/>" ) );
        // 3 means the upload is still in progress, 2 means it is completed and 1 means an error
        // for an unknown key.
        Assert.Equal( 3, vms.SendFileInformation( key, "status.xml" ) );
        TerminalFixture.Until( () => vms.SendFileInformation( key, "status.xml" ) == 2 );
        Assert.Equal( 1, vms.SendFileInformation( 12345, "unknown.xml" ) );
    }

    [Fact]
    public void ReceiveFile_writes_completed_inbox_files_and_drops_stale_partial_ones()
    {
        File.WriteAllText( Path.Combine( terminal.Inbox, "PLAIN.XML" ), "<Trip>plain</Trip>" );
        File.WriteAllBytes( Path.Combine( terminal.Inbox, "LICENCE.DAT.lzma" ), CompressionUtil.CompressLZMA( Encoding.ASCII.GetBytes( "<{A2}><{A1}>Star</{A1}></{A2}>" ) ) );
        File.WriteAllText( Path.Combine( terminal.Inbox, "STALE.XML.part" ), "<Tr" );
        // A .part file last written two days ago is dropped; one written just now is left.
        File.SetLastWriteTime( Path.Combine( terminal.Inbox, "STALE.XML.part" ), DateTime.Now.AddDays( -2 ) );
        File.WriteAllText( Path.Combine( terminal.Inbox, "FRESH.XML.part" ), "<Tr" );
        string folder = Directory.CreateTempSubdirectory( "vms" ).FullName;

        string received = vms.ReceiveFile( folder );

        // LICENCE.DAT.lzma is decompressed, its codes expanded, and it is written as LICENCE.XML.
        Assert.Equal( Path.Combine( folder, "LICENCE.XML" ) + "|" + Path.Combine( folder, "PLAIN.XML" ) + "|", received );
        Assert.Equal( "<Trip><Vessel>Star</Vessel></Trip>", File.ReadAllText( Path.Combine( folder, "LICENCE.XML" ) ) );
        Assert.Equal( "<Trip>plain</Trip>", File.ReadAllText( Path.Combine( folder, "PLAIN.XML" ) ) );
        // Received files are removed from the inbox, and only the fresh partial file remains,
        // which is then deleted so later tests start with an empty inbox.
        Assert.Equal( new[] { Path.Combine( terminal.Inbox, "FRESH.XML.part" ) }, Directory.GetFiles( terminal.Inbox ) );
        File.Delete( Path.Combine( terminal.Inbox, "FRESH.XML.part" ) );
    }

    [Fact]
    public void DeleteFile_removes_outbox_and_inbox_entries_and_refuses_unknown_keys()
    {
        ulong key = send( "delete.xml", xmlFile( "delete.xml", "<Trip/>" ) );
        int outbox = vms.GetOutboxFileCount();
        Assert.True( vms.DeleteFile( key ) );
        Assert.Equal( outbox - 1, vms.GetOutboxFileCount() );

        File.WriteAllText( Path.Combine( terminal.Inbox, "DELETE.XML" ), "<Trip/>" );
        // An inbox entry is removed by its inbox key with the second argument false.
        Assert.True( vms.DeleteFile( terminal.Terminal.inboxKey( "DELETE.XML" ), false ) );
        Assert.False( File.Exists( Path.Combine( terminal.Inbox, "DELETE.XML" ) ) );

        Assert.False( vms.DeleteFile( 12345 ) );
    }

    [Fact]
    public void ClearMailBoxes_ClearOutbox_and_ClearInbox_empty_the_boxes_they_name()
    {
        send( "clear.xml", xmlFile( "clear.xml", "<Trip/>" ) );
        File.WriteAllText( Path.Combine( terminal.Inbox, "A.XML" ), "<Trip/>" );
        File.WriteAllText( Path.Combine( terminal.Inbox, "B.XML.part" ), "<Tr" );
        Assert.True( vms.GetOutboxFileCount() > 0 );
        // The count of 2 includes the .part file.
        Assert.Equal( 2, vms.GetInboxFileCount() );

        vms.ClearInbox();
        Assert.Equal( 0, vms.GetInboxFileCount() );
        Assert.True( vms.GetOutboxFileCount() > 0 );

        vms.ClearOutbox();
        Assert.Equal( 0, vms.GetOutboxFileCount() );

        send( "clear.xml", xmlFile( "clear.xml", "<Trip/>" ) );
        File.WriteAllText( Path.Combine( terminal.Inbox, "C.XML" ), "<Trip/>" );
        vms.ClearMailBoxes();
        Assert.Equal( 0, vms.GetOutboxFileCount() );
        Assert.Equal( 0, vms.GetInboxFileCount() );
    }

    [Fact]
    public void RefreshStatus_reads_the_terminal_periodically_and_fails_once_it_stops_answering()
    {
        // Retried until a refresh is accepted; it then runs in the background until
        // IsRefreshingStatus turns false.
        TerminalFixture.Until( () => vms.RefreshStatus() );
        TerminalFixture.Until( () => !vms.IsRefreshingStatus() );
        Assert.True( vms.IsRefreshingStatusSucessful() );
        Assert.Equal( "Local network login successful", vms.GetGSMNetworkStatus() );
        Assert.Equal( "GPRS network roaming", vms.GetGPRSNetworkStatus() );
        Assert.Equal( 4, vms.GetSatelliteSignalLevel() );
        Assert.Equal( 21, vms.GetGSMSignalLevel() );
        Assert.False( vms.GetBackupBattery() );
        Assert.True( vms.GetExternalPower() );

        // The interval is taken at the next connection.
        vms.SetRefreshStatusInterval( 500 );
        open();
        terminal.Terminal.Settings["GsmLevel"] = "9";
        terminal.Terminal.Settings["Status"] = "128";
        // The new terminal settings must show up through the periodic refresh within 10 seconds.
        TerminalFixture.Until( () => vms.GetGSMSignalLevel() == 9 && vms.GetBackupBattery() && !vms.GetExternalPower(), 10 );
        // The interval and settings are put back for the tests that follow; the interval takes
        // effect at the next connection.
        vms.SetRefreshStatusInterval( 0 );
        terminal.Terminal.Settings["GsmLevel"] = "21";
        terminal.Terminal.Settings["Status"] = "16";

        terminal.Terminal.stop();
        try
        {
            // With the terminal stopped, the refresh has to run out its retries, so the waits are
            // long.
            TerminalFixture.Until( () => vms.RefreshStatus(), 60 );
            TerminalFixture.Until( () => !vms.IsRefreshingStatus(), 60 );
            Assert.False( vms.IsRefreshingStatusSucessful() );
        }
        finally
        {
            terminal.Terminal.start();
        }
    }

    [Fact]
    public void GetFirmwareVersion_gives_version_and_build_time()
    {
        Assert.Equal( "3.2.117 [01/05/2024 12:30:00]", vms.GetFirmwareVersion() );

        // A request queued behind it goes out as soon as its answer comes, late here.
        TerminalFixture.Until( () => !vms.IsRefreshingStatus() );
        terminal.Terminal.stop();
        // The firmware request waits on the stopped terminal and the position request queues
        // behind it; once the terminal restarts, the late answer must let the position request go
        // out.
        Task firmware = Task.Run( () => vms.GetFirmwareVersion() );
        Thread.Sleep( 500 );
        Task<string> position = Task.Run( () => vms.GetCurrentPosition() );
        Thread.Sleep( 500 );
        terminal.Terminal.start();
        firmware.Wait();
        Assert.True( position.Wait( 5000 ) );
        Assert.Equal( $"{57.1497}|{-2.0943}", position.Result );
    }

    [Fact]
    public void Clear_empties_the_unit_and_Restart_both_end_with_the_reboot_notice()
    {
        send( "reboot.xml", xmlFile( "reboot.xml", "<Trip/>" ) );
        // Clear empties the unit's outbox, and its status ends as "Rebooted".
        vms.Clear();
        TerminalFixture.Until( () => vms.GetClearStatus() == "Rebooted" );
        Assert.Equal( 0, vms.GetOutboxFileCount() );

        vms.Restart();
        TerminalFixture.Until( () => vms.GetClearStatus() == "Resetting" );
        TerminalFixture.Until( () => vms.GetClearStatus() == "Rebooted" );
    }

    [Fact]
    public void GetLastMessage_drains_the_lines_meant_for_the_host()
    {
        // An unknown key puts an error line in the message queue; GetLastMessage returns it once,
        // and then the queue is empty.
        vms.SendFileInformation( 12345, "unknown.xml" );
        Assert.StartsWith( "Error Sending File unknown.xml from RenleTro to Satelite", vms.GetLastMessage() );
        Assert.Equal( string.Empty, vms.GetLastMessage() );
    }
}
