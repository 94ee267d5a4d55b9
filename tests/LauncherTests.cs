/*
 * Starts the built launcher assembly under `dotnet` as a child process and checks its exit code,
 * its console output and the environment a /bin/sh runner receives from it. Run removes inherited
 * COR_ and CORECLR_ variables and then adds each test's own, so every case starts from a known
 * profiler environment. Vars turns the runner's env lines into a name-to-value map that the
 * assertions read. The cases rely on /bin/sh, env, grep and sort being present, and on the
 * launcher dll sitting in the test output directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Launcher.Tests
{
    public class LauncherTests
    {
        /// <summary>
        /// The profiler identifier the launcher is expected to put into COR_PROFILER and
        /// CORECLR_PROFILER; the tests compare it by exact string equality.
        /// </summary>
        const string OwnGuid = "{B7ABE522-A68F-44F2-925B-81E7488E9EC0}";
        const string ProgramName = "Telerik.JustMock.Console";

        // The runner: /bin/sh printing the profiler variables it sees, one per line.
        const string PrintEnv = "--command-args=-c \"env | grep -E '^(COR|CORECLR|JUSTMOCK)_' | sort\"";

        /// <summary>
        /// Runs the launcher as a user does, through its Main, with no profiler variables inherited
        /// but those in env.
        /// </summary>
        static (int Code, string Out, string Err) Run(IDictionary<string, string> env, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, ProgramName + ".dll"));
            foreach (var arg in args) info.ArgumentList.Add(arg);
            // The keys are copied with ToList before removal, because changing the collection
            // while enumerating it would throw; variables under any other prefix are still
            // inherited.
            foreach (var name in info.Environment.Keys.Where(name => name.StartsWith("COR_") || name.StartsWith("CORECLR_")).ToList()) info.Environment.Remove(name);
            // A null env adds nothing, and an entry here overwrites an inherited variable of the
            // same name.
            foreach (var pair in env ?? new Dictionary<string, string>()) info.Environment[pair.Key] = pair.Value;

            using var process = Process.Start(info);
            // Stderr is drained asynchronously while stdout is read to its end, so a child that
            // fills the stderr pipe cannot block forever while this side waits on stdout.
            var err = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            // Waiting for exit first is needed, since ExitCode throws while the process is still
            // running.
            process.WaitForExit();
            return (process.ExitCode, output, err.Result);
        }

        static (int Code, string Out, string Err) Run(params string[] args) => Run(null, args);

        /// <summary>
        /// Each line is split on its first '=' only, so values containing '=' stay whole; lines
        /// without '=' are dropped and a trailing '\r' is trimmed. For example, "PPID=123" becomes
        /// key PPID with value "123". A name printed twice makes ToDictionary throw and fails the
        /// test.
        /// </summary>
        static Dictionary<string, string> Vars(string output) =>
            output.Split('\n')
                .Select(line => line.TrimEnd('\r').Split('=', 2))
                .Where(parts => parts.Length == 2)
                .ToDictionary(parts => parts[0], parts => parts[1]);

        [Fact]
        public void RunAdvancedStartsRunnerWithProfilerEnvironmentAndReturnsItsExitCode()
        {
            // The shell's $PPID is the launcher's process id, so the instance variable must equal
            // it; exit 7 and the stderr line show the runner's exit code and error stream passing
            // through.
            var (code, output, err) = Run("runadvanced", "--no-logo", "-c", "/bin/sh",
                "--command-args=-c \"env | grep -E '^(COR|CORECLR|JUSTMOCK)_'; echo PPID=$PPID; echo to-stderr >&2; exit 7\"");

            Assert.Equal(7, code);
            Assert.Contains("to-stderr", err);
            var vars = Vars(output);
            Assert.Equal("1", vars["COR_ENABLE_PROFILING"]);
            Assert.Equal(OwnGuid, vars["COR_PROFILER"]);
            Assert.Equal("1", vars["CORECLR_ENABLE_PROFILING"]);
            Assert.Equal(OwnGuid, vars["CORECLR_PROFILER"]);
            Assert.Equal(vars["PPID"], vars["JUSTMOCK_INSTANCE"]);
        }

        [Theory]
        [InlineData(null, null)]
        [InlineData("--profiler-path-64", "_64")]
        [InlineData("--profiler-path-32", "_32")]
        public void ArchProfilerPathIsSetAndGenericOnlyWithoutOne(string archOption, string archSuffix)
        {
            // -p always sets the generic path; the theory appends an architecture path on top of
            // it.
            var args = new List<string> { "runadvanced", "--no-logo", "-p", "/generic", "-c", "/bin/sh", PrintEnv };
            if (archOption != null) args.AddRange(new[] { archOption, "/arch" });

            var vars = Vars(Run(args.ToArray()).Out);

            foreach (var runtime in new[] { "COR_", "CORECLR_" })
            {
                // Without an architecture option, the generic path goes to the unsuffixed variable
                // for both prefixes.
                if (archOption == null) Assert.Equal("/generic", vars[runtime + "PROFILER_PATH"]);
                else
                {
                    // With an architecture option, only the suffixed variable is set and the plain
                    // one must be absent.
                    Assert.Equal("/arch", vars[runtime + "PROFILER_PATH" + archSuffix]);
                    Assert.False(vars.ContainsKey(runtime + "PROFILER_PATH"));
                }
            }
        }

        [Fact]
        public void LinkExistingProfilerHandsOnTheEnabledProfilerOnlyWithTheOption()
        {
            var env = new Dictionary<string, string>
            {
                ["COR_ENABLE_PROFILING"] = "1",
                ["COR_PROFILER"] = "{11111111-2222-3333-4444-555555555555}",
                ["COR_PROFILER_PATH"] = "/other",
                ["COR_PROFILER_PATH_32"] = "/other32",
                ["COR_PROFILER_PATH_64"] = "/other64",
            };

            // With -l, the id and paths of the profiler that was already enabled are copied under
            // sink names, while COR_PROFILER itself is replaced by OwnGuid.
            var linked = Vars(Run(env, "runadvanced", "--no-logo", "-l", "-c", "/bin/sh", PrintEnv).Out);
            Assert.Equal("{11111111-2222-3333-4444-555555555555}", linked["JUSTMOCK_SINK_PROFILER"]);
            Assert.Equal("/other", linked["JUSTMOCK_SINK_PROFILER_PATH"]);
            Assert.Equal("/other32", linked["JUSTMOCK_SINK_PROFILER_PATH_32"]);
            Assert.Equal("/other64", linked["JUSTMOCK_SINK_PROFILER_PATH_64"]);
            Assert.Equal(OwnGuid, linked["COR_PROFILER"]);

            // The same environment without -l must yield no sink variables at all.
            var unlinked = Vars(Run(env, "runadvanced", "--no-logo", "-c", "/bin/sh", PrintEnv).Out);
            Assert.DoesNotContain(unlinked.Keys, name => name.StartsWith("JUSTMOCK_SINK_"));
        }

        [Fact]
        public void LinkExistingProfilerSkipsTheLaunchersOwnGuid()
        {
            var env = new Dictionary<string, string>
            {
                ["CORECLR_ENABLE_PROFILING"] = "1",
                ["CORECLR_PROFILER"] = OwnGuid.ToLower(),
                ["CORECLR_PROFILER_PATH"] = "/self",
            };

            var vars = Vars(Run(env, "runadvanced", "--no-logo", "-l", "-c", "/bin/sh", PrintEnv).Out);

            Assert.DoesNotContain(vars.Keys, name => name.StartsWith("JUSTMOCK_SINK_"));
        }

        [Fact]
        public void LinkExistingProfilerPrefersCoreClrWhenBothAreEnabled()
        {
            var env = new Dictionary<string, string>
            {
                ["COR_ENABLE_PROFILING"] = "1",
                ["COR_PROFILER"] = "{AAAAAAAA-0000-0000-0000-000000000000}",
                ["COR_PROFILER_PATH_64"] = "/cor64",
                ["CORECLR_ENABLE_PROFILING"] = "1",
                ["CORECLR_PROFILER"] = "{CCCCCCCC-0000-0000-0000-000000000000}",
                ["CORECLR_PROFILER_PATH_32"] = "/coreclr32",
            };

            var vars = Vars(Run(env, "runadvanced", "--no-logo", "-l", "-c", "/bin/sh", PrintEnv).Out);

            // The CORECLR profiler wins, yet its missing 64-bit path is filled from the COR value,
            // so the sink variables mix both sources.
            Assert.Equal("{CCCCCCCC-0000-0000-0000-000000000000}", vars["JUSTMOCK_SINK_PROFILER"]);
            Assert.Equal("/coreclr32", vars["JUSTMOCK_SINK_PROFILER_PATH_32"]);
            Assert.Equal("/cor64", vars["JUSTMOCK_SINK_PROFILER_PATH_64"]);
        }

        [Fact]
        public void LogoComesBeforeRunnerOutputUnlessHidden()
        {
            var lines = Run("runadvanced", "-c", "/bin/sh", "--command-args=-c \"echo runner-output\"").Out.Split('\n');
            Assert.StartsWith(ProgramName + " ", lines[0]);
            Assert.StartsWith("Copyright (C) ", lines[1]);
            Assert.True(Array.IndexOf(lines, "runner-output") > 1);

            var hidden = Run("runadvanced", "--no-logo", "-c", "/bin/sh", "--command-args=-c \"echo runner-output\"").Out;
            // With --no-logo, the runner's output is the very first text printed.
            Assert.StartsWith("runner-output", hidden);
            Assert.DoesNotContain("Copyright", hidden);
        }

        [Fact]
        public void MoreThanOneVerbIsRejectedWithoutStartingTheRunner()
        {
            // A repeated verb must give exit code 101, print the error and the verb's help, and
            // never start the shell.
            var (code, output, _) = Run("runadvanced", "runadvanced", "-c", "/bin/sh", "--command-args=-c \"echo runner-started\"");

            Assert.Equal(101, code);
            Assert.Contains("Multiple verbs cannot be used in a single command.", output);
            Assert.Contains("Run JustMock advanced mocking.", output);
            Assert.DoesNotContain("runner-started", output);
        }

        [Theory]
        [InlineData("Required option 'c, command' is missing.", "runadvanced", "-a", "x")]
        [InlineData("Option 'unknown' is unknown.", "runadvanced", "--unknown", "-c", "/bin/sh", "-a", "x")]
        [InlineData("Option 'No-Logo' is unknown.", "runadvanced", "--No-Logo", "-c", "/bin/sh", "-a", "x")]
        public void ArgumentErrorsPrintErrorAndHelp(string error, params string[] args)
        {
            // InlineData fills the params array; the "--No-Logo" case shows that option names are
            // matched case-sensitively, and every case expects exit code 102 with help that lists
            // -c.
            var (code, output, _) = Run(args);

            Assert.Equal(102, code);
            Assert.Contains(error, output);
            Assert.Contains("-c, --command", output);
        }

        [Fact]
        public void RunnerThatCannotStartExitsWith203()
        {
            // A runner path that does not exist gives exit code 203, with the start-up error
            // written to stderr rather than stdout.
            var (code, _, err) = Run("runadvanced", "--no-logo", "-c", "/no/such/runner", "-a", "x");

            Assert.Equal(203, code);
            Assert.Contains("An error occured while starting the provided application", err);
        }
    }
}
