using System.IO.Abstractions;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Web;
using Common.Configuration;
using Common.EventChannels;
using EvvoVex;
using EvvoVex.Models;
using EvvoVex.Repositories;
using Microsoft.Extensions.Logging.Abstractions;
using RenviRen.Services;
using RenviRen.Wrappers;
using TortaRia.SavedModels;
using TortaRia.System;
using Xunit;

namespace RenviRen.Tests;

/// <summary>
/// The naming and extraction rules of a saved-model download pass, run through the service's own
/// pass with real repositories on a temporary LiteDB file and the real clients over StubHttp.
/// </summary>
public class DownloadTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("download-tests-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task EachSavedModelIsSavedOnceUnderItsDecodedNameOrExtractedIntoAFolderInsideDownloads()
    {
        var downloads = Directory.CreateDirectory(Path.Join(_root, "Downloads")).FullName;
        File.WriteAllText(Path.Join(downloads, "bracket.stl"), "mine");
        File.WriteAllText(Path.Join(downloads, "bracket (1).stl"), "mine too");
        Directory.CreateDirectory(Path.Join(downloads, "kit"));
        var zip = Zip(("clamp.stl", "solid clamp"), ("docs/README.txt", "read me"));
        var models = new (long Id, string Identifier, string File)[]
        {
            (11, "my.part%2Fv2", "a.stl?name=a.zip"), (12, "bracket", "b.stl"), (13, "clamp%20kit.v2", "c.zip"), (14, "kit", "d.zip"), (15, "..", "e.zip"),
        };
        var http = new StubHttp((request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/api/saved-models" => new
            {
                savedModels = models.Where(m => m.Id > long.Parse(HttpUtility.ParseQueryString(request.RequestUri.Query)["startingId"]!)).Select(m => new
                {
                    id = m.Id, modelId = 5000 + m.Id, versionSha = "sha", identifier = m.Identifier, downloadUrl = $"http://127.0.0.1:9/storage/saved/{m.File}",
                }),
            },
            // Storage refuses a request that brings the API's bearer besides the signed address.
            var p when p.StartsWith("/storage/") && request.Headers.Authorization != null => HttpStatusCode.BadRequest,
            var p when p.StartsWith("/storage/saved/") => p.EndsWith(".zip") ? zip : "solid"u8.ToArray(),
            "/api/saved-models/5012/record-download" => HttpStatusCode.InternalServerError,
            _ => null,
        });
        var db = new ConnectionFactory(NullLogger<ConnectionFactory>.Instance, new DatabaseConfiguration { DatabaseFileFullPath = Path.Join(_root, "test.db") });
        var users = new UserRepository(db, NullLogger<UserRepository>.Instance);
        var user = new User { Id = 101, ApiToken = "token" };
        users.SetCurrentUser(user);
        var settings = new UserSettingsRepository(db, NullLogger<UserRepository>.Instance, new UserSettingsEventChannel(NullLogger<UserSettingsEventChannel>.Instance));
        settings.SaveUserSettings(new UserSettings { UserId = 101, DownloadsDirectory = downloads });
        var requests = new DownloadModelRequestsRepository(db, NullLogger<DownloadModelRequestsRepository>.Instance);
        var api = new ApiConfigurationModel { UrlBase = "http://127.0.0.1:9/api/", EventsUrl = "http://127.0.0.1:9/events" };
        var analytics = new FileSyncAnalyticsService(NullLogger<FileSyncAnalyticsService>.Instance,
            new EventsClient(http, NullLogger<EventsClient>.Instance, api, users, new DeviceIdConfigurationModel { DeviceId = "device" }));
        using var service = new SavedModelsDownloadService(NullLogger<SavedModelsDownloadService>.Instance, users, new TimerWrapper(), new FileSystem(), settings,
            new SavedModelsClient(http, NullLogger<SavedModelsClient>.Instance, api), requests, new ZipFileWrapper(), new DownloadSavedModelsConfigurationModel(), analytics);

        await Pass(service);

        // Dots and separators of a plain file's name become "-" and the extension comes from the
        // address without its query; a zip is extracted into a folder named with its dots kept;
        // taken names get the first free " (n)"; ".." would leave the downloads folder, so it fails.
        // A saved model whose success the service fails to take is still saved once.
        string[] expected = ["bracket (1).stl", "bracket (2).stl", "bracket.stl", "clamp kit.v2", "kit", "kit (1)", "my-part-v2.stl"];
        Assert.Equal(expected, Directory.GetFileSystemEntries(downloads).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.Equal("solid", File.ReadAllText(Path.Join(downloads, "bracket (2).stl")));
        Assert.Equal("read me", File.ReadAllText(Path.Join(downloads, "clamp kit.v2", "docs", "README.txt")));
        Assert.True(File.Exists(Path.Join(downloads, "kit (1)", "clamp.stl")));
        Assert.False(File.Exists(Path.Join(Path.GetTempPath(), "clamp kit-v2")));
        Assert.Equal(3, http.Requests.Count(r => r.Uri.AbsolutePath.EndsWith("/e.zip")));
        Assert.Equal([5011, 5012, 5013, 5014], http.Requests.Where(r => r.Uri.AbsolutePath.EndsWith("/record-download")).Select(r => long.Parse(r.Uri.Segments[^2].TrimEnd('/'))));
        // Failed or not, every handled request is recorded, so the next pass asks only for later ones.
        Assert.Equal(15, requests.GetLastHandledRequestId(user));
        await Pass(service);
        Assert.EndsWith("startingId=15", http.Requests.Last(r => r.Uri.AbsolutePath == "/api/saved-models").Uri.Query);
        Assert.Equal(expected.Length, Directory.GetFileSystemEntries(downloads).Length);
    }

    private static Task Pass(SavedModelsDownloadService service) =>
        (Task)typeof(SavedModelsDownloadService).GetMethod("ProcessDownloadQueue", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(service, null)!;

    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var (name, text) in entries)
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(text);
            }
        }
        return stream.ToArray();
    }
}
