/*
 * Both services are run against the same wiring. A LiteDB file sits in a per-instance temp folder
 * that Dispose deletes recursively, and every HTTP client uses one StubHttp that records all
 * requests. The send-logs test builds a log folder, lets the stub answer the feature flag and
 * upload-URL calls, and reads the chosen files back from the recorded PUTs. The restart test calls
 * the private DailyRestart by reflection and checks that no restart date was stored.
 */
using System.IO.Abstractions;
using System.Reflection;
using Common.Configuration;
using EvvoVex;
using EvvoVex.Repositories;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using RenviRen.Helpers;
using RenviRen.Services;
using RenviRen.Wrappers;
using TortaRia.FileUpload;
using TortaRia.SyncUserInformation;
using TortaRia.System;
using Xunit;

namespace RenviRen.Tests;

/// <summary>
/// The rules the send-logs and daily-restart services rest on, run through the services' own
/// methods with real repositories on a temporary LiteDB file and the real clients over StubHttp.
/// </summary>
public class ServicesTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("services-tests-").FullName;
    /// <summary>
    /// The stub answers every request, so this host is never contacted. The send-logs switch
    /// matches paths under /api/, so UrlBase must keep that path.
    /// </summary>
    private readonly ApiConfigurationModel _api = new() { UrlBase = "http://127.0.0.1:9/api/", EventsUrl = "http://127.0.0.1:9/events" };
    private readonly ConnectionFactory _db;
    private readonly UserRepository _users;

    public ServicesTests()
    {
        _db = new ConnectionFactory(NullLogger<ConnectionFactory>.Instance, new DatabaseConfiguration { DatabaseFileFullPath = Path.Join(_root, "test.db") });
        _users = new UserRepository(_db, NullLogger<UserRepository>.Instance);
    }

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task SendLogsTakesTheFiveNewestByNameOfTheNonEmptyDailyLogsAtTheTopOfTheLogFolder()
    {
        var logs = Directory.CreateDirectory(Path.Join(_root, "logs")).FullName;
        // Day 6 is written empty, so it must be skipped.
        for (var day = 1; day <= 7; day++) File.WriteAllText(Path.Join(logs, $"log2024010{day}.txt"), day == 6 ? "" : $"day {day}");
        // Day 1 gets the newest write time yet is still dropped as the sixth by name (07, 05, 04,
        // 03, 02 are kept), showing the order ignores timestamps.
        File.SetLastWriteTime(Path.Join(logs, "log20240101.txt"), DateTime.Now.AddDays(1));
        // Each name misses the pattern by lacking a date, having seven or nine digits, a .gz
        // suffix, another stem, or a subfolder.
        foreach (var other in new[] { "log.txt", "log2024010.txt", "log202401099.txt", "notes.txt", "log20240108.txt.gz", "sub/log20240109.txt" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Join(logs, other))!);
            File.WriteAllText(Path.Join(logs, other), "other");
        }
        // Each signed URL ends in the requested file name, so PUT targets identify the uploaded
        // file.
        var http = new StubHttp((request, body) => request.RequestUri!.AbsolutePath switch
        {
            "/api/system/sync-send-logs-enabled" => new { enabled = true },
            "/api/system/sync-logs-upload-urls" => JObject.Parse(body)["fileNames"]!.Select(f => new { fileName = f, newFileName = f, signedUrl = $"http://127.0.0.1:9/storage/logs/{f}" }),
            _ => null,
        });
        var fileSystem = new FileSystem();
        using var service = new SendLogsService(NullLogger<SavedModelsDownloadService>.Instance, _users, new TimerWrapper(), fileSystem,
            new SendLogsDateRepository(_db, NullLogger<UserRepository>.Instance), Analytics(http), new LogDirectoryConfigurationModel { LogDirectory = logs },
            new DeviceIdConfigurationModel { DeviceId = "device" }, new SendLogsClient(http, NullLogger<SyncUserInformationClient>.Instance, _api),
            new FileHelpers(fileSystem), new SupportedFileTypeHelpers(new FeatureFlagConfigurationModel(), _users, fileSystem),
            new FileUploadClient(http, NullLogger<FileUploadClient>.Instance, _api));

        // The assertions assume the upload finishes before StartAsync returns.
        await service.StartAsync(CancellationToken.None);

        // Analytics events share this stub, so only PUTs are counted as uploads.
        var uploads = http.Requests.Where(r => r.Method == HttpMethod.Put).ToList();
        Assert.Equal(["log20240107.txt", "log20240105.txt", "log20240104.txt", "log20240103.txt", "log20240102.txt"], uploads.Select(r => r.Uri.Segments[^1]));
        Assert.Equal("day 7", uploads[0].Body);
    }

    [Fact]
    public async Task RestartCheckOutsideTheWindowDoesNothing()
    {
        // The window (03:50-04:00) is checked against the machine's clock; inside it this test has
        // nothing to show (the end-to-end test runs the restart there).
        var now = DateTime.Now.TimeOfDay;
        // A minute of margin on each side keeps a slow run from crossing into the window.
        if (now > new TimeSpan(3, 49, 0) && now < new TimeSpan(4, 1, 0)) return;
        var http = new StubHttp((_, _) => null);
        var dates = new DailyRestartDateRepository(_db, NullLogger<UserRepository>.Instance);
        using var service = new DailyRestartService(NullLogger<DailyRestartService>.Instance, _users, new TimerWrapper(), dates, Analytics(http),
            new LogDirectoryConfigurationModel(), new IdleFileSyncService());

        // GetMethod by name returns null if the method is renamed, and the null-forgiving call
        // then throws.
        await (Task)typeof(DailyRestartService).GetMethod("DailyRestart", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(service, null)!;

        Assert.Null(dates.GetDate());
    }

    private FileSyncAnalyticsService Analytics(StubHttp http) => new(NullLogger<FileSyncAnalyticsService>.Instance,
        new EventsClient(http, NullLogger<EventsClient>.Instance, _api, _users, new DeviceIdConfigurationModel { DeviceId = "device" }));
}
