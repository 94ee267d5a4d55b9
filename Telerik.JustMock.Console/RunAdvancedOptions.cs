/*
 * Declares the options of the runadvanced verb, which ConfigureProcess turns into profiler
 * environment variables and the command line of the test runner it starts.
 */
using CommandLine;

namespace Telerik.JustMock.Console
{
    /// <summary>
    /// This verb name is what UseOneVerbRule counts in the raw arguments.
    /// </summary>
    [Verb("runadvanced", HelpText = "Run JustMock advanced mocking.")]
    class RunAdvancedOptions
    {
        [Option("profiler-path-32", Required = false, HelpText = "Path to the x86 architecture JustMock profiler.")]
        public string ProfilerPath32 { get; set; }
        [Option("profiler-path-64", Required = false, HelpText = "Path to the x64 architecture JustMock profiler.")]
        public string ProfilerPath64 { get; set; }
        /// <summary>
        /// Used only when neither architecture-specific path is given.
        /// </summary>
        [Option('p', "profiler-path", Required = false, HelpText = "Path to the default architecture JustMock profiler.")]
        public string ProfilerPath { get; set; }
        /// <summary>
        /// When true, ConfigureProcess forwards a profiler already enabled in this process's
        /// environment to the JUSTMOCK_SINK variables.
        /// </summary>
        [Option('l', "link-existing-profiler", Required = false, Default = false, HelpText ="Enable integration with 3-rd party profiler setup found in the current environment: \"false\" - disable the intergration; \"true\" - enable the integration.")]
        public bool LinkExistingProfiler { get; set; }
        [Option('c', "command", Required = true, HelpText = "Path to the test runner executable.")]
        public string CommandPath { get; set; }
        /// <summary>
        /// Passed unchanged as the runner's single argument string.
        /// </summary>
        [Option('a', "command-args", Required = true, HelpText = "Arguments passed to the test runner executable")]
        public string CommandArgs { get; set; }
        [Option("no-logo", Default = false, Required = false, HelpText = "Hide logo header and copyright notice: \"false\" - display logo header and copyright notice; \"true\" - hide logo header and copyright notice.")]
        public bool NoLogo { get; set; }
    }
}
