/*
 * Pairs a display text with a command string.
 */
namespace ExchangeCertManager.ViewModels;

public sealed record DomainStep(string Text, string Command);
