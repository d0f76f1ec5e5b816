/*
 * Holds two regex patterns, each capturing a group named name, seeded with defaults that the
 * setters may replace.
 */
using Assemble.Revit.StructuredStorage;
using CommandLine;
using NLog;
using System.CodeDom.Compiler;

namespace Assemble.Publishing
{
    public class PublishConfiguration
    {
        public PublishConfiguration ()
        {
            ProjectNameExpression = "(?<name>.+)";
            // For "Tower.rvt" the name group captures "Tower".
            ModelNameExpression = @"(?<name>.+)\.rvt";
        }

        public string ProjectNameExpression { get; set; }
        public string ModelNameExpression { get; set; }
    }
}
