using System;

namespace ExchangeCertManager.Services;

/// <summary>
/// Immutable snapshot of an ECM renewal scheduled task, as read from the
/// local Windows Task Scheduler.
/// </summary>
public sealed record RenewalTaskInfo(
    string UserId,
    bool IsGmsa,
    DateTime? LastRun,
    int LastResult,
    DateTime? NextRun,
    string State,
    string ExePath);
