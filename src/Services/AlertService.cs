using System;

namespace ExchangeCertManager.Services;

public sealed record CertificateAlertRow(
    string Name,
    string Thumbprint,
    string Servers,
    string Services,
    DateTime? Expires,
    int DaysLeft,
    bool IsAuth,
    string Status,
    string NextReminder)
{
    /// <summary>
    /// Arms match in order, so 0 to 14 days is Warning and 15 to 60 is Info.
    /// </summary>
    public string State => DaysLeft switch
    {
        < 0 => "Error",
        <= 14 => "Warning",
        <= 60 => "Info",
        _ => "Ok"
    };

    /// <summary>
    /// Negative counts flip sign, so -3 gives "Expired 3 days ago".
    /// </summary>
    public string DaysText => DaysLeft >= 0
        ? $"{DaysLeft} day{(DaysLeft == 1 ? "" : "s")}"
        : $"Expired {-DaysLeft} day{(DaysLeft == -1 ? "" : "s")} ago";
}

public sealed record AlertMessage(string Subject, string Text, string Html);
