using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace AlteVex.Tests;

public class TizenApiHandlerTests : IDisposable
{
    private readonly TizenApiHandler _handler = new TizenApiHandler(null!);
    private readonly string _folder = "test-" + Guid.NewGuid().ToString("N");

    public void Dispose()
    {
        _handler.Dispose();
        var path = Path.Combine(_handler.GetDocumentsPath(), _folder);
        if (Directory.Exists(path))
        {
            Directory.Delete(path, true);
        }
    }

    private async Task<JsonElement> Call(string api, params object[] parameters)
    {
        var request = JsonSerializer.Serialize(new { api, @params = parameters, callId = "c1" });
        return JsonDocument.Parse(await _handler.HandleApiCall(request)).RootElement;
    }

    private async Task<JsonElement> Result(string api, params object[] parameters)
    {
        var response = await Call(api, parameters);
        Assert.True(response.GetProperty("success").GetBoolean(), response.ToString());
        return response.GetProperty("result");
    }

    private async Task AssertFails(string api, params object[] parameters)
    {
        var response = await Call(api, parameters);
        Assert.False(response.GetProperty("success").GetBoolean());
        Assert.False(string.IsNullOrEmpty(response.GetProperty("error").GetString()));
    }

    [Fact]
    public async Task DuidIsTheSameFromEveryHandler()
    {
        var duid = (await Result("tizen.tvinfo.getDuid")).GetString()!;
        Assert.Matches("^[0-9a-f]{32}$", duid);
        var other = new TizenApiHandler(null!);
        var response = JsonDocument.Parse(await other.HandleApiCall("{\"api\":\"tizen.tvinfo.getDuid\",\"params\":[],\"callId\":\"c2\"}")).RootElement;
        Assert.Equal(duid, response.GetProperty("result").GetString());
    }

    [Fact]
    public async Task SystemInfoGivesStorageAndLocale()
    {
        var storage = await Result("tizen.systeminfo.getPropertyValue", "STORAGE");
        Assert.True(storage.GetProperty("storage")[0].GetProperty("Capacity").GetInt64() > 0);
        var locale = await Result("tizen.systeminfo.getPropertyValue", "LOCALE");
        Assert.Equal("en", locale.GetProperty("language").GetString());
        await AssertFails("tizen.systeminfo.getPropertyValue", "BATTERY");
    }

    [Fact]
    public async Task FileSystemWorksInsideTheDataFolder()
    {
        var dir = _folder;
        Assert.True((await Result("tizen.filesystem.createDirectory", dir + "/sub/deep", true)).GetBoolean());
        var created = await Result("tizen.directory.createFile", dir, "a.txt");
        Assert.Equal(dir + "/a.txt", created.GetProperty("fullPath").GetString());
        Assert.True(created.GetProperty("isFile").GetBoolean());

        var listed = (await Result("tizen.directory.listFiles", dir)).EnumerateArray().ToList();
        var file = Assert.Single(listed, e => e.GetProperty("isFile").GetBoolean());
        var folder = Assert.Single(listed, e => e.GetProperty("isDirectory").GetBoolean());
        Assert.Equal("a.txt", file.GetProperty("name").GetString());
        Assert.Equal(0, file.GetProperty("fileSize").GetInt64());
        Assert.True(file.TryGetProperty("modified", out _));
        Assert.Equal(dir + "/sub", folder.GetProperty("fullPath").GetString());
        Assert.False(folder.GetProperty("isFile").GetBoolean());

        var resolvedFile = await Result("tizen.filesystem.resolve", "/" + dir + "/a.txt");
        Assert.Equal("a.txt", resolvedFile.GetProperty("name").GetString());
        Assert.Equal(0, resolvedFile.GetProperty("fileSize").GetInt64());
        Assert.True((await Result("tizen.filesystem.resolve", dir + "/sub")).GetProperty("isDirectory").GetBoolean());

        await Result("tizen.filesystem.rename", dir + "/a.txt", "b.txt");
        await AssertFails("tizen.filesystem.resolve", dir + "/a.txt");
        await Result("tizen.filesystem.moveFile", dir + "/b.txt", dir + "/sub", false);
        Assert.Equal("b.txt", (await Result("tizen.filesystem.resolve", dir + "/sub/b.txt")).GetProperty("name").GetString());

        await Result("tizen.directory.createFile", dir, "b.txt");
        await AssertFails("tizen.filesystem.moveFile", dir + "/b.txt", dir + "/sub", false);
        await Result("tizen.filesystem.deleteFile", dir + "/b.txt");
        await AssertFails("tizen.filesystem.resolve", dir + "/b.txt");

        await Result("tizen.filesystem.deleteDirectory", dir + "/sub");
        await AssertFails("tizen.filesystem.resolve", dir + "/sub");
        await AssertFails("tizen.filesystem.resolve", "../outside");
        await AssertFails("tizen.directory.createFile", dir, "../../escape.txt");
    }

    [Fact]
    public async Task StreamsWriteAppendAndRead()
    {
        await Result("tizen.filesystem.createDirectory", _folder, false);
        var path = _folder + "/data.txt";
        var writer = (await Result("tizen.file.openStream", path, "w")).GetProperty("streamId").GetString()!;
        await Result("tizen.stream.write", writer, "héllo ");
        await Result("tizen.stream.writeBytes", writer, new[] { 65, 66 });
        await Result("tizen.stream.close", writer);
        await AssertFails("tizen.stream.write", writer, "late");

        var appender = (await Result("tizen.file.openStream", path, "a")).GetProperty("streamId").GetString()!;
        await Result("tizen.stream.write", appender, "!");
        await Result("tizen.stream.close", appender);

        var reader = (await Result("tizen.file.openStream", path, "r")).GetProperty("streamId").GetString()!;
        Assert.Equal("héllo AB!", (await Result("tizen.stream.read", reader, 100)).GetString());
        await AssertFails("tizen.file.openStream", path, "x");

        var binaryPath = _folder + "/data.bin";
        var binaryWriter = (await Result("tizen.file.openStream", binaryPath, "w")).GetProperty("streamId").GetString()!;
        await Result("tizen.stream.writeBytes", binaryWriter, new[] { 0x89, 0xFF, 0x00 });
        await Result("tizen.stream.close", binaryWriter);
        var binaryReader = (await Result("tizen.file.openStream", binaryPath, "r")).GetProperty("streamId").GetString()!;
        Assert.Equal("if8A", (await Result("tizen.stream.read", binaryReader, 100)).GetString());

        await AssertFails("tizen.file.openStream", path, "w");
        _handler.Dispose();
        await AssertFails("tizen.stream.read", reader, 1);
        await Result("tizen.file.openStream", path, "w");
    }

    [Fact]
    public async Task UnknownApiFailsWithItsCallId()
    {
        var response = await Call("tizen.alarm.add");
        Assert.False(response.GetProperty("success").GetBoolean());
        Assert.Equal("c1", response.GetProperty("callId").GetString());
        Assert.Contains("tizen.alarm.add", response.GetProperty("error").GetString());
    }
}
