/*
 * Exercises the folder-sync rules over the real file system in a temporary folder holding private
 * and public sync folders, with real synced-model and collection repositories on a database file
 * there. The user and settings repositories are swapped for Users and Settings, which hand back
 * fixed objects and throw on any write. CollectionsHelpers is called directly; two private
 * FileSyncService methods are reached by reflection, one on an object whose constructor never ran,
 * the other on a service whose upload client talks to StubHttp.
 */
using System.IO.Abstractions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Common.Configuration;
using Common.EventChannels;
using EvvoVex;
using EvvoVex.Models;
using EvvoVex.Repositories;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using RenviRen.Helpers;
using RenviRen.Models;
using RenviRen.Services;
using TortaRia.FileUpload;
using TortaRia.FileUpload.ResponseModels;
using Xunit;
using User = EvvoVex.Models.User;

namespace RenviRen.Tests;

/// <summary>
/// The rules folder sync rests on: which model a changed path belongs to, which files are
/// supported and as what, and how a local part compares with the server's part.
/// </summary>
public class FileSyncTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("filesync-").FullName;
    private readonly FileSystem _fileSystem = new();
    private readonly ConnectionFactory _db;
    private readonly SyncedModelsRepository _models;
    private readonly SyncedModelCollectionsRepository _collections;
    private readonly CollectionsHelpers _helpers;
    private string Private => Path.Combine(_root, "private");
    private string Public => Path.Combine(_root, "public");

    public FileSyncTests()
    {
        // The connection is kept in _db as well, for the change repository the last test builds.
        var db = _db = new ConnectionFactory(NullLogger<ConnectionFactory>.Instance, new DatabaseConfiguration { DatabaseFileFullPath = Path.Combine(_root, "test.db") });
        _models = new SyncedModelsRepository(db, NullLogger<SyncedModelsRepository>.Instance);
        _collections = new SyncedModelCollectionsRepository(db, new SyncedFileDirectoryEventChannel(NullLogger<SyncedFileDirectoryEventChannel>.Instance), NullLogger<SyncedModelsRepository>.Instance);
        var user = new User { Id = 1, ApiToken = "token" };
        var settings = new UserSettings { UserId = 1, PrivateSyncDirectory = Private, PublicSyncDirectory = Public };
        _helpers = new CollectionsHelpers(_fileSystem, new FileHelpers(_fileSystem), Types(user), new Users(user), new Settings(settings), _models, _collections);
    }

    public void Dispose() => Directory.Delete(_root, true);

    private string Write(params string[] relativePath)
    {
        // Parts are joined under _root and parent folders created, so a test can lay out any tree
        // in one call.
        var path = Path.Combine(_root, Path.Combine(relativePath));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "x");
        return path;
    }

    /// <summary>
    /// Each call builds a fresh helper, so a test can vary the user and the blend flag per
    /// assertion.
    /// </summary>
    private SupportedFileTypeHelpers Types(User user, bool blendSupport = false) =>
        new(new FeatureFlagConfigurationModel { BlendSupport = blendSupport }, new Users(user), _fileSystem);

    [Fact]
    public void AFileAtTheRootOfASyncFolderIsItsOwnModelOfThatFolder()
    {
        var cube = _helpers.GetModelTypeAndPathInformationFromFileOrDirectoryPath(Write("private", "cube.stl"));
        var ball = _helpers.GetModelTypeAndPathInformationFromFileOrDirectoryPath(Write("public", "ball.obj"));

        // A file at the root of either folder is its own model path; IsPublic follows which folder
        // holds it.
        Assert.Equal((Path.Combine(Private, "cube.stl"), false, false, false), (cube.ModelFileSystemEntityPath, cube.IsModelPathADirectory, cube.IsCollectionModel, cube.IsPublic));
        Assert.Equal((Path.Combine(Public, "ball.obj"), false, false, true), (ball.ModelFileSystemEntityPath, ball.IsModelPathADirectory, ball.IsCollectionModel, ball.IsPublic));
    }

    [Fact]
    public void AFolderIsOneModelThatIsACollectionOnlyWithSeveralGeometryFilesOrUnderMyCollections()
    {
        Write("private", "robot", "arm.stl");
        // robot ends up with two geometry files, arm.stl and sub/body.stl, so it is a collection
        // whose model path is the top folder under Private, not sub.
        var robot = _helpers.GetModelTypeAndPathInformationFromFileOrDirectoryPath(Write("private", "robot", "sub", "body.stl"));
        Write("private", "gear", "gear.stl");
        // gear holds one geometry file and an image, so it is a folder model but not a collection.
        var gear = _helpers.GetModelTypeAndPathInformationFromFileOrDirectoryPath(Write("private", "gear", "gear.png"));
        // A single file under MyCollections still makes set1 a collection, and the model is set1,
        // not MyCollections.
        var set = _helpers.GetModelTypeAndPathInformationFromFileOrDirectoryPath(Write("private", "MyCollections", "set1", "a.stl"));

        Assert.Equal((Path.Combine(Private, "robot"), true, true), (robot.ModelFileSystemEntityPath, robot.IsModelPathADirectory, robot.IsCollectionModel));
        Assert.Equal((Path.Combine(Private, "gear"), true, false), (gear.ModelFileSystemEntityPath, gear.IsModelPathADirectory, gear.IsCollectionModel));
        Assert.Equal((Path.Combine(Private, "MyCollections", "set1"), true, true), (set.ModelFileSystemEntityPath, set.IsModelPathADirectory, set.IsCollectionModel));
    }

    [Fact]
    public void ASyncedModelOrCollectionGivesItsModelId()
    {
        var cube = Write("private", "cube.stl");
        Write("private", "robot", "arm.stl");
        _models.Upsert(new SyncedModel { ModelId = 8, Path = cube, Hash = "h" });
        _collections.Upsert(new SyncedModelCollection { ModelId = 7, Path = Path.Combine(Private, "robot"), IsPublic = false });

        var single = _helpers.GetModelTypeAndPathInformationFromFileOrDirectoryPath(cube);
        // body.stl is not stored itself; it gets the collection's id because the stored robot
        // folder holds it, while cube is found by its own path.
        var collection = _helpers.GetModelTypeAndPathInformationFromFileOrDirectoryPath(Write("private", "robot", "body.stl"));

        Assert.Equal((8L, false), (single.ExistingModelId, single.IsExistingModelACollection));
        Assert.Equal((7L, true, true), (collection.ExistingModelId, collection.IsExistingModelACollection, collection.IsCollectionModel));
    }

    /// <summary>
    /// The extension is matched regardless of case, and without blend support .blend counts only as
    /// reference.
    /// </summary>
    [Theory]
    [InlineData("part.STL", FileType.Geo)]
    [InlineData("photo.jpeg", FileType.Image)]
    [InlineData("notes.pdf", FileType.Reference)]
    [InlineData("scene.blend", FileType.Reference)]
    [InlineData("data.xyz", FileType.Unsupported)]
    public void AFileTypeComesFromItsExtension(string file, FileType expected)
    {
        Assert.Equal(expected, Types(new User()).GetFileType(Write(file)));
    }

    [Fact]
    public void BlendSupportMakesBlendGeometryAndAPaidAccountTakesAnyFileAsReference()
    {
        var data = Write("data.xyz");

        Assert.Equal(FileType.Geo, Types(new User(), blendSupport: true).GetFileType(Write("scene.blend")));
        // An unknown extension is refused for a plain user but taken, as Reference, once
        // IsStripeAccountFullySetup is set.
        Assert.False(Types(new User()).IsFileTypeSupported(data));
        Assert.True(Types(new User { IsStripeAccountFullySetup = true }).IsFileTypeSupported(data));
        Assert.Equal(FileType.Reference, Types(new User { IsStripeAccountFullySetup = true }).GetFileType(data));
    }

    [Fact]
    public void ALocalPartIsComparedWithTheServerPartOfTheSameNameBySize()
    {
        // No constructor runs, so every field is left default; only _fileSystem is set, the one
        // field this comparison is expected to need.
        var service = (FileSyncService)RuntimeHelpers.GetUninitializedObject(typeof(FileSyncService));
        typeof(FileSyncService).GetField("_fileSystem", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(service, _fileSystem);
        var compare = typeof(FileSyncService).GetMethod("GetComparativePartStatus", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var arm = new GetModelParts { Filename = "uploads/models/s/arm.stl", OriginalFileName = "arm.stl", PartIdentifier = "arm-id", Size = 3 };
        // arm.stl sits inside top.stl's Parts, so finding it means the search goes into nested
        // parts.
        var model = new GetModelResponseModel { Parts = [new GetModelParts { Filename = "uploads/models/s/top.stl", OriginalFileName = "top.stl", PartIdentifier = "top-id", Size = 9, Parts = [arm] }] };
        // The local size is the length of Contents, compared with the server part's Size.
        ComparitivePartStatus Compare(string path, int size) =>
            (ComparitivePartStatus)compare.Invoke(service, [model, new FileToSync { FilePath = path, Contents = new byte[size] }])!;

        // Sizes 3 and 3 give NoChange, 4 against 3 gives Changed, both with arm-id; leg.stl has no
        // server part, so it is Added with an empty identifier.
        Assert.Equal(("arm-id", PartEventType.NoChange), (Compare("/sync/robot/arm.stl", 3).PartIdentifier, Compare("/sync/robot/arm.stl", 3).EventType));
        Assert.Equal(("arm-id", PartEventType.Changed), (Compare("/sync/robot/arm.stl", 4).PartIdentifier, Compare("/sync/robot/arm.stl", 4).EventType));
        Assert.Equal((string.Empty, PartEventType.Added), (Compare("/sync/robot/leg.stl", 3).PartIdentifier, Compare("/sync/robot/leg.stl", 3).EventType));
    }

    [Fact]
    public async Task ABulkRowSetsTheDetailsAServerModelLacksAndAnEmptyTagsCellKeepsTheServerTags()
    {
        var cube = Write("bulk", "cube.stl");
        var user = new User { Id = 1, ApiToken = "token" };
        // Only history requests get a body: a one-entry array.
        var http = new StubHttp((request, _) => request.RequestUri!.AbsolutePath.EndsWith("/history") ? new[] { new GetModelHistoryEntry() } : null);
        // Only what updating a model with unchanged parts uses is given; the rest stays null.
        var service = new FileSyncService(NullLogger<FileSyncService>.Instance,
            new FileUploadClient(http, NullLogger<FileUploadClient>.Instance, new ApiConfigurationModel { UrlBase = "http://127.0.0.1:9/api/" }),
            new Users(user), null!, _models, _collections, new FileSyncConfigurationModel(), new FeatureFlagConfigurationModel(), null!,
            new ChangedFilesRepository(_db, NullLogger<ChangedFilesRepository>.Instance), null!, null!, null!, null!, _fileSystem, new FileHelpers(_fileSystem),
            new Settings(new UserSettings { UserId = 1, BulkUploadDirectory = Path.Combine(_root, "bulk") }), Types(user), _helpers, null!, null!);
        // The CSV row gives cube a name, description and category, but its Tags cell is empty.
        service.SetCurrentCsv([new BulkUploadCatalogueCsv { FilePath = cube, ModelName = "Cube", Description = "A cube", Category = "Art/Other", Tags = "" }]);
        // The server model has only its file name as name, a tag "kept", and one part of size 1
        // matching the one-byte local cube.stl, so no part has changed.
        var model = new GetModelResponseModel { Id = 5, Name = "cube.stl", Tags = ["kept"], Parts = [new GetModelParts { Filename = "uploads/models/s/cube.stl", OriginalFileName = "cube.stl", Size = 1 }] };
        var update = typeof(FileSyncService).GetMethod("UpdateModelInGarrinexAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;

        await (Task)update.Invoke(service, [new FileSystemEntityModelInformation { ModelFileSystemEntityPath = cube },
            new List<FileToSync> { new() { FilePath = cube, Contents = [1], Hash = "h", FileType = FileType.Geo } }, false, "cube.stl", model])!;

        // Single requires exactly one request to the model's details address; its name,
        // description and category come from the row, while the empty Tags cell leaves the
        // server's tag.
        var details = JObject.Parse(http.Requests.Single(r => r.Uri.AbsolutePath == "/api/v4/models/5").Body);
        Assert.Equal(("Cube", "A cube", "Art/Other", "kept"), ((string)details["name"]!, (string)details["description"]!, (string)details["category"]!, string.Join(":", details["tags"]!)));
    }

    /// <summary>
    /// Reads return the one user; writes throw, so a test fails if the code tries to change the
    /// current user.
    /// </summary>
    private class Users(User user) : IUserRepository
    {
        public User GetCurrentUser() => user;
        public User GetCurrentUserCache() => user;
        public void SetCurrentUser(User newUser) => throw new NotSupportedException();
        public void RemoveCurrentUser() => throw new NotSupportedException();
        public void UpdateCurrentUser(User newUser) => throw new NotSupportedException();
    }

    private class Settings(UserSettings settings) : IUserSettingsRepository
    {
        /// <summary>
        /// The same settings are returned whichever user is asked for.
        /// </summary>
        public UserSettings GetUserSettings(User user) => settings;
        public void SaveUserSettings(UserSettings newSettings, bool isChangeFromAutoConfiguration = false) => throw new NotSupportedException();
    }
}
