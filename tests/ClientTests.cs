using Shotbox.Net;

namespace Shotbox.Tests;

public class ClientTests
{
    private static readonly HttpClient Http = new();

    [Fact]
    public async Task ConnectionTestNamesUserAndSiteAndReportsAWrongKey()
    {
        var account = await new ShotboxClient(TestEnvironment.Settings()).GetAccountAsync();
        Assert.Equal(("anna", "Testbox"), (account.Username, account.SiteName));

        var error = await Assert.ThrowsAsync<UploadException>(() => new ShotboxClient(TestEnvironment.Settings("falsch")).GetAccountAsync());
        Assert.Equal("Ungültiger API-Schlüssel", error.Message);
    }

    [Fact]
    public async Task UploadReportsProgressAndServesTheSameBytes()
    {
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        var progress = new LastProgress();

        var result = await new ShotboxClient(TestEnvironment.Settings())
            .UploadAsync(new MemoryStream(png), "Bild vom Büro (1).png", progress: progress);

        Assert.Equal(1.0, progress.Value);
        Assert.Equal(png, await Http.GetByteArrayAsync(result.DirectUrl));
    }

    [Fact]
    public async Task UploadErrorsCarryReadableMessages()
    {
        var notConfigured = TestEnvironment.Settings(serverUrl: "");
        await Assert.ThrowsAsync<UploadException>(() => new ShotboxClient(notConfigured).UploadAsync(new MemoryStream([1]), "a.png"));

        var tooLarge = await Assert.ThrowsAsync<UploadException>(() => new ShotboxClient(TestEnvironment.Settings())
            .UploadAsync(new MemoryStream(new byte[TestEnvironment.MaxBytes + 1]), "gross.png"));
        Assert.Equal($"Die Datei ist größer als {TestEnvironment.MaxBytes} Bytes", tooLarge.Message);

        var noApi = TestEnvironment.Settings(serverUrl: TestEnvironment.Server.Value.BaseUrl + "ohne-api");
        var wrongAddress = await Assert.ThrowsAsync<UploadException>(() => new ShotboxClient(noApi).UploadAsync(new MemoryStream([1]), "a.png"));
        Assert.Equal("Die Serveradresse stimmt nicht", wrongAddress.Message);
    }

    [Fact]
    public async Task DeleteRemovesTheUploadAndRejectsAnUnknownId()
    {
        var client = new ShotboxClient(TestEnvironment.Settings());
        var result = await client.UploadAsync(new MemoryStream([1, 2]), "weg.png");

        await client.DeleteAsync(result.Id);

        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await Http.GetAsync(result.Url)).StatusCode);
        await Assert.ThrowsAsync<UploadException>(() => client.DeleteAsync(result.Id));
    }

    /// <summary>Records synchronously; Progress&lt;T&gt; would post to the thread pool.</summary>
    private sealed class LastProgress : IProgress<double>
    {
        public double Value { get; private set; }

        public void Report(double value) => Value = value;
    }
}
