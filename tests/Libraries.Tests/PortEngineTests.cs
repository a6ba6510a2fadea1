using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using CompressionLibrary;
using Sydalix.Util.TrakerLibrary.BTLibrary;
using Sydalix.Util.TrakerLibrary.TLink;
using Xunit;

public class PortEngineTests : IClassFixture<TerminalFixture>, IDisposable
{
    private readonly TerminalFixture terminal;
    private readonly PortEngine engine;

    public PortEngineTests( TerminalFixture terminal )
    {
        this.terminal = terminal;
        // Opens the library end of the socat pair at 115200 baud; the test fails at once if the
        // port can't be opened.
        engine = new PortEngine( terminal.Port, 115200, 0, PortEngine.ConnectionType.COM );
        Assert.True( engine.isOpen() );
    }

    public void Dispose()
    {
        engine.close();
    }

    /// <summary>
    /// Subscribes before calling command, so an answer that comes back quickly is not lost. The
    /// command's false result fails the test with the engine's last error as its message. Only the
    /// first event is kept, because TrySetResult ignores any later ones.
    /// </summary>
    internal static BTCommandArgs run( PortEngine engine, Func<bool> command )
    {
        TaskCompletionSource<BTCommandArgs> done = new TaskCompletionSource<BTCommandArgs>();
        TrakerCOM.OnBTCommandReceive handler = args => done.TrySetResult( args );
        engine.OnBTCommandReceive += handler;
        try
        {
            Assert.True( command(), engine.getLastError() );
            // Waits at most 30 seconds for the answer, so a silent terminal fails the test instead
            // of hanging it.
            Assert.True( done.Task.Wait( 30000 ) );
            return done.Task.Result;
        }
        finally
        {
            // Unsubscribing in finally keeps a later event from landing on this call's finished
            // TaskCompletionSource, even when an assertion has thrown.
            engine.OnBTCommandReceive -= handler;
        }
    }

    [Fact]
    public void getTrakerStatus_reads_serial_number_firmware_and_memory_together()
    {
        BTCommandArgs result = run( engine, () => engine.getTrakerStatus() );
        Assert.Equal( BTCommandStatus.Successful, result.commandStatus );
        Assert.Equal( "RT-000123", result.trakerStatus.serialNumber );
        Assert.Equal( 117, result.trakerStatus.frwVersion.RunningBuild );
        Assert.Equal( 262144u, result.trakerStatus.totalMemory );
    }

    [Fact]
    public void uploadFile_stores_the_file_uncompressed_and_sendFile_transmits_it()
    {
        string folder = Directory.CreateTempSubdirectory( "engine" ).FullName;
        // 700 filler bytes plus the six bytes of "<end/>" make 706, the size later passed to
        // sendFile.
        byte[] content = Encoding.ASCII.GetBytes( new string( 'x', 700 ) + "<end/>" );
        File.WriteAllBytes( Path.Combine( folder, "big.xml" ), content );
        File.WriteAllText( Path.Combine( folder, "next.xml" ), "<next/>" );

        // The handler of one upload may start the next one at once.
        List<BTCommandArgs> uploads = new List<BTCommandArgs>();
        // Starts the second upload from inside the first upload's event, so the engine must accept
        // a new command while it is still raising the previous one.
        TrakerCOM.OnBTCommandReceive startNext = args =>
        {
            uploads.Add( args );
            if( uploads.Count == 1 )
                engine.uploadFile( "next.xml", folder, "authority@example.org", "report", 1 );
        };
        engine.OnBTCommandReceive += startNext;
        Assert.True( engine.uploadFile( "big.xml", folder, "authority@example.org", "report", 1 ) );
        TerminalFixture.Until( () => uploads.Count == 2 );
        engine.OnBTCommandReceive -= startNext;
        Assert.All( uploads, upload => Assert.Equal( BTCommandStatus.Successful, upload.commandStatus ) );
        BTCommandArgs uploaded = uploads[0];
        // An equal size, 706, shows the file was stored as it is; next.xml's "<next/>" likewise
        // gives 7.
        Assert.Equal( content.Length, uploaded.listFindAll[0].fileSize );
        Assert.Equal( 7, uploads[1].listFindAll[0].fileSize );
        // sendFile only gets an Ack back; the transmitted copy appears later in the terminal's
        // sent folder.
        Assert.Equal( BTCommandStatus.Ack, run( engine, () => engine.sendFile( uploaded.listFindAll[0].key, 1, 706 ) ).commandStatus );

        TerminalFixture.Until( () => File.Exists( Path.Combine( terminal.Sent, "big.xml" ) ) );
        Assert.Equal( content, File.ReadAllBytes( Path.Combine( terminal.Sent, "big.xml" ) ) );
        Assert.False( engine.uploadFile( "missing.xml", folder, "a", "b", 1 ) );
        Assert.Equal( "File doesn't exists.", engine.getLastError() );
        // 70000 bytes is over the 65535 limit, so the upload is refused before anything is sent.
        File.WriteAllBytes( Path.Combine( folder, "huge.xml" ), new byte[70000] );
        Assert.False( engine.uploadFile( "huge.xml", folder, "a", "b", 1 ) );
        Assert.Equal( "File is too big. Maximum size is 65535 bytes.", engine.getLastError() );

        // A unit without room refuses the upload; with no handler subscribed it still ends.
        string totalMemory = terminal.Terminal.Settings["TotalMemory"];
        // Zero free memory makes the terminal refuse; the call itself still returns true and the
        // refusal turns up only in getLastError. The setting is restored in finally because the
        // fixture's terminal is shared by every test in the class.
        terminal.Terminal.Settings["TotalMemory"] = "0";
        try
        {
            Assert.True( engine.uploadFile( "next.xml", folder, "a", "b", 1 ) );
            TerminalFixture.Until( () => engine.getLastError() == "Not enough memory space in RenleTro." );
        }
        finally
        {
            terminal.Terminal.Settings["TotalMemory"] = totalMemory;
        }
    }

