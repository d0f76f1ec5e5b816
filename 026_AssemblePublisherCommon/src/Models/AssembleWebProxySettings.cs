/*
 * Holds the client's web proxy choice for its WCF connections and keeps it in step with the
 * connections config file beside the running assembly. The constructor sets the file paths and
 * loads the current values at once. Save checks that the two properties agree, then writes them
 * into both the HTTP and HTTPS binding transports. Reading looks only at the HTTPS binding, while
 * Save writes both.
 */
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Assemble.Publisher.Common.Models
{
    public class AssembleWebProxySettings
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private const string APPDATA_SUBDIRECTORY = "Assemble";
        private string _tempSavePath;
        /// <summary>
        /// The config path sits beside the executing assembly, and a same-named file under the
        /// local application data Assemble folder is where Save stages its output; a failed first
        /// read is ignored here, leaving false and null.
        /// </summary>
        public AssembleWebProxySettings(string configFileName = "assemble.connections.config")
        {
            string exeDirectory = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            ConfigFilePath = Path.Combine(exeDirectory, configFileName);
            string localAppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), APPDATA_SUBDIRECTORY);
            _tempSavePath = Path.Combine(localAppDataPath, configFileName);
            TryReadAssembleProxySettings();
        }

        public string ConfigFilePath { get; set; }

        /// <summary>
        /// Returns false instead of throwing when the file cannot be loaded or an attribute cannot
        /// be parsed, and any value assigned before the failure stays set; returns true, changing
        /// nothing, when the binding or transport element is absent.
        /// </summary>
        public bool TryReadAssembleProxySettings()
        {
            try
            {
                XElement configXml = XElement.Load(ConfigFilePath);
                XElement httpsBinding = GetHttpsBindingElement(configXml);
                if (httpsBinding != null)
                {
                    XElement httpsTransport = httpsBinding.Element("httpsTransport");
                    if ( httpsTransport != null)
                    {
                        // A missing attribute counts as true, and bool.Parse accepts the "True" or
                        // "False" text that Save writes, ignoring case.
                        UseDefaultWebProxy = bool.Parse(httpsTransport.Attribute("useDefaultWebProxy")?.Value ?? "true");
                        ProxyAddress = new Uri(httpsTransport.Attribute("proxyAddress")?.Value ?? "");
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool UseDefaultWebProxy { get; set; }

        public Uri ProxyAddress { get; set; }

        public void Save()
        {
            // An explicit address and the system default proxy cannot both be set, so this pair is
            // rejected before the file is touched.
            if (UseDefaultWebProxy && ProxyAddress != null)
            {
                throw new InvalidOperationException("You cannot specify an explicit Proxy Address as well as UseDefaultWebProxy=true");
            }

            XElement configXml = XElement.Load(ConfigFilePath);

            XElement httpBinding = GetHttpBindingElement(configXml);
            if (httpBinding != null)
            {
                XElement httpTransport = httpBinding.Element("httpTransport");
                if (httpTransport != null)
                {
                    httpTransport.SetAttributeValue("useDefaultWebProxy", UseDefaultWebProxy.ToString());
                    // A null ProxyAddress passes null, which removes the attribute rather than
                    // writing an empty value.
                    httpTransport.SetAttributeValue("proxyAddress", ProxyAddress?.ToString());
                }
            }

            XElement httpsBinding = GetHttpsBindingElement(configXml);
            if (httpsBinding != null)
            {
                XElement httpsTransport = httpsBinding.Element("httpsTransport");
                if (httpsTransport != null)
                {
                    httpsTransport.SetAttributeValue("useDefaultWebProxy", UseDefaultWebProxy.ToString());
                    httpsTransport.SetAttributeValue("proxyAddress", ProxyAddress?.ToString());
                }
            }

            // The edited document goes to the staging copy first, which is then copied over the
            // real config file.
            configXml.Save(_tempSavePath);
            File.Copy(_tempSavePath, ConfigFilePath, true);
        }

        /// <summary>
        /// Searches the whole document and returns the first binding element with this name, or
        /// null if there is none; the HTTP version below works the same way.
        /// </summary>
        private static XElement GetHttpsBindingElement(XElement configXml)
        {
            return configXml.Descendants("binding")
                .FirstOrDefault(x => (string)x.Attribute("name") == "HttpsBinaryEncoding");
        }

        private static XElement GetHttpBindingElement(XElement configXml)
        {
            return configXml.Descendants("binding")
                .FirstOrDefault(x => (string)x.Attribute("name") == "HttpBinaryEncoding");
        }
    }
}
