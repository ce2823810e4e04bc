/*
 * Asynchronously resolves an Electron application path by PathName, with optional cancellation.
 */
using ElectronNET.API.Entities;

namespace RenviRen.Wrappers.Electron;

public interface IPathWrapper
{
    Task<string> GetAppPathAsync(PathName pathName, CancellationToken cancellationToken = default);
}
