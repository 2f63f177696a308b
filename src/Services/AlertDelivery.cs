namespace ExchangeCertManager.Services;

/// <summary>Which path is used to deliver an alert email.</summary>
public enum AlertDelivery
{
    /// <summary>
    /// ExchangeSmtp is 0 and is the default when no route is set.
    /// </summary>
    ExchangeSmtp,
    Smtp2Go,
}
