/*
 * Records the version the application was first installed with. Bootstrap asks the repository for
 * the stored application info. Only when nothing is stored does it write a new record, taking
 * OriginalInstalledVersion from the configured SyncHeaderVersion. An existing record is left as it
 * is, so every later start keeps the version from the first run.
 */
using EvvoVex.Repositories;
using Microsoft.Extensions.Logging;
using EvvoVex.Models;
using Common.Configuration;

namespace EvvoVex;

public class ApplicationInfoBootstrapping
{
    private readonly ConnectionFactory _connectionFactory;
    private readonly ILogger<ApplicationInfoBootstrapping> _logger;
    private readonly ApiConfigurationModel _config;
    private readonly ApplicationInfoRepository _applicationInfoRepository;

    public ApplicationInfoBootstrapping(ConnectionFactory connectionFactory, ILogger<ApplicationInfoBootstrapping> logger, ApiConfigurationModel configuration, ApplicationInfoRepository applicationInfoRepository)
    {
        _connectionFactory = connectionFactory;
        _logger = logger;
        _config = configuration;
        _applicationInfoRepository = applicationInfoRepository;
    }

    public void Bootstrap()
    {
        _logger.LogTrace("Beginning RepositoryBootstrapping Bootstrap");

        var result = _applicationInfoRepository.GetApplicationInfo();
        // Null means the collection is empty. If the read throws, for example when more than one
        // record is stored, the exception leaves Bootstrap and nothing is written.
        if (result == null)
        {
            var applicationInfo = new ApplicationInfo()
            {
                OriginalInstalledVersion = _config.SyncHeaderVersion
            };
            _applicationInfoRepository.SetApplicationInfo(applicationInfo);
        }

    }
}
