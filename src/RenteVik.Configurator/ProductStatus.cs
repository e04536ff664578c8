/*
 * Immutable snapshot of installation, configuration, saved GPT and auto setups, running state,
 * notice and version.
 */
namespace RenteVik.Configurator;

public sealed record ProductStatus(
    bool Installed,
    bool Configured,
    string? AppliedModel,
    bool GptSaved,
    bool AutoSaved,
    bool Running,
    bool ExistingConfiguration,
    string? Notice = null,
    string? InstalledVersion = null,
    bool RequiresApply = false);