    [Fact]
    public void findFile_and_downloadAndDecompressFile_fetch_an_inbox_entry()
    {
        byte[] content = Encoding.ASCII.GetBytes( "<Licence>" + new string( 'y', 500 ) + "</Licence>" );
        File.WriteAllBytes( Path.Combine( terminal.Inbox, "LICENCE.XML.lzma" ), CompressionUtil.CompressLZMA( content ) );
        string folder = Directory.CreateTempSubdirectory( "engine" ).FullName;

        // With only LICENCE.XML.lzma in the inbox, a search for entry 0 finds it and a search for
        // entry 1 gets NAck.
        BTCommandArgs found = run( engine, () => engine.findFile( 0, 1 ) );
        Assert.Equal( BTCommandStatus.Ack, found.commandStatus );
        FindFileResponse file = found.listFindAll[0];
        Assert.Equal( "LICENCE.XML.lzma", file.fileName );
        Assert.Equal( DirectoryType.Inbox, file.directoryID );
        Assert.Equal( BTCommandStatus.NAck, run( engine, () => engine.findFile( 1, 1 ) ).commandStatus );

        // The fileSize found in the search is passed on as the length to fetch; the LZMA data is
        // decompressed into LICENCE.XML.
        BTCommandArgs downloaded = run( engine, () => engine.downloadAndDecompressFile( file.key, "LICENCE.XML", folder, 1, file.fileSize ) );
        Assert.Equal( BTCommandStatus.Successful, downloaded.commandStatus );
        Assert.Equal( content, File.ReadAllBytes( Path.Combine( folder, "LICENCE.XML" ) ) );
        // Removing the entry keeps it out of later tests that share the inbox.
        File.Delete( Path.Combine( terminal.Inbox, "LICENCE.XML.lzma" ) );

        // Key 99 matches no entry, so the answer arrives as an Error event with the key error
        // text.
        Assert.Equal( BTCommandStatus.Error, run( engine, () => engine.downloadFile( 99, "NONE.XML", folder, 1, 10 ) ).commandStatus );
        Assert.Equal( "File key is wrong.", engine.getLastError() );
    }

    [Fact]
    public void A_locked_file_refuses_the_transfer_and_leaves_the_engine_free()
    {
        string folder = Directory.CreateTempSubdirectory( "engine" ).FullName;
        // FileShare.None keeps the file locked while both calls run. Each call must return false,
        // and the findFile afterwards shows the engine still accepts and answers a command.
        using( File.Open( Path.Combine( folder, "LOCKED.XML" ), FileMode.Create, FileAccess.ReadWrite, FileShare.None ) )
        {
            Assert.False( engine.downloadFile( 99, "LOCKED.XML", folder, 1, 10 ) );
            Assert.False( engine.compressAndUploadFile( "LOCKED.XML", folder, "a", "b", 1 ) );
        }
        run( engine, () => engine.findFile( 0, 1 ) );
    }

    [Fact]
    public void FRW_RESET_is_followed_by_the_reboot_notice()
    {
        TaskCompletionSource<FrwVersion> rebooted = new TaskCompletionSource<FrwVersion>();
        engine.ReceiveRebootReponse += version => rebooted.TrySetResult( version );
        // Sends the bare FRW_RESET frame; the reboot notice then arrives through
        // ReceiveRebootReponse rather than OnBTCommandReceive.
        Assert.True( engine.send( TLinkMessage.generateTLinkMessage( "FRW_RESET" ).generatePayloadWithoutMessage(), false ) );
        Assert.True( rebooted.Task.Wait( 10000 ) );
        Assert.Equal( new DateTime( 2024, 5, 1, 12, 30, 0 ), rebooted.Task.Result.RunningTime );
    }
}
