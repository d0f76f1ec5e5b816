/*
 * Edits a WCF client XML configuration file in place through LINQ to XML: each call loads the
 * file, changes its system.serviceModel section and saves it back to the same path.
 * AddConfiguration replaces two binary-encoded custom bindings, two client endpoints paired with
 * them by index, and one endpoint behavior, creating missing parent elements through GetElement.
 * RemoveConfiguration deletes those same named entries plus a named behavior extension, skipping
 * absent sections instead of creating them. SetDefaultProxy switches every custom binding's http
 * or https transport to the system default proxy.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Assemble.Publisher.AddInManager
{
    /// <summary>
    /// Holds no instance state, and each public method reloads and resaves the file, so calls can
    /// come in any order.
    /// </summary>
    public class ConfigurationManipulator
    {
        /// <summary>
        /// The plain endpoint is paired with the http binding and the secure one with the https
        /// binding, by their order in EndpointNames.
        /// </summary>
        public const string WcfEndpointName = "ProjectService";
        public const string WcfSecureEndpointName = "SecureProjectService";
        /// <summary>
        /// Used both as the name of the behavior AddConfiguration writes and as the
        /// behaviorConfiguration of both endpoints, so the two always match.
        /// </summary>
        public const string WcfClientBehaviorName = "assembleBehavior";
        /// <summary>
        /// Name of a behaviorExtensions entry that AddConfiguration and RemoveConfiguration both
        /// delete; neither method adds it.
        /// </summary>
        public const string WcfClientMessageInspector = "AssembleClientMessageInspector";
        public const string WcfClientMessageInspectorType = "Assemble.Wcf.Client.ClientMessageInspector, Assemble.Wcf.Client";

        private const string DefaultProxyAttributeName = "useDefaultWebProxy";

        /// <summary>
        /// Transports, EndpointNames and ConfigurationNames are read in parallel by index: index 0
        /// pairs httpTransport, ProjectService and HttpBinaryEncoding, and index 1 pairs
        /// httpsTransport, SecureProjectService and HttpsBinaryEncoding. Reordering one array
        /// without the others pairs endpoints with the wrong binding.
        /// </summary>
        private static readonly string[] Transports = new[] { "httpTransport", "httpsTransport" };
        private static readonly string[] EndpointNames = new[] { WcfEndpointName, WcfSecureEndpointName };
        private static readonly string[] ConfigurationNames = new[] { "HttpBinaryEncoding", "HttpsBinaryEncoding" };

        /// <summary>
        /// Returns without change when the file is missing. Otherwise it removes and then re-adds
        /// each managed entry, so repeated calls leave one copy of each. Bindings, endpoints and
        /// behaviors with other names are kept, and contractName is written unchanged into both
        /// endpoints.
        /// </summary>
        public void AddConfiguration(string filename, string contractName)
        {
            if (!File.Exists(filename))
                return;

            var doc = XDocument.Load(filename);

            // Assumes a configuration root element; GetElement creates each missing child, so a
            // file without system.serviceModel gains one.
            var serviceModelElement = GetElement(doc.Element("configuration"), "system.serviceModel");
            var bindingsElement = GetElement(serviceModelElement, "bindings");
            var customBindingElement = GetElement(bindingsElement, "customBinding");

            var bindingElements = customBindingElement.Elements("binding");

            // remove all previous configurations
            foreach (var configurationName in ConfigurationNames)
            {
                if (bindingElements.Any(x => x.Attribute("name").Value == configurationName))
                {
                    foreach (var element in bindingElements.Where(x => x.Attribute("name").Value == configurationName))
                    {
                        element.Remove();
                    }
                }
            }
            // create new configurations
            for (var transportIndex = 0; transportIndex < Transports.Length; transportIndex++)
            {
                // Each binding pairs binary encoding with one transport. Reader quotas cap string
                // content and the name table at 5242880 characters, and maxReceivedMessageSize is
                // int.MaxValue, 2147483647. StreamedRequest streams requests while responses stay
                // buffered.
                customBindingElement.Add(
                    new XElement("binding", new XAttribute("name", ConfigurationNames[transportIndex]),
                        new XElement("binaryMessageEncoding",
                            new XElement("readerQuotas", new XAttribute("maxDepth", 128), new XAttribute("maxStringContentLength", 5242880), new XAttribute("maxArrayLength", 2147483646), new XAttribute("maxBytesPerRead", 4096), new XAttribute("maxNameTableCharCount", 5242880))),
                            new XElement(Transports[transportIndex], new XAttribute("maxReceivedMessageSize", int.MaxValue), new XAttribute("transferMode", "StreamedRequest"))));
            }

            // create client endpoint
            var clientElement = GetElement(serviceModelElement, "client");
            var clientEndpoints = clientElement.Elements("endpoint");

            // The endpoint index also selects the binding configuration, so ProjectService gets
            // HttpBinaryEncoding and SecureProjectService gets HttpsBinaryEncoding.
            for (var endpointIndex = 0; endpointIndex < EndpointNames.Length; endpointIndex++)
            {
                var endpointName = EndpointNames[endpointIndex];

                if (clientEndpoints.Any(x => x.Attribute("name").Value == endpointName))
                {
                    foreach (var element in clientEndpoints.Where(x => x.Attribute("name").Value == endpointName))
                    {
                        element.Remove();
                    }
                }

                // Links the endpoint to its custom binding by configuration name and to the shared
                // client behavior by name.
                clientElement.Add(
                     new XElement("endpoint", new XAttribute("name", endpointName),
                        new XAttribute("contract", contractName), new XAttribute("binding", "customBinding"),
                        new XAttribute("bindingConfiguration", ConfigurationNames[endpointIndex]),
                        new XAttribute("behaviorConfiguration", WcfClientBehaviorName)));
            }

            // remove client message inspector registration
            var extensionsElement = GetElement(serviceModelElement, "extensions");
            var behaviorExtensionsElement = GetElement(extensionsElement, "behaviorExtensions");
            // The string cast yields null for an add entry with no name attribute, so such an
            // entry is skipped rather than matched.
            if (behaviorExtensionsElement.Elements("add").Any(x => (string)x.Attribute("name") == WcfClientMessageInspector))
            {
                foreach (var element in behaviorExtensionsElement.Elements("add").Where(x => (string)x.Attribute("name") == WcfClientMessageInspector))
                {
                    element.Remove();
                }
            }

            // add client behavior
            var behaviorsElement = GetElement(serviceModelElement, "behaviors");
            var endpointBehaviorsElement = GetElement(behaviorsElement, "endpointBehaviors");
            if (endpointBehaviorsElement.Elements("behavior").Any(x => (string)x.Attribute("name") == WcfClientBehaviorName))
            {
                foreach (var element in endpointBehaviorsElement.Elements("behavior").Where(x => (string)x.Attribute("name") == WcfClientBehaviorName))
                {
                    element.Remove();
                }
            }
            // The behavior raises the data contract serializer's object graph limit to 2147483647
            // items, the same value as int.MaxValue.
            endpointBehaviorsElement.Add(new XElement("behavior", new XAttribute("name", WcfClientBehaviorName),
                new XElement("dataContractSerializer", new XAttribute("maxItemsInObjectGraph", "2147483647"))));

            // Every edit above reaches disk only here, and the save overwrites the source file.
            doc.Save(filename);
        }

        /// <summary>
        /// Unlike AddConfiguration, this method only looks elements up and never creates them. Each
        /// removal step is skipped when its parent element is null.
        /// </summary>
        public void RemoveConfiguration(string filename)
        {
            var doc = XDocument.Load(filename);

            // Element returns null for a missing system.serviceModel section, and the
            // null-conditional lookups below carry that through to a save of the unchanged
            // document.
            var serviceModelElement = doc.Element("configuration").Element("system.serviceModel");
            if (serviceModelElement != null)
            {
                var bindingsElement = serviceModelElement.Element("bindings");
                var customBindingElement = bindingsElement?.Element("customBinding");

                if (customBindingElement != null)
                {
                    var bindingElements = customBindingElement.Elements("binding");

                    // remove all previous configurations
                    foreach (var configurationName in ConfigurationNames)
                    {
                        if (bindingElements.Any(x => x.Attribute("name").Value == configurationName))
                        {
                            foreach (var element in bindingElements.Where(x => x.Attribute("name").Value == configurationName))
                            {
                                element.Remove();
                            }
                        }
                    }
                }
            }
            // remove client endpoints
            var clientElement = serviceModelElement?.Element("client");
            if (clientElement != null)
            {
                var clientEndpoints = clientElement.Elements("endpoint");

                // Only endpoints whose name matches one of the two managed names are removed; all
                // others in the client section stay.
                foreach (var endpointName in EndpointNames)
                {
                    if (clientEndpoints != null && clientEndpoints.Any(x => x.Attribute("name").Value == endpointName))
                    {
                        foreach (var element in clientEndpoints.Where(x => x.Attribute("name").Value == endpointName))
                        {
                            element.Remove();
                        }
                    }
                }

                // remove client message inspector registration
                var extensionsElement = serviceModelElement.Element("extensions");
                var behaviorExtensionsElement = extensionsElement?.Element("behaviorExtensions");
                if (behaviorExtensionsElement != null)
                {
                    if (behaviorExtensionsElement.Elements("add").Any(x =>
                        x.Attribute("name").Value == WcfClientMessageInspector))
                    {
                        foreach (var element in behaviorExtensionsElement.Elements("add").Where(x =>
                            x.Attribute("name").Value == WcfClientMessageInspector))
                        {
                            element.Remove();
                        }
                    }
                }

                // remove client behavior
                var behaviorsElement = serviceModelElement.Element("behaviors");
                var endpointBehaviorsElement = behaviorsElement?.Element("endpointBehaviors");
                if (endpointBehaviorsElement != null)
                {
                    // The string cast makes a behavior without a name attribute compare as null,
                    // so it is never removed here.
                    if (endpointBehaviorsElement.Elements("behavior").Any(x =>
                        (string)x.Attribute("name") == WcfClientBehaviorName))
                    {
                        foreach (var element in endpointBehaviorsElement.Elements("behavior").Where(x =>
                            (string)x.Attribute("name") == WcfClientBehaviorName))
                        {
                            element.Remove();
                        }
                    }
                }
            }

            // Saves whether or not anything was removed.
            doc.Save(filename);
        }

        /// <summary>
        /// Returns without change when the file is missing. Otherwise it visits every binding under
        /// customBinding, not only the two managed ones. For each httpTransport or httpsTransport
        /// child it drops proxyAddress and sets useDefaultWebProxy to true; a binding with neither
        /// transport is left unchanged.
        /// </summary>
        public void SetDefaultProxy(string filename)
        {
            // Load the xml doc
            // Find the custom bindings
            // Delete the proxyAddress attribute
            // Add/update useDefaultWebProxy
            if (File.Exists(filename))
            {
                var doc = XDocument.Load(filename);

                // The ProxyAddress property is not available on an ISharedBindingElementExtensionElement
                // so this brute force method must be used instead
                var ele = GetElement(GetElement(GetElement(doc.Element("configuration"),
                    "system.serviceModel"),
                    "bindings"),
                    "customBinding");
                foreach (var bindingConfigEle in ele.Elements("binding"))
                {
                    // Both transport names are checked for each binding, so a binding holding both
                    // transports gets both updated.
                    for (var transportIndex = 0; transportIndex < Transports.Length; transportIndex++)
                    {
                        var transportEle = bindingConfigEle.Element(Transports[transportIndex]);
                        if (transportEle == null)
                            continue;

                        {
                            // remove proxy address
                            var proxyAddrAttrib = transportEle.Attribute("proxyAddress");
                            proxyAddrAttrib?.Remove();
                        }

                        {
                            // Overwrites an existing value such as false, or adds the attribute
                            // when it is absent, so the transport ends with one useDefaultWebProxy
                            // set to true.
                            var proxyAddrAttrib = transportEle.Attribute(DefaultProxyAttributeName);
                            if (proxyAddrAttrib != null)
                            {
                                proxyAddrAttrib.SetValue("true");
                            }
                            else
                            {
                                transportEle.Add(new XAttribute(DefaultProxyAttributeName, "true"));
                            }
                        }
                    }
                }

                doc.Save(filename);
            }
        }

        /// <summary>
        /// Returns the first child with the given name, appending an empty one when none exists, so
        /// callers can chain lookups without null checks. The parent must itself be non-null.
        /// </summary>
        private static XElement GetElement(XElement parent, string name)
        {
            var element = parent.Element(name);

            if (element != null) return element;
            //ele won't be null from here forward

            parent.Add(new XElement(name));
            // The re-query finds the element just appended, since no earlier child had this name.
            element = parent.Element(name);

            return element;
        }
    }
}
