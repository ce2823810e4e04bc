/*
 * Runs AutoConfigurationService against a temporary folder that DesktopPath reports as the
 * desktop, with <desktop>/Garrinex/Private created before each test and the whole tree deleted
 * after. Tests call IsSyncDirectorySyncEmpty directly, or raise OnPrivateSyncDirectoryChanged on
 * the settings channel the service was given and then check which folders remain. The flags model
 * is shared with the service, so a test can switch the feature off after the service is built.
 */
using Common.Configuration;
using Common.EventChannels;
using ElectronNET.API.Entities;
using Microsoft.Extensions.Logging.Abstractions;
using RenviRen.Services;
using RenviRen.Wrappers.Electron;
using Xunit;

namespace RenviRen.Tests;

/// <summary>
/// The emptiness rule of auto-configuration and when a private folder change removes the
/// auto-configured <desktop>/Garrinex/Private.
/// </summary>
public sealed class AutoConfigurationTests : IDisposable
{
    private readonly string _desktop = Directory.CreateTempSubdirectory("autoconfig-").FullName;
    private readonly UserSettingsEventChannel _channel = new(NullLogger<UserSettingsEventChannel>.Instance);
    private readonly FeatureFlagConfigurationModel _flags = new() { AutoConfigurationEnabled = true };
    private readonly AutoConfigurationService _service;

    private string Garrinex => Path.Combine(_desktop, "Garrinex");
    private string Private => Path.Combine(Garrinex, "Private");

    public AutoConfigurationTests()
    {
        _service = new AutoConfigurationService(NullLogger<AutoConfigurationService>.Instance, new DesktopPath(_desktop), _channel, _flags);
        Directory.CreateDirectory(Private);
    }

    public void Dispose() => Directory.Delete(_desktop, true);

    private void Create(string relativePath)
    {
        var full = Path.Combine(Private, relativePath);
        // A trailing '/' marks a folder; any other entry is written as a file, creating its parent
        // folders first.
        if (relativePath.EndsWith('/')) Directory.CreateDirectory(full);
        else { Directory.CreateDirectory(Path.GetDirectoryName(full)!); File.WriteAllText(full, "x"); }
    }

    /// <summary>
    /// Private counts as empty only with nothing in it or with a MyCollections folder holding at
    /// most readme.txt; any other file or folder, even beside the readme, makes it non-empty.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(true, "MyCollections/")]
    [InlineData(true, "MyCollections/readme.txt")]
    [InlineData(false, "model.stl")]
    [InlineData(false, "Other/")]
    [InlineData(false, "MyCollections/", "Other/")]
    [InlineData(false, "MyCollections/Set/")]
    [InlineData(false, "MyCollections/notes.txt")]
    [InlineData(false, "MyCollections/readme.txt", "MyCollections/notes.txt")]
    public void SyncDirectoryIsEmptyWithNothingButTheCollectionsReadme(bool expected, params string[] entries)
    {
        foreach (var entry in entries) Create(entry);

        Assert.Equal(expected, _service.IsSyncDirectorySyncEmpty(Private));
    }

    [Fact]
    public void MissingSyncDirectoryThrows()
    {
        // Assert.Throws matches the exact type, so a missing folder must raise Exception itself,
        // not a subclass.
        Assert.Throws<Exception>(() => _service.IsSyncDirectorySyncEmpty(Path.Combine(_desktop, "Gone")));
    }

    [Fact]
    public async Task MovingAwayFromTheEmptyAutoFolderRemovesItAndTheEmptyGarrinexFolder()
    {
        Create("MyCollections/readme.txt");

        // Private holds only the readme, so it is removed, and Garrinex, then left empty, goes
        // too.
        await _channel.OnPrivateSyncDirectoryChanged(Path.Combine(_desktop, "Elsewhere"));

        Assert.False(Directory.Exists(Garrinex));
    }

    [Fact]
    public async Task GarrinexFolderIsKeptWhenItHoldsMoreThanTheAutoFolder()
    {
        Directory.CreateDirectory(Path.Combine(Garrinex, "Public"));

        await _channel.OnPrivateSyncDirectoryChanged(Path.Combine(_desktop, "Elsewhere"));

        Assert.False(Directory.Exists(Private));
        Assert.True(Directory.Exists(Path.Combine(Garrinex, "Public")));
    }

    [Theory]
    [InlineData("not empty")]
    [InlineData("from auto-configuration")]
    [InlineData("flag off")]
    [InlineData("picked the auto folder")]
    public async Task AutoFolderIsKept(string reason)
    {
        if (reason == "not empty") Create("model.stl");
        _flags.AutoConfigurationEnabled = reason != "flag off";
        // The trailing separator makes the string differ from Private, yet the folder is kept, so
        // the two must be taken as the same folder.
        var newDirectory = reason == "picked the auto folder" ? Private + Path.DirectorySeparatorChar : Path.Combine(_desktop, "Elsewhere");

        await _channel.OnPrivateSyncDirectoryChanged(newDirectory, reason == "from auto-configuration");

        Assert.True(Directory.Exists(Private));
    }

    private sealed class DesktopPath(string desktop) : IPathWrapper
    {
        /// <summary>
        /// Only the desktop path is answered; asking for any other throws.
        /// </summary>
        public Task<string> GetAppPathAsync(PathName pathName, CancellationToken cancellationToken = default) =>
            Task.FromResult(pathName == PathName.Desktop ? desktop : throw new ArgumentException(pathName.ToString()));
    }
}
