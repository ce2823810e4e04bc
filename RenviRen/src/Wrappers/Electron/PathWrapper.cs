/*
 * Thin wrapper that passes app path lookups straight to Electron.NET, so callers can use
 * IPathWrapper instead.
 */
using ElectronNET.API;
using ElectronNET.API.Entities;
using System.Threading;
using System.Threading.Tasks;

namespace RenviRen.Wrappers.Electron;

public class PathWrapper : IPathWrapper
{
    public Task<string> GetAppPathAsync(PathName pathName, CancellationToken cancellationToken = default)
    {
        return ElectronNET.API.Electron.App.GetPathAsync(pathName, cancellationToken);
    }
}
