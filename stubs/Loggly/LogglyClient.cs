// Stand-in for the Loggly client (namespaces Loggly, Loggly.Transports.Syslog), written from the calls
// in 031's LogglyTarget: events are posted as one batch, one JSON object a line, to the bulk endpoint
// {scheme}://{EndpointHostname}:{EndpointPort}/bulk/{CustomerToken}/tag/{tags}/ of LogglyConfig.Instance;
// the environment variable LOGGLY_URL, when set, replaces {scheme}://{EndpointHostname}:{EndpointPort}.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Loggly.Config;
using Loggly.Transports.Syslog;
using Newtonsoft.Json;

namespace Loggly.Transports.Syslog
{
    public enum Level
    {
        Emergency,
        Alert,
        Critical,
        Error,
        Warning,
        Notice,
        Information,
        Debug
    }

    public class SyslogHeader
    {
        public int MessageId { get; set; }
        public Level Level { get; set; } = Level.Information;
    }
}

namespace Loggly
{
    public enum ResponseCode
    {
        Unknown,
        Success,
        AssumedSuccess,
        Error
    }

    public class LogResponse
    {
        public ResponseCode Code { get; set; }
        public string Message { get; set; }

        public override string ToString() => $"{Code}: {Message}";
    }

    public class LogglyException : Exception
    {
        public LogglyException(string message) : base(message)
        {
        }

        public static void Throw(string message)
        {
            throw new LogglyException(message);
        }
    }

    public class MessageData : Dictionary<string, object>
    {
        public void AddIfAbsent(string key, object value)
        {
            if (!ContainsKey(key))
                Add(key, value);
        }
    }

    public class LogglyEvent
    {
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public SyslogHeader Syslog { get; } = new SyslogHeader();
        public MessageData Data { get; } = new MessageData();
    }

    public class LogglyClient
    {
        private static readonly HttpClient Http = new HttpClient();

        public async Task<LogResponse> Log(IEnumerable<LogglyEvent> events)
        {
            var config = LogglyConfig.Instance;
            var batch = events.Where(e => e != null).ToList();
            if (!config.IsEnabled || batch.Count == 0)
                return new LogResponse { Code = ResponseCode.AssumedSuccess, Message = "Nothing sent" };

            var transport = config.Transport;
            var scheme = transport.LogTransport == LogTransport.Https ? "https" : "http";
            var tags = string.Join(",", config.TagConfig.Tags.Select(t => Uri.EscapeDataString(t.Value ?? string.Empty)));
            var endpoint = Environment.GetEnvironmentVariable("LOGGLY_URL")?.TrimEnd('/') ?? $"{scheme}://{transport.EndpointHostname}:{transport.EndpointPort}";
            var url = $"{endpoint}/bulk/{config.CustomerToken}/tag/{tags}/";

            var body = string.Join("\n", batch.Select(e =>
            {
                var fields = new Dictionary<string, object>(e.Data) { ["timestamp"] = e.Timestamp.ToUniversalTime().ToString("o"), ["syslog.level"] = e.Syslog.Level.ToString() };
                return JsonConvert.SerializeObject(fields);
            }));
            using (var response = await Http.PostAsync(url, new StringContent(body, Encoding.UTF8, "text/plain")).ConfigureAwait(false))
            {
                return new LogResponse
                {
                    Code = response.IsSuccessStatusCode ? ResponseCode.Success : ResponseCode.Error,
                    Message = $"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync().ConfigureAwait(false)}"
                };
            }
        }
    }
}
