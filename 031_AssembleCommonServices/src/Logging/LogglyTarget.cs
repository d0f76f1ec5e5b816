/*
 * NLog target that turns each log event into a Loggly event and queues it. The constructor starts
 * a long-running background loop that drains the queue in batches and sends them with retries.
 * Loggly settings are applied at the start of that loop, not in the constructor, so they are read
 * once the target's properties have had time to be set. The queue is shared between NLog's Write
 * calls and the loop. Dispose stops intake, lets the loop drain, then cancels it.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using NLog;
using NLog.Common;
using NLog.Config;
using NLog.Targets;
using Polly;
using Loggly;
using Loggly.Config;
using Loggly.Transports.Syslog;
using Newtonsoft.Json;

namespace Assemble.Common.Services.Logging;

using Environment = System.Environment;

[Target("Loggly")]
public class LogglyTarget : TargetWithContext {
    /// <summary>
    /// Indexed by NLog level ordinal (Trace 0 to Fatal 5), so Trace becomes "Verbose" and Info
    /// becomes "Information" in the Level field.
    /// </summary>
    public enum LogEventLevel {
        Verbose,
        Debug,
        Information,
        Warning,
        Error,
        Fatal
    }

    [RequiredParameter]
    public virtual string LogglyToken { get; set; }

    /// <summary>
    /// The send loop raises any value below 5000 ms to 5000, so the interval is never shorter than
    /// five seconds.
    /// </summary>
    [DefaultValue(5000)]
    public int FlushInterval { get; set; }

    private readonly BlockingCollection<LogglyEvent> _queue = new();

    private readonly Task _sending;
    private readonly CancellationTokenSource _stopping = new();

    public LogglyTarget() {
        IncludeMdlc = true;
        IncludeEventProperties = true;
        // Unwrap makes _sending track the whole async loop rather than only its synchronous start,
        // which Dispose depends on when it waits.
        _sending = Task.Factory.StartNew(SendEventsAsync, _stopping.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
    }

    public string ApplicationName { get; set; }

    public string ApplicationVersion { get; set; }

    public string SiteName { get; set; }

    /// <summary>
    /// Suppressed events come back null and are not queued. Conversion errors go to NLog's internal
    /// log and are never thrown back to the logger.
    /// </summary>
    protected override void Write(LogEventInfo logEvent) {
        try {
            var logglyEvent = GetLogglyEvent(logEvent);
            if (logglyEvent != null) {
                _queue.Add(logglyEvent);
            }
        } catch (Exception ex) {
            InternalLogger.Log(ex, LogLevel.Error, "Error writing Loggly Event");
        }
    }

    private async Task SendEventsAsync() {
        var cancellation = _stopping.Token;

        InitializeLoggly();

        // ReSharper disable once AsyncConverter.AsyncAwaitMayBeElidedHighlighting
        var loggly = new LogglyClient();

        // IsCompleted only becomes true after CompleteAdding has been called and the queue is
        // empty, so after Dispose starts the loop still sends what is left.
        while (!cancellation.IsCancellationRequested && !_queue.IsCompleted) {
            try {
                // Cancellation throws out of the delay. The catch below logs it, and the loop
                // condition then ends the loop.
                await Task.Delay(Math.Max(FlushInterval, 5000), cancellation);

                if (_queue.Count > 0) {
                    // Taking the count read just before stops the consuming enumerable from
                    // blocking for new items. For example, 3 queued events give a batch of 3.
                    var events = _queue.GetConsumingEnumerable(cancellation).Take(_queue.Count).ToList();

                    // Waits of 1, 10 and 30 seconds allow four attempts in all. If the last one
                    // fails, the exception reaches the outer catch, and the batch, already taken
                    // off the queue, is not re-added.
                    var retryPolicy = Policy.Handle<Exception>()
                        .WaitAndRetryAsync(new[] {
                            TimeSpan.FromSeconds(1),
                            TimeSpan.FromSeconds(10),
                            TimeSpan.FromSeconds(30)
                        }, (exception, span) => {
                            InternalLogger.Warn(exception, "Error sending loggly events");
                        });

                    await retryPolicy.ExecuteAsync(async () => {
                        if (InternalLogger.IsTraceEnabled) {
                            InternalLogger.Trace("Loggly Sending {0} events:\r\n{1}", events.Count, JsonConvert.SerializeObject(events, Formatting.Indented));
                        } else {
                            InternalLogger.Info("Loggly Sending {0} events", events.Count);
                        }
                        var response = await loggly.Log(events);
                        // AssumedSuccess counts as success. Any other code throws so the retry
                        // policy tries again.
                        if (response.Code != ResponseCode.Success && response.Code != ResponseCode.AssumedSuccess) {
                            throw new InvalidOperationException($"Error sending loggly events: {response}");
                        }
                    });
                }
            } catch (Exception ex) {
                InternalLogger.Error(ex, "Error writing Loggly Events");
            }
        }
    }

    /// <summary>
    /// Order matters: stop intake, give the loop up to a minute to drain, then cancel a loop that
    /// may still be waiting in its delay. Only after that is the queue disposed.
    /// </summary>
    protected override void Dispose(bool disposing) {
        _queue.CompleteAdding();
        _sending.Wait(TimeSpan.FromMinutes(1));
        _stopping.Cancel();
        _queue.Dispose();

        base.Dispose(disposing);
    }

    /// <summary>
    /// Copies every current logical-context name and value into the dictionary, creating one if
    /// none was given. With no names, the input is returned as passed, even if null.
    /// </summary>
    protected override IDictionary<string, object> CaptureContextMdlc(LogEventInfo logEvent, IDictionary<string, object> contextProperties) {
        var keys = MappedDiagnosticsLogicalContext.GetNames();
        if (keys.Count == 0) {
            return contextProperties;
        }
        contextProperties = contextProperties ?? new Dictionary<string, object>();

        foreach (var key in keys) {
            var value = MappedDiagnosticsLogicalContext.GetObject(key);
            contextProperties[key] = value;
        }
        return contextProperties;
    }

    /// <summary>
    /// Polls once a second for up to 30 tries because the token may be assigned after construction.
    /// A non-empty SERVICE_LOGGLY_TOKEN then replaces the configured token. Errors are only logged,
    /// and the send loop still starts.
    /// </summary>
    private void InitializeLoggly() {
        // within Assemble.Common.Services, we can't use AppSettings currently to get the token
        // because the NLog config file isn't properly read with the new AppSettings in Common
        try {
            for (var i = 0; i < 30; i++) {
                if (!string.IsNullOrEmpty(LogglyToken)) { break; }
                Thread.Sleep(1000);
            }

            if (string.IsNullOrEmpty(LogglyToken)) {
                throw new ArgumentNullException(nameof(LogglyToken), "LogglyToken not set after 30 seconds");
            }

            //we sometimes insert the token into ESB variables, so that all services have a common token
            //these services might read the NLog.config before those variables are set
            //so we still support setting the token by adding an env var inside the docker container
            var envVarLogglyToken = Environment.GetEnvironmentVariable("SERVICE_LOGGLY_TOKEN");
            if (!string.IsNullOrEmpty(envVarLogglyToken)) {
                LogglyToken = envVarLogglyToken;
            }

            // These settings and tags go onto the Loggly library's shared config object.
            var config = LogglyConfig.Instance;
            config.CustomerToken = LogglyToken;
            config.ApplicationName = ApplicationName ?? "Unknown";
            config.IsEnabled = true;
            //Cloud's server unknown
            config.Transport.EndpointHostname = "logs-01.loggly.com";
            config.Transport.LogTransport = LogTransport.Https;
            //https port listed at https://www.loggly.com/docs/http-endpoint/
            config.Transport.EndpointPort = 443;
            //https://www.loggly.com/docs/automated-fields/
            config.TagConfig.Tags.Add(new HostnameTag { Formatter = "Host-{0}" });
            config.TagConfig.Tags.Add(new ApplicationNameTag { Formatter = "App-{0}" });
            config.TagConfig.Tags.Add(new Loggly.Config.SimpleTag { Value = ApplicationVersion ?? "Unknown" });
            // A null SiteName yields the tag "Site-".
            config.TagConfig.Tags.Add(new Loggly.Config.SimpleTag { Value = "Site-" + SiteName });
            AddOptionalEnvVarAsTag(config, "Env", "ASPNETCORE_ENVIRONMENT");
            AddOptionalEnvVarAsTag(config, "Region", "AWS_REGION"); //if NLog.config uses a variable reference to AWS_REGION, it will override this

            InternalLogger.Info("Loggly Initialized (Host-{0}, App-{1}, Site-{2}, {3})", Environment.MachineName, config.ApplicationName, SiteName, ApplicationVersion);
        } catch (Exception ex) {
            InternalLogger.Log(ex, LogLevel.Error, "Error initializing Loggly Target");
        }
    }

    /// <summary>
    /// Example: ASPNETCORE_ENVIRONMENT set to "Production" adds the tag "Env-Production". An unset
    /// or empty variable adds nothing.
    /// </summary>
    private static void AddOptionalEnvVarAsTag(ILogglyConfig config, string tagName, string envVarName) {
        var variable = Environment.GetEnvironmentVariable(envVarName);
        if (!string.IsNullOrEmpty(variable)) {
            config.TagConfig.Tags.Add(new Loggly.Config.SimpleTag { Value = tagName + "-" + variable });
        }
    }

    /// <summary>
    /// The fixed keys Exception, Level, ClassName and Message are added first. Context properties
    /// follow with AddIfAbsent, so they cannot overwrite those keys.
    /// </summary>
    private LogglyEvent GetLogglyEvent(LogEventInfo logEvent) {
        var sequenceId = logEvent.SequenceID;
        var isHttpsTransport = LogglyConfig.Instance.Transport.LogTransport == LogTransport.Https;

        //if suppress flag is set, return null
        if (logEvent.Properties.ContainsKey("syslog-suppress")) return null;

        var message = logEvent.FormattedMessage;

        var logglyEvent = new LogglyEvent() { Timestamp = logEvent.TimeStamp, Syslog = { MessageId = sequenceId, Level = ToSyslogLevel(logEvent.Level) } };
        if (logEvent.Exception != null) {
            logglyEvent.Data.Add("Exception", logEvent.Exception);
        }
        if (isHttpsTransport) {
            //not sure why this is needed
            logglyEvent.Data.Add("Level", ((LogEventLevel)logEvent.Level.Ordinal).ToString());
        }
        //use last part of namespace as the pseudo class name
        if (!string.IsNullOrEmpty(logEvent.LoggerName)) {
            // Example: logger "Assemble.Common.Services.Foo" gives "Foo".
            var className = logEvent.LoggerName?.Split('.').Last();
            if (!string.IsNullOrEmpty(className)) {
                logglyEvent.Data.Add("ClassName", className);
            }
        }

        logglyEvent.Data.Add("Message", message);

        // GetAllProperties includes logical-context values and event properties, because the
        // constructor turned both on.
        var context = GetAllProperties(logEvent);
        foreach (var key in context.Keys) {
            logglyEvent.Data.AddIfAbsent(key, context[key]);
        }

        return logglyEvent;
    }

    /// <summary>
    /// Trace and Debug both map to Debug, and Fatal maps to Critical. Any other name is passed to
    /// LogglyException.Throw. Level.Alert is returned only if that call returns.
    /// </summary>
    private Level ToSyslogLevel(NLog.LogLevel nLogLevel) {
        switch (nLogLevel.Name) {
            case "Debug":
                return Level.Debug;
            case "Error":
                return Level.Error;
            case "Fatal":
                return Level.Critical;
            case "Info":
                return Level.Information;
            case "Trace":
                return Level.Debug;
            case "Warn":
                return Level.Warning;
            default:
                LogglyException.Throw("Failed to map level");
                return Level.Alert;
        }
    }
}
