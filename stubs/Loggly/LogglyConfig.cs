// Stand-in for the Loggly client's configuration (Loggly.Config), written from the calls in
// 031's LogglyTarget: one shared config with token, application name, transport and tags.
using System;
using System.Collections.Generic;

namespace Loggly.Config
{
    public enum LogTransport
    {
        Https,
        Http
    }

    public interface ITag
    {
        string Value { get; }
    }

    public class SimpleTag : ITag
    {
        private string _value;

        public string Formatter { get; set; } = "{0}";

        public virtual string Value
        {
            get => _value;
            set => _value = value;
        }
    }

    public class HostnameTag : SimpleTag
    {
        public override string Value => string.Format(Formatter, Environment.MachineName);
    }

    public class ApplicationNameTag : SimpleTag
    {
        public override string Value => string.Format(Formatter, LogglyConfig.Instance.ApplicationName);
    }

    public class TransportConfiguration
    {
        public string EndpointHostname { get; set; } = "logs-01.loggly.com";
        public int EndpointPort { get; set; } = 443;
        public LogTransport LogTransport { get; set; } = LogTransport.Https;
    }

    public class TagConfiguration
    {
        public List<ITag> Tags { get; } = new List<ITag>();
    }

    public interface ILogglyConfig
    {
        string CustomerToken { get; set; }
        string ApplicationName { get; set; }
        bool IsEnabled { get; set; }
        TransportConfiguration Transport { get; }
        TagConfiguration TagConfig { get; }
    }

    public class LogglyConfig : ILogglyConfig
    {
        public static LogglyConfig Instance { get; } = new LogglyConfig();

        public string CustomerToken { get; set; }
        public string ApplicationName { get; set; }
        public bool IsEnabled { get; set; } = true;
        public TransportConfiguration Transport { get; } = new TransportConfiguration();
        public TagConfiguration TagConfig { get; } = new TagConfiguration();
    }
}
