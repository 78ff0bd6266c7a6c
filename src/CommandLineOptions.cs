/*
 * Holds the switches parsed in Main: the XML settings path, whether to run as an interactive
 * process instead of a Windows service, and the service name.
 */
using System;
using xEngine.Framework.CommandLine;

namespace QueryServer
{
    public class CommandLineOptions
    {
        [Option("xmlpath", HelpText = "Full Path to the QueryServer XML file")]
        public String XmlPath { get; set; }
        
        [Option("interactive", HelpText = "Run QueryServer as an interactive process (vs windows service)")]
        public bool IsInteractive { get; set; }

        [Option("serviceName", HelpText = "Name of the Service")]
        public string ServiceName { get; set; }

    }
}
