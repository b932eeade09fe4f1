/*
 * Log a plain message at information or warning level. The message is passed as a template
 * argument, so braces in it are not parsed.
 */
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Shared.Logging;

public static class LoggerExtensions
{
    public static void Info(this ILogger logger, string message) => logger.LogInformation("{message}", message);

    public static void Warning(this ILogger logger, string message) => logger.LogWarning("{message}", message);
}
