/*
 * One directory kind's key, label, get and set command names, and path.
 */
namespace ExchangeCertManager.Models;

public sealed record VdirKind(string Key, string Label, string GetCommand, string SetCommand, string Path);
