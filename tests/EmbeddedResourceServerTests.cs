using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace AlteVex.Tests;

public class EmbeddedResourceServerTests
{
    [Fact]
    public async Task ServesDataFolderFilesAndEmbeddedBridge()
    {
        var parent = Directory.CreateTempSubdirectory("altevex-server-").FullName;
        var root = Path.Combine(parent, "data");
        Directory.CreateDirectory(Path.Combine(root, "css"));
        File.WriteAllText(Path.Combine(root, "index.html"), "<h1>home</h1>");
        File.WriteAllText(Path.Combine(root, "css", "app.css"), "body{}");
        File.WriteAllText(Path.Combine(parent, "secret.txt"), "secret");

        var server = new EmbeddedResourceServer("");
        server.SetLocalFileRootPath(root);
        var bridgeServer = new EmbeddedResourceServer("AlteVex.");
        using var client = new HttpClient();
        try
        {
            var baseUrl = await server.StartAsync();
            Assert.Matches("^http://localhost:\\d+/$", baseUrl);

            var index = await client.GetAsync(baseUrl + "index.html");
            Assert.Equal(HttpStatusCode.OK, index.StatusCode);
            Assert.Equal("<h1>home</h1>", await index.Content.ReadAsStringAsync());
            Assert.Equal("text/html", index.Content.Headers.ContentType!.MediaType);
            Assert.Equal("<h1>home</h1>", await client.GetStringAsync(baseUrl));

            var css = await client.GetAsync(baseUrl + "css/app.css");
            Assert.Equal("body{}", await css.Content.ReadAsStringAsync());
            Assert.Equal("text/css", css.Content.Headers.ContentType!.MediaType);

            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(baseUrl + "missing.js")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(baseUrl + "..%2Fsecret.txt")).StatusCode);

            var bridgeUrl = await bridgeServer.StartAsync();
            var bridge = await client.GetAsync(bridgeUrl + "TizenApiBridge.js");
            Assert.Equal(HttpStatusCode.OK, bridge.StatusCode);
            Assert.Equal("application/javascript", bridge.Content.Headers.ContentType!.MediaType);
            Assert.Contains("tizen_api_call", await bridge.Content.ReadAsStringAsync());
        }
        finally
        {
            server.Stop();
            bridgeServer.Stop();
            Directory.Delete(parent, true);
        }
    }
}
