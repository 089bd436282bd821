/*
 * Provides the plugin's local settings, stored in the file named by ConfigFileName, with a
 * disabled default, and logs each load and save through its own logger.
 */
using System;
using LazyCache;
using Lanravel.Client.Models;
using Lanravel.Core.Extensions;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using Serilog;

namespace Lanravel.Core.Services;

public sealed class LanravelConfigurationService : ConfigurationService<LanravelConfig>
{
    public LanravelConfigurationService(GeneralTerminalInfo generalTerminal, IAppCache appCache, ILogger logger)
        : base(generalTerminal, appCache, null)
    {
        _logger = logger;
    }

    protected override string ConfigFileName => "lanravel_config.xml";

    /// <summary>
    /// Default settings leave the plugin switched off with an empty terminal group, so every
    /// handler that checks PluginEnabled returns early until the settings are changed.
    /// </summary>
    protected override LanravelConfig GetDefaultConfig()
    {
        return new LanravelConfig
        {
            PluginEnabled = false, 
            TerminalGroupId = Guid.Empty,
        };
    }

    private readonly ILogger _logger;

    public override LanravelConfig Load()
    {
        var cfg = base.Load();
        // The logged value is the result of ToLogAcceptableConfig rather than the raw config, and
        // the null-conditional call lets a missing logger pass without error.
        _logger?.Information("Загружена локальная конфигурация {Name}: {@Config}", ConfigFileName, cfg.ToLogAcceptableConfig());
        return cfg;
    }

    public override void Save(LanravelConfig config)
    {
        base.Save(config);
        _logger?.Information("Локальная конфигурация {Name} сохранена: {@Config}", ConfigFileName, config.ToLogAcceptableConfig());
    }
}
