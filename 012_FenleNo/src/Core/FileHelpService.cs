/*
 * Builds a HelpConfig by reading an XML file at HelpFilePath, pairing the caller's base
 * application URL with the URLs and help items under the file's root element. The file is loaded
 * again on every call, so a change to the file or to HelpFilePath shows up on the next call.
 */
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities.Help;
using FenleNo.Interfaces;
using System.Linq;
using System.Xml.Linq;

namespace FenleNo.Core
{
    public class FileHelpService : IHelpService
    {
        public string HelpFilePath { get; set; }

        public FileHelpService(string helpFilePath)
        {
            HelpFilePath = helpFilePath;
        }

        public HelpConfig GetHelpConfig(string baseApplicationUrl)
        {
            // XDocument.Load throws if the file cannot be read or is not well-formed XML.
            var document = XDocument.Load(HelpFilePath);
            var rootElement = document.Root;

            // Each named child must exist, since Element returns null for a missing one and
            // reading Value then throws; every HelpItem likewise needs Key, PathRegEx and Url, and
            // no HelpItem elements gives an empty list.
            var helpConfig = new HelpConfig
                             {
                                 BaseApplicationUrl = baseApplicationUrl,
                                 BaseHelpUrl = rootElement.Element("BaseHelpUrl").Value,
                                 DefaultHelpUrl = rootElement.Element("DefaultHelpUrl").Value,
                                 ADSKKnowledgeUrl = rootElement.Element("ADSKKnowledgeUrl").Value,
                                 ADSKKnowledgeForumUrl = rootElement.Element("ADSKKnowledgeForumUrl").Value,

                                 HelpItems = rootElement.Element("HelpItems").Elements("HelpItem")
                                 .Select(
                                         element => new HelpItem
                                                    {
                                                        Key = element.Element("Key").Value,
                                                        PathRegEx = element.Element("PathRegEx").Value,
                                                        Url = element.Element("Url").Value
                                                    })
                                 .ToList()
                             };

            return helpConfig;
        }
    }
}
