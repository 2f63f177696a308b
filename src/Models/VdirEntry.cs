/*
 * Models a virtual directory's URLs and auth settings, and a plan of namespace hosts to apply
 * across chosen servers and kinds. A planned change pairs an entry with a command, its parameters,
 * and before and after values.
 */
using ExchangeCertManager.Services;

namespace ExchangeCertManager.Models;

public sealed class VdirEntry
{
    public required string Server { get; init; }
    public required string Kind { get; init; }
    public required string Label { get; init; }
    public required string Identity { get; init; }

    public string Internal { get; init; } = "";
    public string External { get; init; } = "";
    public string InternalAuth { get; init; } = "";
    public string ExternalAuth { get; init; } = "";

    public string InternalText => string.IsNullOrWhiteSpace(Internal) ? "(none)" : Internal;
    /// <summary>
    /// Autodiscover entries always show "n/a" here, whatever External holds; for other kinds a
    /// blank or whitespace URL shows "(none)".
    /// </summary>
    public string ExternalText => Kind == "Autodiscover" ? "n/a" : (string.IsNullOrWhiteSpace(External) ? "(none)" : External);
}

public sealed class NamespacePlan
{
    public string InternalHost { get; init; } = "";
    public string ExternalHost { get; init; } = "";
    public string AutodiscoverHost { get; init; } = "";
    public bool SetInternal { get; init; } = true;
    public bool SetExternal { get; init; } = true;
    public bool EcpExternalBlank { get; init; }
    public IReadOnlyCollection<string> Servers { get; init; } = Array.Empty<string>();
    public IReadOnlyCollection<string> Kinds { get; init; } = Array.Empty<string>();
}

public sealed record VdirChange(
    VdirEntry Entry,
    string Command,
    Dictionary<string, object?> Parameters,
    string Before,
    string After)
{
    /// <summary>
    /// The display text is built by ExchangeSession.Describe from the command name and its
    /// parameters.
    /// </summary>
    public string CommandText => ExchangeSession.Describe(Command, Parameters);
}
