/*
 * Checks the custom rules first and returns 101 if any fails, then parses the arguments into
 * RunAdvancedOptions and returns the runner's exit code, or 102 on any parse error.
 */
using CommandLine;
using System;
using System.Collections.Generic;
using Telerik.JustMock.Console.ParserExtensions;

namespace Telerik.JustMock.Console
{
    class Program
    {
        static int Main(string[] args)
        {
            if (!Utils.ValidateCustomRules(args))
            {
                return 101;
            }

            var parser = new Parser(settings =>
            {
                settings.HelpWriter = System.Console.Out;
                // Unknown options fail parsing instead of being skipped, option names must match
                // case exactly, and tokens after "--" are taken as values.
                settings.IgnoreUnknownArguments = false;
                settings.CaseSensitive = true;
                settings.EnableDashDash = true;
            });

            return parser.ParseArguments<RunAdvancedOptions>(args)
              .MapResult(
                (RunAdvancedOptions opts) => VerbJustMockAdvanced.ProcessRunAdvancedOptions(opts),
                (IEnumerable<Error> errs) => 102);
        }
    }
}
