/*
 * Three log severities; Info is the default value zero.
 */
namespace drabeRa.Services;

public enum AppLogLevel
{
    Info,
    Warning,
    Error
}
