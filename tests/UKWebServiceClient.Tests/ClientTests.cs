using Jalravex.UKWebServiceClient;
using Xunit;

public class ClientTests : IClassFixture<ECatchServiceFixture>
{
    private readonly string url;
    private readonly IClient client = new Client();

    public ClientTests( ECatchServiceFixture service )
    {
        url = service.Url;
    }

    [Fact]
    public void SendFile_delivers_the_request_to_the_service()
    {
        // On failure, the client's log becomes the assertion message.
        Assert.True( client.SendFile( url, "GBR-1", "Landing", "REQ-1", "<Landing/>" ), client.GetLogging() );
        Assert.Contains( "REQ-1", client.ReceiveFile( url, "GBR-1" ) );
    }

    [Fact]
    public void SendFile_without_a_vessel_fails_with_the_service_error_logged_once()
    {
        Assert.False( client.SendFile( url, "", "Landing", "REQ-2", "<Landing/>" ) );
        Assert.Equal( "Request refused: no vessel id.", client.GetLogging() );
        // GetLogging returns the logged text once, and the second read finds it empty.
        Assert.Equal( "", client.GetLogging() );
    }

    [Fact]
    public void ReceiveFile_returns_one_response_per_call_oldest_first()
    {
        Assert.True( client.SendFile( url, "GBR-3", "Landing", "REQ-A", "<Landing/>" ), client.GetLogging() );
        Assert.True( client.SendFile( url, "GBR-3", "Landing", "REQ-B", "<Landing/>" ), client.GetLogging() );
        Assert.Contains( "REQ-A", client.ReceiveFile( url, "GBR-3" ) );
        Assert.Contains( "REQ-B", client.ReceiveFile( url, "GBR-3" ) );
        // After both queued responses, in the order they were sent, ReceiveFile returns an empty
        // string.
        Assert.Equal( "", client.ReceiveFile( url, "GBR-3" ) );
    }

    [Fact]
    public void ReceiveFile_from_where_nothing_listens_returns_empty_and_logs_why()
    {
        // Nothing listens on port 1, so the call fails, returns empty and leaves the reason in the
        // log.
        Assert.Equal( "", client.ReceiveFile( "https://localhost:1/CommService.svc", "GBR-4" ) );
        Assert.NotEqual( "", client.GetLogging() );
    }
}
