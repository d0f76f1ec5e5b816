global using Domain = Assemble.Domain;
global using Public = Assemble.Public;
global using Common = Assemble.Common;
global using ILogger = Microsoft.Extensions.Logging.ILogger;
