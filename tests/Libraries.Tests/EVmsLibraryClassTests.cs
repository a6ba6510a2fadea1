using System;
using System.IO;
using System.Linq;
using System.Text;
using CompressionLibrary;
using eVMSLibrary;
using Xunit;

public class EVmsLibraryClassTests : IClassFixture<TerminalFixture>
{
    private readonly TerminalFixture terminal;
    private static readonly eVMSLibraryClass library = new eVMSLibraryClass();

    public EVmsLibraryClassTests( TerminalFixture terminal )
    {
        this.terminal = terminal;
        Assert.True( library.OpenCommunication( terminal.Port, 115200 ) );
    }

    private ulong send( string name, string text )
    {
        string folder = Directory.CreateTempSubdirectory( "evms" ).FullName;
        File.WriteAllText( Path.Combine( folder, name ), text );
        library.SendFile( name, folder, "authority@example.org", "report" );
        Assert.True( library.IsUploadingFile() );
        TerminalFixture.Until( () => !library.IsUploadingFile() );
        Assert.NotEqual( 0UL, library.GetUploadedKey() );
        return library.GetUploadedKey();
    }

    private string inboxFile( string name, string text, int ageDays = 0 )
    {
        string path = Path.Combine( terminal.Inbox, name );
        File.WriteAllText( path, text );
        File.SetLastWriteTime( path, DateTime.Now.AddDays( -ageDays ) );
        return path;
    }

    [Fact]
    public void OpenCommunication_and_CloseCommunication_manage_the_link()
    {
        Assert.True( library.CloseCommunication() );
        Assert.Equal( string.Empty, library.GetCurrentPosition() );
        Assert.True( library.OpenCommunication( terminal.Port, 115200 ) );
        // The request refused while closed leaves nothing pending that a status refresh waits on.
        Assert.True( library.RefreshStatus() );
        TerminalFixture.Until( () => !library.IsRefreshingStatus() );
        // The expected text is built by interpolation in the current culture, so with a comma
        // decimal separator it expects 57,1497|-2,0943.
        Assert.Equal( $"{57.1497}|{-2.0943}", library.GetCurrentPosition() );
    }

    [Fact]
    public void SendFile_plain_and_compressed_then_SendFileInformation_follows_it()
    {
        const string text = "<Trip><Vessel>Sea</Vessel></Trip>";
        ulong key = send( "old.xml", text );
        Assert.Equal( 3, library.SendFileInformation( key, "old.xml" ) );
        TerminalFixture.Until( () => library.SendFileInformation( key, "old.xml" ) == 2 );
        Assert.Equal( text, Encoding.ASCII.GetString( CompressionUtil.DecompressLZMA( File.ReadAllBytes( Path.Combine( terminal.Sent, "old.xml.lzma" ) ) ) ) );

        library.Compression( true );
        send( "older.xml", text );
        // With compression on, the sent name becomes OLDER.DAT.lzma and the tags arrive replaced
        // by the placeholders shown. Compression is then switched off, because every test shares
        // the library object.
        TerminalFixture.Until( () => File.Exists( Path.Combine( terminal.Sent, "OLDER.DAT.lzma" ) ) );
        Assert.Equal( "<{A2}><{A1}>Sea</{A1}></{A2}>", Encoding.ASCII.GetString( CompressionUtil.DecompressLZMA( File.ReadAllBytes( Path.Combine( terminal.Sent, "OLDER.DAT.lzma" ) ) ) ) );
        library.Compression( false );

        // An unknown key yields 1, the same code the other tests expect after a delete or a clear.
        Assert.Equal( 1, library.SendFileInformation( 12345, "unknown.xml" ) );
    }

