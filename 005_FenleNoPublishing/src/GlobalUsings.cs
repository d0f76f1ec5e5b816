global using ILogger = Microsoft.Extensions.Logging.ILogger;
