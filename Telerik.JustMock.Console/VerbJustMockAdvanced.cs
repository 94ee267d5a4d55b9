/*
 * Prepares and launches the test runner with profiling turned on through environment variables.
 * ConfigureProcess first, when asked, copies a profiler already enabled in this process's
 * environment into JUSTMOCK_SINK variables, then sets the profiler variables for the child to the
 * fixed GUID and the given paths. ProcessRunAdvancedOptions prints the logo unless suppressed and
 * returns InvokeTestRunner's exit code.
 */
using CommandLine.Text;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Telerik.JustMock.Console
{
    static class VerbJustMockAdvanced
    {
        /// <summary>
        /// Maps each COR_ profiler path variable to the sink variable that receives its value when
        /// linking.
        /// </summary>
        static List<Tuple<string, string>> corVarPairs = new List<Tuple<string, string>>(new[] {
            Tuple.Create("COR_PROFILER_PATH_64", "JUSTMOCK_SINK_PROFILER_PATH_64"),
            Tuple.Create("COR_PROFILER_PATH_32", "JUSTMOCK_SINK_PROFILER_PATH_32"),
            Tuple.Create("COR_PROFILER_PATH", "JUSTMOCK_SINK_PROFILER_PATH"),
            });

        /// <summary>
        /// Same mapping for the CORECLR_ variables; both lists target the same sink names.
        /// </summary>
        static List<Tuple<string, string>> coreclrVarPairs = new List<Tuple<string, string>>(new[] {
            Tuple.Create("CORECLR_PROFILER_PATH_64", "JUSTMOCK_SINK_PROFILER_PATH_64"),
            Tuple.Create("CORECLR_PROFILER_PATH_32", "JUSTMOCK_SINK_PROFILER_PATH_32"),
            Tuple.Create("CORECLR_PROFILER_PATH", "JUSTMOCK_SINK_PROFILER_PATH"),
            });

        /// <summary>
        /// Copies only the source variables that are present; the caller upper-cased the keys, so
        /// lookups use upper-case names.
        /// </summary>
        static void SetupSinkProfilerPaths(ProcessStartInfo startupInfo, Dictionary<string, string> profilerVars, List<Tuple<string, string>> varPairs)
        {
            foreach (var varPair in varPairs)
            {
                if (profilerVars.ContainsKey(varPair.Item1))
                {
                    startupInfo.EnvironmentVariables[varPair.Item2] = profilerVars[varPair.Item1];
                }
            }
        }

        internal static int ProcessRunAdvancedOptions(RunAdvancedOptions opt)
        {
            var info = ConfigureProcess(opt);

            // ConfigureProcess runs before this try, so an exception while building the start info
            // leaves this method instead of returning 203.
            try
            {
                if (!opt.NoLogo)
                {
                    System.Console.Write($"{HeadingInfo.Default}{Environment.NewLine}{CopyrightInfo.Default}{Environment.NewLine}{Environment.NewLine}");
                }

                return InvokeTestRunner.ExecuteTestRunner(info);
            }
            catch (Exception ex)
            {
                System.Console.Error.WriteLine("An error occured while starting the provided application: {0}", ex);
                return 203;
            }
        }

        static ProcessStartInfo ConfigureProcess(RunAdvancedOptions opt)
        {
            var info = new ProcessStartInfo();
            // Shell execution must be off for the output and error redirection that
            // InvokeTestRunner reads.
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;

            //This block allows custom profilers to be connected to the profiler sink args
            if (opt.LinkExistingProfiler)
            {
                // Keys are upper-cased for both matching and storage, so "cor_profiler" and
                // "COR_PROFILER" are treated alike.
                var environmentVariables = Environment.GetEnvironmentVariables()
                    .OfType<System.Collections.DictionaryEntry>()
                    .Where(entry => entry.Key.ToString().ToUpper().StartsWith("COR_") || entry.Key.ToString().ToUpper().StartsWith("CORECLR_"))
                    .ToDictionary(entry => entry.Key.ToString().ToUpper(), entry => entry.Value.ToString());

                // Links only when profiling is enabled with exactly "1" and the profiler GUID
                // differs, ignoring case, from the one assigned below, so the sink never points
                // back at it.
                if (environmentVariables.ContainsKey("COR_ENABLE_PROFILING") && environmentVariables["COR_ENABLE_PROFILING"] == "1" && environmentVariables.ContainsKey("COR_PROFILER")
                    && environmentVariables["COR_PROFILER"].ToUpper() != "{B7ABE522-A68F-44F2-925B-81E7488E9EC0}")
                {
                    info.EnvironmentVariables["JUSTMOCK_SINK_PROFILER"] = environmentVariables["COR_PROFILER"];
                    SetupSinkProfilerPaths(info, environmentVariables, corVarPairs);
                }

                // Runs after the COR_ block, so when both runtimes have a profiler the CoreCLR
                // values overwrite JUSTMOCK_SINK_PROFILER and any shared sink path names.
                if (environmentVariables.ContainsKey("CORECLR_ENABLE_PROFILING") && environmentVariables["CORECLR_ENABLE_PROFILING"] == "1" && environmentVariables.ContainsKey("CORECLR_PROFILER")
                    && environmentVariables["CORECLR_PROFILER"].ToUpper() != "{B7ABE522-A68F-44F2-925B-81E7488E9EC0}")
                {
                    info.EnvironmentVariables["JUSTMOCK_SINK_PROFILER"] = environmentVariables["CORECLR_PROFILER"];
                    SetupSinkProfilerPaths(info, environmentVariables, coreclrVarPairs);
                }
            }

            // Set after the linking step, so these values replace any profiler settings already
            // present in the child's environment.
            info.EnvironmentVariables["COR_ENABLE_PROFILING"] = "1";
            info.EnvironmentVariables["COR_PROFILER"] = "{B7ABE522-A68F-44F2-925B-81E7488E9EC0}";
            info.EnvironmentVariables["CORECLR_ENABLE_PROFILING"] = "1";
            info.EnvironmentVariables["CORECLR_PROFILER"] = "{B7ABE522-A68F-44F2-925B-81E7488E9EC0}";

            // Each path feeds both the COR_ and CORECLR_ variable of its architecture, and both
            // architectures may be set together.
            if (!string.IsNullOrEmpty(opt.ProfilerPath64))
            {
                info.EnvironmentVariables["COR_PROFILER_PATH_64"] = opt.ProfilerPath64;
                info.EnvironmentVariables["CORECLR_PROFILER_PATH_64"] = opt.ProfilerPath64;
            }

            if (!string.IsNullOrEmpty(opt.ProfilerPath32))
            {
                info.EnvironmentVariables["COR_PROFILER_PATH_32"] = opt.ProfilerPath32;
                info.EnvironmentVariables["CORECLR_PROFILER_PATH_32"] = opt.ProfilerPath32;
            }

            // The generic path applies only when no architecture path was given: with -p a.dll and
            // --profiler-path-64 b.dll, only the _64 variables are set and a.dll is ignored.
            if(string.IsNullOrEmpty(opt.ProfilerPath64) && string.IsNullOrEmpty(opt.ProfilerPath32) && !string.IsNullOrEmpty(opt.ProfilerPath))
            {
                info.EnvironmentVariables["COR_PROFILER_PATH"] = opt.ProfilerPath;
                info.EnvironmentVariables["CORECLR_PROFILER_PATH"] = opt.ProfilerPath;
            }

            info.EnvironmentVariables["JUSTMOCK_INSTANCE"] = Environment.ProcessId.ToString();

            info.FileName = opt.CommandPath;
            info.Arguments = opt.CommandArgs;

            return info;
        }
    }
}
