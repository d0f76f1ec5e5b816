/*
 * Command-line options bound by CommandLineParser; the required Mode picks the action Program
 * runs.
 */
using CommandLine;

namespace Assemble.Publisher.AddInManager
{
    public class Options
    {
        [Option('m', "mode", Required = true)]
        public string Mode { get; set; }

        [Option('c', "configurationFilename")]
        public string ConfigurationFilename { get; set; }

        [Option('v', "verbose", Default = false)]
        public bool Verbose { get; set; }

        /// <summary>
        /// When set, install searches for each add-in DLL starting higher up the folder tree.
        /// </summary>
        [Option('d', "developer", Default = false)]
        public bool Developer { get; set; }
    }
}
