using Serilog;

namespace Plugin.Sdk.Extensions;

public static class LoggerExtensions
{
    // Помечает события, чтобы их не забирал sink Sentry
    public static ILogger WithoutSentry(this ILogger logger) => logger.ForContext("WithoutSentry", true);
}
