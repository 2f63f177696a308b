using System.Diagnostics;

namespace ExchangeCertManager.Services;

/// <summary>
/// The event log the expiry alerts are written to, for whatever monitoring is watching the server.
/// Registering the source needs write access to the Application log. That access is tried rather
/// than assumed, and a failure only costs the entry.
/// </summary>
public static class AlertEventLog
{
    /// <summary>
    /// The source the entries are written under. It is named after the tool rather than after the
    /// devices it watches, since those entries would be misread as belonging to them.
    /// </summary>
    public const string Source = "Exchange Certificate Manager";

    /// <summary>A check that ran, whether or not anything was near expiry.</summary>
    public const int Checked = 1000;
    /// <summary>A watched certificate is due a reminder before it expires.</summary>
    public const int CertificateExpiring = 1001;
    /// <summary>A watched certificate has reached its expiry date.</summary>
    public const int CertificateExpired = 1002;
    /// <summary>A renewal failed.</summary>
    public const int RenewalFailed = 1003;
    /// <summary>The check itself couldn't complete, so what it said couldn't be trusted.</summary>
    public const int CheckFailed = 1004;
    /// <summary>The alert couldn't be sent.</summary>
    public const int SendFailed = 1005;
    /// <summary>An alert was sent.</summary>
    public const int Sent = 1010;

    /// <summary>
    /// A finding that should be caught wherever the alert runs, from a scheduled task that nobody's
    /// watching as well as one that is.
    /// </summary>
    public static void Write(int id, EventLogEntryType type, string message)
    {
        // Any failure here, registering the source included, is caught, so the caller never sees
        // an exception and only this entry is lost.
        try
        {
            if (!EventLog.SourceExists(Source))
            {
                // Registering a source needs administrative rights. An account without them ends
                // in the catch below on every run until the source exists.
                EventLog.CreateEventSource(Source, "Application");
            }

            // The id is one of the constants above, so monitoring can filter on source and id.
            EventLog.WriteEntry(Source, message, type, id);
        }
        catch (Exception ex)
        {
            // The alert still goes by email, so a log that won't take it isn't worth more than this,
            // but it shouldn't go unseen either.
            Log.Warn("Couldn't write to the event log: " + ex.Message);
        }
    }
}
