/*
 * Registers one IPC listener, and only when running under Electron. It lets the renderer ask the
 * main process to open the folder that holds the log file in the system file manager, using the
 * path from the injected Serilog configuration.
 */
using System;
using System.IO;
using Common.Configuration;
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.Extensions.Logging;

namespace RenviRen.ClientEventHandlers
{
    public class DebugToolsEventHandlers
    {
        private readonly ILogger<DebugToolsEventHandlers> _logger;
        private readonly SerilogConfigurationModel _serilogConfigurationModel;

        public DebugToolsEventHandlers(ILogger<DebugToolsEventHandlers> logger, SerilogConfigurationModel serilogConfigurationModel)
        {
            _logger = logger;
            _serilogConfigurationModel = serilogConfigurationModel;
        }

        public void CreateHandlers()
        {
            if (HybridSupport.IsElectronActive)
            {
                _logger.LogTrace("Creating debug-tools-open-logs-folder handler");
                Electron.IpcMain.On("debug-tools-open-logs-folder", async (args) =>
                {
                    _logger.LogTrace("Beginning debug-tools-open-logs-folder handler");
                    try
                    {
                        // Environment variables are expanded after combining, so a %VAR% token in
                        // either part is resolved. For example, LogDirectory "%LOGROOT%\logs" with
                        // LOGROOT=C:\data and LogFileName "app.log" gives C:\data\logs\app.log.
                        var logFilePath = Path.Combine(_serilogConfigurationModel.LogDirectory, _serilogConfigurationModel.LogFileName);
                        logFilePath = Environment.ExpandEnvironmentVariables(logFilePath);
                        // The folder opened is the directory of the full file path, not
                        // LogDirectory itself, so a subfolder written into LogFileName is
                        // included.
                        var directoryName = Path.GetDirectoryName(logFilePath);
                        _logger.LogDebug("Logs directory to open {directory}", directoryName);
                        await Electron.Shell.OpenPathAsync(directoryName);
                    }
                    catch (Exception e)
                    {
                        // No reply is sent on success or on failure; errors reach only the log.
                        _logger.LogError(e, "Error handling debug-tools-open-logs-folder event");
                    }
                });
            }
        }
    }
}
