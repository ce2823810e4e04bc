/*
 * Each test passes identifier and path pairs to FileHelpers.CalculateOverlapBetweenFolders and
 * checks the result. Paths that differ only in case give one AreTheSame record. A nested path
 * gives one record with the subfolder as Directory1, whichever order the folders were listed in.
 * Blank or null paths, or folders that sit side by side, give no record.
 */
using RenviRen.Helpers;
using RenviRen.Helpers.Models;
using Xunit;

namespace RenviRen.Tests;

/// <summary>
/// The folder-overlap rule that settings-save rests on.
/// </summary>
public class FolderOverlapTests
{
    /// <summary>
    /// The null-forgiving operator lets a null path reach DirectoryPath unchanged, which the last
    /// test relies on.
    /// </summary>
    private static List<DirectoryToCalculateOverlap> Folders(params (string Id, string? Path)[] folders) =>
        folders.Select(f => new DirectoryToCalculateOverlap { DirectoryIdentifier = f.Id, DirectoryPath = f.Path! }).ToList();

    [Fact]
    public void EqualFoldersAreReportedOnceIgnoringCase()
    {
        var overlap = FileHelpers.CalculateOverlapBetweenFolders(Folders(("private", "/home/u/Sync"), ("public", "/home/u/sync")));

        var only = Assert.Single(overlap);
        Assert.True(only.AreTheSame);
        Assert.Equal("private", only.Directory1!.DirectoryIdentifier);
        Assert.Equal("public", only.Directory2!.DirectoryIdentifier);
    }

    [Fact]
    public void NestedFolderIsReportedAsSubfolderOfItsParent()
    {
        // Downloads is listed second but is expected back as Directory1, so the record's order
        // follows nesting, not input order.
        var overlap = FileHelpers.CalculateOverlapBetweenFolders(Folders(("private", "/home/u/Sync"), ("downloads", "/home/u/Sync/Downloads")));

        var only = Assert.Single(overlap);
        Assert.True(only.OneIsSubdirectoryOfTwo);
        Assert.Equal("downloads", only.Directory1!.DirectoryIdentifier);
        Assert.Equal("private", only.Directory2!.DirectoryIdentifier);
    }

    [Fact]
    public void BlankAndSeparateFoldersGiveNoOverlap()
    {
        // The empty and null paths must be skipped rather than treated as the root, or they would
        // contain the other folders.
        var overlap = FileHelpers.CalculateOverlapBetweenFolders(Folders(("private", "/home/u/Private"), ("public", "/home/u/Public"), ("bulkupload", ""), ("downloads", null)));

        Assert.Empty(overlap);
    }
}
