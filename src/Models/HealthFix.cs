using System;
using System.Collections.Generic;

namespace ExchangeCertManager.Models
{
    /// <summary>A single concrete action the user can opt into during a health-triage run.</summary>
    /// <param name="Kind">Which sweep/toggle this applies to.</param>
    /// <param name="Label">Short human-readable label shown next to a checkbox.</param>
    public sealed record HealthFix(HealthFixKind Kind, string Label)
    {
        /// <summary>Send or Receive side of the connector.</summary>
        public string? ConnectorType { get; init; }

        /// <summary>Full <c>Server\ConnectorName</c> identity of the connector.</summary>
        public string? ConnectorIdentity { get; init; }

        /// <summary>The bare connector name, with no "Server\" prefix.</summary>
        public string? ConnectorName { get; init; }

        /// <summary>The Subject of the previous certificate for the same hostname, if any.</summary>
        public string? OldTlsName { get; init; }

        /// <summary>Servers in scope for this fix.</summary>
        public IReadOnlyList<string> Servers { get; init; } = Array.Empty<string>();

        /// <summary>Thumbprint of the certificate this fix applies to.</summary>
        public string? Thumbprint { get; init; }
    }
}
