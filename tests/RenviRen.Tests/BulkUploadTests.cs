/*
 * Drives BulkUploadCatalogueService over a real temporary bulk upload folder while the user,
 * settings and resume repositories, the file sync service and the timer are Fake proxies that
 * record every call. Tests read back the CSV files the service writes and the arguments recorded
 * for calls such as SetCurrentCsv, AddModelToBeSynced and the resume repository's Add and Delete.
 * Resume runs in the handler StartAsync attaches to the timer's Elapsed event, which tests take
 * from the recorded add_Elapsed call and invoke by hand.
 */
using System.Globalization;
using System.IO.Abstractions;
using System.Reflection;
using System.Timers;
using Common.Configuration;
using CsvHelper;
using CsvHelper.Configuration;
using EvvoVex.Models;
using EvvoVex.Repositories;
using Microsoft.Extensions.Logging.Abstractions;
using RenviRen.Helpers;
using RenviRen.Services;
using RenviRen.Wrappers;
using Xunit;

namespace RenviRen.Tests;

/// <summary>
/// The CSV rules bulk upload rests on: the generated CSV and what carries over to the next one,
/// category checking, which rows are queued, and the resume after a restart.
/// </summary>
public class BulkUploadTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("bulk-").FullName;
    private readonly User _user = new() { Id = 7 };
    private readonly UserSettings _settings;
    private readonly List<BulkUploadResume> _resumeRows = new();
    private readonly Fake<IFileSyncService> _sync = Fake<IFileSyncService>.New();
    private readonly Fake<ITimerWrapper> _timer = Fake<ITimerWrapper>.New();
    private readonly Fake<IBulkUploadResumeRepository> _resume;
    private readonly BulkUploadCatalogueService _service;

    public BulkUploadTests()
    {
        _settings = new UserSettings { UserId = _user.Id, BulkUploadDirectory = _dir };
        // Returns the same _resumeRows list each time, so rows a test adds before the check runs
        // are what the service reads.
        _resume = Fake<IBulkUploadResumeRepository>.New((m, _) => m.Name == "GetBulkUploadResume" ? Task.FromResult(_resumeRows) : null);
        var users = Fake<IUserRepository>.New((m, _) => m.ReturnType == typeof(User) ? _user : null).Object;
        var fileSystem = new FileSystem();
        _service = new BulkUploadCatalogueService(NullLogger<BulkUploadCatalogueService>.Instance, null!, users,
            Fake<IFileSyncAnalyticsService>.New().Object, fileSystem, new FileHelpers(fileSystem),
            Fake<IUserSettingsRepository>.New((m, _) => m.ReturnType == typeof(UserSettings) ? _settings : null).Object,
            new SupportedFileTypeHelpers(new FeatureFlagConfigurationModel(), users, fileSystem),
            _sync.Object, _resume.Object, _timer.Object, null!);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void FirstCsvListsVisibleEntriesNamingOnlyTopLevelOnesBesideTheCategoryOptions()
    {
        Touch("cube.stl"); Touch("Car/body.stl"); Touch(".hidden.stl");

        // With no earlier CSV the first file is version 1; the returned name is relative to the
        // folder, with a leading separator.
        Assert.Equal($"{Path.DirectorySeparatorChar}GarrinexBulkUpload-v1.csv", _service.GenerateCsv(_settings));

        var lines = File.ReadAllLines(Path.Join(_dir, "GarrinexBulkUpload-v1.csv"));
        Assert.Equal("RelativeFilePath,FilePath0,FilePath1,ModelName,Description,Tags,Category,SecondaryCategory,,Category Options", lines[0]);
        // Rows run in ordinal order, so "Car" precedes "cube.stl"; the path is split across
        // FilePath0 and FilePath1, only top-level entries get a ModelName, and .hidden.stl is left
        // out.
        Assert.Equal(["Car,Car,,Car,,,,,,3D Printers/All", "Car/body.stl,Car,body.stl,,,,,,,3D Printers/Anker", "cube.stl,cube.stl,,cube.stl,,,,,,3D Printers/Anycubic"], lines[1..4]);
        Assert.Equal(103, lines.Length - 1); // one row per category option when there are fewer entries
    }

    [Fact]
    public void NextCsvFollowsTheHighestVersionAndCarriesValuesOverByRelativePath()
    {
        Touch("cube.stl"); Touch("new.stl"); Touch("Car/body.stl");
        // Versions compare as numbers: as text "v9" would sort above "v10", but 10 wins and the
        // next file is v11.
        WriteCsv(9, "cube.stl,cube.stl,Older,,,,");
        WriteCsv(10, "cube.stl,cube.stl,Cube One,Kept,red:small,Art/All,Art/Other", "Car/body.stl,Car,Body,,,,", "gone.stl,gone.stl,Gone,,,,");
        File.WriteAllText(Path.Join(_dir, "GarrinexBulkUpload-v10 - Copy.csv"), ""); // a copy is no version

        Assert.Equal($"{Path.DirectorySeparatorChar}GarrinexBulkUpload-v11.csv", _service.GenerateCsv(_settings));

        // Values come from v10 by RelativeFilePath: the nested Car/body.stl keeps Body, new.stl
        // gets its file name, and gone.stl, no longer on disk, is dropped; filtering on .stl
        // leaves out the Car folder row and the rows holding only a category option.
        Assert.Equal(["Car/body.stl|Body||||", "cube.stl|Cube One|Kept|red:small|Art/All|Art/Other", "new.stl|new.stl||||"],
            ReadCsv(11).Where(r => r.RelativeFilePath.EndsWith(".stl")).Select(r => string.Join('|', r.RelativeFilePath, r.ModelName, r.Description, r.Tags, r.Category, r.SecondaryCategory)));
    }

    /// <summary>
    /// "Art" alone is no category, and null gives null.
    /// </summary>
    [Theory]
    [InlineData("3d printers/BAMBU LAB", "3D Printers/Bambu Lab")]
    [InlineData("Art", null)]
    [InlineData(null, null)]
    public void CategoriesMatchIgnoringCaseAndComeBackInTheirOwnSpelling(string? category, string? expected) =>
        Assert.Equal(expected, _service.IsCategoryValid(category));

    [Fact]
    public async Task UploadQueuesNamedModelFilesAndFoldersThatExistAndStoresThemForResume()
    {
        var cube = Touch("cube.stl"); Touch("Car/body.stl"); Touch("unnamed.stl"); Touch("notes.txt"); Touch(".hidden.stl");
        var car = Path.Join(_dir, "Car");
        // Of six rows only cube.stl and the Car folder get queued: unnamed.stl has an empty name,
        // missing.stl no file, and notes.txt and .hidden.stl are passed over too.
        var records = new[] { ("cube.stl", "Cube"), ("Car", "Car"), ("unnamed.stl", ""), ("notes.txt", "Notes"), (".hidden.stl", "Hidden"), ("missing.stl", "Missing") }
            .Select(r => new BulkUploadCatalogueCsv { RelativeFilePath = r.Item1, ModelName = r.Item2 }).ToList();

        await _service.UploadAndCreateModel(records, _user, _settings);

        // The service keeps the caller's list itself, not a copy.
        Assert.Same(records, Assert.Single(_sync.Args("SetCurrentCsv"))[0]);
        Assert.Equal(Path.Join(_dir, "missing.stl"), records[^1].FilePath);
        Assert.Equal([cube, car], _sync.Args("AddModelToBeSynced").Select(a => a[0]));
        Assert.Equal([(7L, cube), (7L, car)], _resume.Args("Add").Select(a => (BulkUploadResume)a[0]!).Select(r => (r.UserId, r.FilePath)));
        Assert.Equal(2, Assert.Single(_sync.Args("SetBulkUploadModelCount"))[0]);
        Assert.Empty(_sync.Args("EnableUploadButton"));

        // Skip(2) keeps only rows that queue nothing, so this run enables the button itself.
        await _service.UploadAndCreateModel(records.Skip(2).ToList(), _user, _settings);
        Assert.Single(_sync.Args("EnableUploadButton")); // nothing queued, so nothing else enables it
    }

    [Fact]
    public async Task ResumeQueuesStoredRowsStillNamedInTheNewestCsvWithCleanedCategoriesAndDropsTheOthers()
    {
        var a = Touch("a.stl"); var b = Touch("b.stl"); var c = Touch("c.stl");
        var gone = Path.Join(_dir, "gone.stl");
        WriteCsv(1, "a.stl,a.stl,Older,,,,");
        // Expected: a is stored and named, so it is queued with categories respelled Art/Other and
        // Seasonal/Easter; b is stored but unnamed, so it is neither queued nor deleted; c is not
        // stored and loses both categories; gone is not in the CSV, so its stored row is deleted.
        WriteCsv(2, "a.stl,a.stl,A,,,art/other,seasonal/easter", "b.stl,b.stl,,,,,", "c.stl,c.stl,C,,,Not a category,Art/All");
        _resumeRows.AddRange(new[] { a, b, gone }.Select(p => new BulkUploadResume { UserId = _user.Id, FilePath = p }));

        await _service.StartAsync(default);
        ((ElapsedEventHandler)_timer.Args("add_Elapsed").Single()[0]!)(null, null!); // completes synchronously: every fake task is done

        var csv = (List<BulkUploadCatalogueCsv>)Assert.Single(_sync.Args("SetCurrentCsv"))[0]!;
        Assert.Equal([$"A|Art/Other|Seasonal/Easter|{a}", $"|||{b}", $"C|||{c}"], csv.Select(r => $"{r.ModelName}|{r.Category}|{r.SecondaryCategory}|{r.FilePath}"));
        Assert.Equal([gone], _resume.Args("Delete").Select(x => ((BulkUploadResume)x[0]!).FilePath));
        Assert.Equal([a], _sync.Args("AddModelToBeSynced").Select(x => x[0]));
        Assert.Equal(false, _timer.Args("set_Enabled").Last()[0]); // checked once per start
    }

    [Fact]
    public void ResumeCheckThatQueuesNothingEnablesTheUploadButtonAgainAndSkipsUnnumberedCsvs()
    {
        _service.StartAsync(default);
        var check = (ElapsedEventHandler)_timer.Args("add_Elapsed").Single()[0]!;
        // Each check that queues nothing enables the upload button again, giving two calls in all,
        // and the unnumbered vX file is passed over in favour of v1.
        check(null, null!); // no CSV
        File.WriteAllText(Path.Join(_dir, "GarrinexBulkUpload-vX.csv"), "");
        WriteCsv(1, "a.stl,a.stl,A,,,,");
        check(null, null!); // no rows to resume

        Assert.Single(_resume.Args("GetBulkUploadResume"));
        Assert.Equal(2, _sync.Args("EnableUploadButton").Count());
    }

    private string Touch(string relativePath)
    {
        var path = Path.Join(_dir, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "solid\n");
        return path;
    }

    private void WriteCsv(int version, params string[] rows) =>
        File.WriteAllLines(Path.Join(_dir, $"GarrinexBulkUpload-v{version}.csv"), ["RelativeFilePath,FilePath0,ModelName,Description,Tags,Category,SecondaryCategory", .. rows]);

    private List<BulkUploadCatalogueCsv> ReadCsv(int version)
    {
        using var reader = new StreamReader(Path.Join(_dir, $"GarrinexBulkUpload-v{version}.csv"));
        // Nulling both callbacks stops CsvHelper from throwing on headers or fields that do not
        // match the model, such as the missing FilePath1 of hand-written files.
        using var csv = new CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture) { HeaderValidated = null, MissingFieldFound = null });
        return csv.GetRecords<BulkUploadCatalogueCsv>().ToList();
    }

    /// <summary>
    /// Records every call made through T and answers it from the given function, else with the
    /// return type's default (a completed task for Task).
    /// </summary>
    public class Fake<T> : DispatchProxy where T : class
    {
        private readonly List<(string Method, object?[] Args)> _calls = new();
        private Func<MethodInfo, object?[], object?> _answer = (_, _) => null;

        public T Object => (T)(object)this;

        public static Fake<T> New(Func<MethodInfo, object?[], object?>? answer = null)
        {
            // DispatchProxy.Create builds a class deriving from Fake<T> that implements T, so one
            // object serves as both and Object can cast this.
            var fake = (Fake<T>)(object)Create<T, Fake<T>>();
            fake._answer = answer ?? fake._answer;
            return fake;
        }

        public IEnumerable<object?[]> Args(string method) => _calls.Where(c => c.Method == method).Select(c => c.Args).ToList();

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Property and event accessors arrive under their accessor method names, which is why
            // tests ask for set_Enabled or add_Elapsed.
            _calls.Add((method!.Name, args ?? []));
            var type = method.ReturnType;
            // Without an answer, a Task method gets a completed task, other value types their
            // default (void excluded, as it cannot be created), and reference types, Task<T>
            // included, null, so an async method needing a result must be answered.
            return _answer(method, args ?? [])
                ?? (type == typeof(Task) ? Task.CompletedTask : type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null);
        }
    }
}
