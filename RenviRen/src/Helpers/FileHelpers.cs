/*
 * Shared file utilities: MD5 hashing of file contents as hex or Base64, reading files that other
 * processes hold open, directory sizes, overlap checks between configured folders, and finding
 * which child of a parent folder holds a path. The hashing methods read through
 * ReadAllBytesNoLock. GetSubdirectoryFolder walks up the path recursively until it reaches a child
 * of a given parent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Security.Cryptography;
using RenviRen.Helpers.Models;

namespace RenviRen.Helpers;

public class FileHelpers
{
    private readonly IFileSystem _fileSystem;

    public FileHelpers(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }

    public static byte[] ComputeFileHashBytes(byte[] fileBytes) =>
        MD5.HashData(fileBytes);

    /// <summary>
    /// BitConverter writes uppercase hex pairs joined by hyphens, so a 16-byte MD5 hash becomes 47
    /// characters in the form "0A-1B-...".
    /// </summary>
    public static string ComputeFileHash(byte[] fileBytes) =>
        BitConverter.ToString(ComputeFileHashBytes(fileBytes));


    /// <summary>
    /// Compares every ordered pair of non-blank paths. Equal paths, ignoring case, are stored once
    /// per pair by skipping a match already stored in reverse order. A path inside another is
    /// stored only in that direction: for "C:\Sync" and "C:\Sync\Public", the one entry has the
    /// inner folder as Directory1.
    /// </summary>
    public static IList<DirectoryOverlapInformation> CalculateOverlapBetweenFolders(List<DirectoryToCalculateOverlap> directories)
    {
        var directoryOverlapInformationList = new List<DirectoryOverlapInformation> { };

        for (var i = 0; i < directories.Count; i++)
        {
            var directory1 = directories[i];

            if (string.IsNullOrWhiteSpace(directory1.DirectoryPath)) continue;

            for (var j = 0; j < directories.Count; j++)
            {
                if (i == j) continue;
                var directory2 = directories[j];

                if (string.IsNullOrWhiteSpace(directory2.DirectoryPath)) continue;


                if (directory1.DirectoryPath.Equals(directory2.DirectoryPath, StringComparison.InvariantCultureIgnoreCase) &&
                    !directoryOverlapInformationList.Any(i => i.AreTheSame && i.Directory2 == directory1 && i.Directory1 == directory2))
                {
                    directoryOverlapInformationList.Add(new DirectoryOverlapInformation
                    {
                        Directory1 = directory1,
                        Directory2 = directory2,
                        AreTheSame = true
                    });
                }

                if (directory1.DirectoryPath.IsSubPathOf(directory2.DirectoryPath))
                {
                    directoryOverlapInformationList.Add(new DirectoryOverlapInformation
                    {
                        Directory1 = directory1,
                        Directory2 = directory2,
                        OneIsSubdirectoryOfTwo = true
                    });
                }
            }
        }

        return directoryOverlapInformationList;
    }

    /// <summary>
    /// FileShare.ReadWrite lets the read succeed while another process has the file open for
    /// writing; if the file shrinks during the read, the missing tail stays zero, because reaching
    /// the end does not throw.
    /// </summary>
    public byte[] ReadAllBytesNoLock(string path)
    {
        using (var stream = _fileSystem.File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            // Convert.ToInt32 throws OverflowException for files longer than int.MaxValue bytes,
            // so only files under about 2 GB can be read.
            var fileLength = Convert.ToInt32(stream.Length);
            var bytes = new byte[fileLength];
            
            // A single Read call can return fewer bytes than asked for, so reading goes on until
            // the buffer is full or the file ends.
            stream.ReadAtLeast(bytes, fileLength, throwOnEndOfStream: false);
            
            return bytes;
        }
    }

    public string GetFileHash(string filePath)
    {
        var fileBytes = ReadAllBytesNoLock(filePath);

        return ComputeFileHash(fileBytes);
    }

    public string GetBase64FileHash(string filePath)
    {
        var fileBytes = ReadAllBytesNoLock(filePath);

        // The 16 hash bytes encode as 24 Base64 characters.
        return Convert.ToBase64String(ComputeFileHashBytes(fileBytes));
    }

    /// <summary>
    /// Recursively sums the lengths of all files in the folder and every subfolder; an empty tree
    /// gives 0.
    /// </summary>
    public long GetDirectorySize(IDirectoryInfo directory)
    {
        return directory.GetFiles().Sum(f => f.Length) +
               directory.GetDirectories().Sum(GetDirectorySize);
    }

    public string GetSubdirectoryFolder(string targetParentPath, string folderPath) => GetSubdirectoryFolder(new List<string> {targetParentPath}, folderPath);

    /// <summary>
    /// Walks up from folderPath until the parent of the current folder equals a target parent, then
    /// returns that folder. With target "C:\Sync" and existing folders,
    /// "C:\Sync\Car\Wheels\rim.stl" first checks "C:\Sync\Car\Wheels", whose parent "C:\Sync\Car"
    /// does not match. It then recurses to "C:\Sync\Car", whose parent matches, and returns it. A
    /// file directly in "C:\Sync" walks past it to the root and gets null.
    /// </summary>
    public string GetSubdirectoryFolder(IList<string> targetParentPaths, string folderPath)
    {
        if (targetParentPaths is null || targetParentPaths.All(p => string.IsNullOrEmpty(p)))
        {
            return null;
        }

        if (string.IsNullOrEmpty(folderPath))
        {
            return null;
        }

        // This is true when the path is a directory; a path that no longer exists counts as a file.
        var isPathADirectory = _fileSystem.Directory.Exists(folderPath);

        var directoryPath = isPathADirectory ? folderPath : _fileSystem.Path.GetDirectoryName(folderPath);
        var parentDirectoryPath = _fileSystem.Path.GetDirectoryName(directoryPath);

        // GetDirectoryName returns null at a root, which ends the recursion with null when no
        // target parent was met.
        if (string.IsNullOrEmpty(parentDirectoryPath))
        {
            return null;
        }

        // Target paths are made absolute and trimmed of trailing separators, so "C:\Sync\" matches
        // "C:\Sync"; null entries are skipped.
        if (targetParentPaths.Any(pp => pp is not null && _fileSystem.Path.GetFullPath(pp).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Equals(parentDirectoryPath, StringComparison.InvariantCultureIgnoreCase)))
        {
            return directoryPath;
        }

        return GetSubdirectoryFolder(targetParentPaths, parentDirectoryPath);
    }

    /// <summary>
    /// Returns the last path segment: the file name with its extension, or the folder name.
    /// </summary>
    public string GetModelNameFromFileSystemEntity(string fileSystemEntityPath)
    {
        return _fileSystem.Path.GetFileName(fileSystemEntityPath);
    }
}
