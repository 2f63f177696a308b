/*
 * Defines the four levels that a log message can be tagged with.
 */
namespace ExchangeCertManager.Services;

public enum LogLevel { Info, Success, Warning, Error }
