/*
 * Classifies a file path as image, geometry, reference or unsupported by its extension. It uses
 * three fixed extension sets, plus a geometry set that gains ".blend" when the BlendSupport flag
 * is on at construction. IsFileTypeSupported and GetFileType both test the sets first. When no set
 * matches, they accept any non-hidden file with a real extension if the cached current user has
 * IsStripeAccountFullySetup set, and GetFileType reports such a file as Reference.
 * IsFileTypeGeometric narrows GetFileType to geometry alone.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using Common.Configuration;
using EvvoVex.Models;
using EvvoVex.Repositories;

namespace RenviRen.Helpers;

public class SupportedFileTypeHelpers
{
    /// <summary>
    /// Holds ".blend" only when the BlendSupport feature flag is on.
    /// </summary>
    private readonly HashSet<string> _extraGeoExtensions = new();
    /// <summary>
    /// Read in the constructor to fill the extra geometry set, and again on each IsBlendModel call.
    /// </summary>
    private readonly FeatureFlagConfigurationModel _featureFlags;

    /// <summary>
    /// Images are tested first in GetFileType, so these three extensions always report Image.
    /// </summary>
    private readonly ImmutableHashSet<string> _ValidImageExtensions
        = new HashSet<string>
        {
            ".png",
            ".jpg",
            ".jpeg"
        }.ToImmutableHashSet();

    /// <summary>
    /// Any extension here makes a file Geo, because no image extension appears in this set.
    /// </summary>
    private readonly ImmutableHashSet<string> _ValidGeoExtensions
        = new HashSet<string>
        {
            ".glb",
            ".fbx",
            ".gltf",
            ".usdz",
            ".3mf",
            ".3dxml",
            ".asab",
            ".asat",
            ".catpart",
            ".catproduct",
            ".iges",
            ".igs",
            ".ipt",
            ".jt",
            ".obj",
            ".model",
            ".par",
            ".prt",
            ".sab",
            ".sat",
            ".sldasm",
            ".sldprt",
            ".step",
            ".stl",
            ".stp",
            ".vda",
            ".x_b",
            ".x_t",
            ".xcgm",
            ".asm",
            ".par"
        }.ToImmutableHashSet();

    /// <summary>
    /// ".blend" is listed here too. Geo sets are checked first in GetFileType, so with the flag on
    /// .blend is geometry.
    /// </summary>
    private readonly ImmutableHashSet<string> _ValidReferenceExtensions
        = new HashSet<string>
        {
            ".3dm",
            ".3dc",
            ".3ds",
            ".abc",
            ".ai",
            ".amf",
            ".asc",
            ".bin",
            ".blend",
            ".brd",
            ".cdr",
            ".cfg",
            ".chitubox",
            ".csv",
            ".chitubox",
            ".curaprofile",
            ".dae",
            ".dmg",
            ".doc",
            ".docx",
            ".eps",
            ".epsi",
            ".exe",
            ".f3d",
            ".f3z",
            ".factory",
            ".fcstd",
            ".gcode",
            ".hfp",
            ".ini",
            ".ino",
            ".iv",
            ".json",
            ".kmz",
            ".las",
            ".lys",
            ".lyt",
            ".md",
            ".osg",
            ".osgb",
            ".osgt",
            ".osgterrain",
            ".osgtgz",
            ".osgx",
            ".pdf",
            ".ply",
            ".ps",
            ".rar",
            ".rsdoc",
            ".scad",
            ".sch",
            ".skp",
            ".sl1",
            ".sl1s",
            ".slvs",
            ".svg",
            ".txt",
            ".usd",
            ".usda",
            ".usdc",
            ".vox",
            ".wrl",
            ".wrz",
            ".x3d",
            ".zae",
            ".zip"
        }.ToImmutableHashSet();

    private readonly IUserRepository _userRepository;

    private readonly IFileSystem _fileSystem;

    public SupportedFileTypeHelpers(FeatureFlagConfigurationModel featureFlags,  IUserRepository userRepository, IFileSystem fileSystem)
    {
        _featureFlags = featureFlags;
        _userRepository = userRepository;
        _fileSystem = fileSystem;

        // The flag is read only once here for the set, so a flag changed later does not add or
        // remove .blend for this instance.
        if (_featureFlags.BlendSupport)
        {
            _extraGeoExtensions.Add(".blend");
        }
    }

    public bool IsFileTypeSupported(string filePath)
    {
        // Matching any set is enough here, because the order of the tests only matters in
        // GetFileType, where it picks the type.
        if (FileTypeIsPartOf(filePath, _ValidGeoExtensions) ||
            FileTypeIsPartOf(filePath, _extraGeoExtensions) ||
            FileTypeIsPartOf(filePath, _ValidImageExtensions) ||
            FileTypeIsPartOf(filePath, _ValidReferenceExtensions))
        {
            return true;
        }

        // A null cached user makes the "is true" test false, so without a user only the listed
        // extensions pass.
        var currentUser = _userRepository.GetCurrentUserCache();
        // When the current user's IsStripeAccountFullySetup is true, any non-hidden file that has
        // an extension is accepted. A dotfile such as ".gitignore" is excluded, because its
        // extension equals its whole name.
        if (currentUser?.IsStripeAccountFullySetup is true && !Directory.Exists(filePath))
        {
            var fileAttributes = _fileSystem.File.GetAttributes(filePath);
            if ((fileAttributes & FileAttributes.Hidden) != FileAttributes.Hidden)
            {
                var extension = Path.GetExtension(filePath);
                if (extension is not null && extension != string.Empty && !extension.Equals(Path.GetFileName(filePath), StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
        }
        
        return false;
    }

    public bool IsBlendModel(string filePath)
    {
        // This checks the extension directly rather than the sets. With the flag on, "scene.BLEND"
        // gives true. With the flag off, every .blend file gives false, even though .blend stays
        // in the reference set.
        if (_featureFlags.BlendSupport)
        {
            var fileExtension = Path.GetExtension(filePath);
            return fileExtension.ToLowerInvariant() == ".blend";
        }

        return false;
    }

    /// <summary>
    /// Order matters: image, then geo, then reference. A file whose extension is in none of the
    /// sets is treated as Reference under the same user condition as IsFileTypeSupported.
    /// </summary>
    public FileType GetFileType(string file)
    {
        // For "Part.STL", the image test fails and the geo test succeeds, giving Geo. With the
        // flag off, "scene.blend" misses both geo sets and falls to the reference set, giving
        // Reference.
        if (FileTypeIsPartOf(file, _ValidImageExtensions))
        {
            return FileType.Image;
        }

        if (FileTypeIsPartOf(file, _ValidGeoExtensions) || FileTypeIsPartOf(file, _extraGeoExtensions))
        {
            return FileType.Geo;
        }

        if (FileTypeIsPartOf(file, _ValidReferenceExtensions))
        {
            return FileType.Reference;
        }

        // This mirrors the fallback in IsFileTypeSupported, so every path that method accepts gets
        // a type other than Unsupported here, and every path it rejects gets Unsupported.
        var currentUser = _userRepository.GetCurrentUserCache();
        if (currentUser?.IsStripeAccountFullySetup is true && !Directory.Exists(file))
        {
            var fileAttributes = _fileSystem.File.GetAttributes(file);
            if ((fileAttributes & FileAttributes.Hidden) != FileAttributes.Hidden)
            {
                var extension = Path.GetExtension(file);
                if (extension is not null && extension != string.Empty && !extension.Equals(Path.GetFileName(file), StringComparison.InvariantCultureIgnoreCase))
                {
                    return FileType.Reference;
                }
            }
        }
        
        return FileType.Unsupported;
    }

    /// <summary>
    /// CollectionsHelpers counts paths that pass this test. A folder holding more than one of them
    /// is marked as a collection model.
    /// </summary>
    public bool IsFileTypeGeometric(string filePath) => GetFileType(filePath) == FileType.Geo;
    
    /// <summary>
    /// Matching ignores case, so ".STL" counts as ".stl".
    /// </summary>
    private static bool FileTypeIsPartOf(string filePath, ISet<string> set)
    {
        // GetExtension keeps the dot and only the last segment, so "mesh.tar.stl" yields ".stl". A
        // name without a dot yields an empty string, which no set holds.
        var extension = Path.GetExtension(filePath);
        // The sets are built with the default case-sensitive comparer, so case is ignored only
        // because of the comparer passed to LINQ Contains.
        return set.Contains(extension, StringComparer.OrdinalIgnoreCase);
    }
}