    [Fact]
    public void ReceiveFile_and_DeleteOldFiles_empty_the_inbox_as_their_rules_say()
    {
        File.WriteAllBytes( Path.Combine( terminal.Inbox, "LICENCE.DAT.lzma" ), CompressionUtil.CompressLZMA( Encoding.ASCII.GetBytes( "<{A2}>ok</{A2}>" ) ) );
        inboxFile( "FRESH.XML.part", "<Tr" );
        string folder = Directory.CreateTempSubdirectory( "evms" ).FullName;
        Assert.Equal( Path.Combine( folder, "LICENCE.XML" ) + "|", library.ReceiveFile( folder ) );
        Assert.Equal( "<Trip>ok</Trip>", File.ReadAllText( Path.Combine( folder, "LICENCE.XML" ) ) );

        inboxFile( "STALE.XML.part", "<Tr", 2 );
        inboxFile( "OLD.XML", "<Trip/>", 2 );
        library.DeleteOldFiles( folder );
        // The assertion expects the two-day-old STALE.XML.part gone while the equally old but
        // finished OLD.XML stays, and LICENCE.DAT.lzma gone after being received. ClearInbox then
        // empties the folder for the tests that expect an empty inbox.
        Assert.Equal( new[] { "FRESH.XML.part", "OLD.XML" }, Array.ConvertAll( Directory.GetFiles( terminal.Inbox ), Path.GetFileName ).Order() );
        library.ClearInbox();
    }

    [Fact]
    public void DeleteFile_removes_outbox_and_inbox_entries()
    {
        ulong key = send( "delete.xml", "<Trip/>" );
        Assert.True( library.DeleteFile( key ) );
        Assert.Equal( 1, library.SendFileInformation( key, "delete.xml" ) );

        inboxFile( "DELETE.XML", "<Trip/>" );
        Assert.True( library.DeleteFile( terminal.Terminal.inboxKey( "DELETE.XML" ), false ) );
        Assert.Empty( Directory.GetFiles( terminal.Inbox ) );
        Assert.False( library.DeleteFile( 12345 ) );
    }

    [Fact]
    public void ClearMailBoxes_deletes_the_finished_entries_of_both_boxes()
    {
        ulong key = send( "clear.xml", "<Trip/>" );
        // Waiting for status 2 makes the outbox entry finished before the clear. Afterwards the
        // key is unknown (1), and both the finished A.XML and the still-arriving B.XML.part must
        // be gone.
        TerminalFixture.Until( () => library.SendFileInformation( key, "clear.xml" ) == 2 );
        inboxFile( "A.XML", "<Trip/>" );
        inboxFile( "B.XML.part", "<Tr" );
        library.ClearMailBoxes();
        Assert.Equal( 1, library.SendFileInformation( key, "clear.xml" ) );
        Assert.Empty( Directory.GetFiles( terminal.Inbox ) );
    }

    [Fact]
    public void RefreshStatus_reads_the_terminal_status()
    {
        Assert.True( library.RefreshStatus() );
        // The refresh is expected to still be running right after RefreshStatus returns, so the
        // readings are checked only after the busy flag clears.
        Assert.True( library.IsRefreshingStatus() );
        TerminalFixture.Until( () => !library.IsRefreshingStatus() );
        Assert.True( library.IsRefreshingStatusSucessful() );
        Assert.Equal( "Local network login successful", library.GetGSMNetworkStatus() );
        Assert.Equal( "GPRS network roaming", library.GetGPRSNetworkStatus() );
        Assert.Equal( 4, library.GetSatelliteSignalLevel() );
        Assert.Equal( 21, library.GetGSMSignalLevel() );
        Assert.False( library.GetBackupBattery() );
        Assert.True( library.GetExternalPower() );
    }

    [Fact]
    public void Clear_empties_the_file_system_and_resets_the_unit()
    {
        send( "reset.xml", "<Trip/>" );
        inboxFile( "C.XML", "<Trip/>" );
        library.Clear();
        Assert.Empty( Directory.GetFiles( terminal.Inbox ) );
        Assert.Equal( "ACK_Reset = True", library.GetLastMessage() );
    }

    [Fact]
    public void GetLastMessage_gives_the_last_line_written()
    {
        library.DeleteFile( 12345 );
        Assert.Equal( "Delete Rejected ()", library.GetLastMessage() );
        // A refusal's reason stays the last line, after its flag is reset.
        library.SendFile( "absent.xml", Path.GetTempPath(), "authority@example.org", "report" );
        TerminalFixture.Until( () => !library.IsUploadingFile() );
        Assert.Equal( "Upload Rejected - No Upload(File doesn't exists.)", library.GetLastMessage() );
    }
}
