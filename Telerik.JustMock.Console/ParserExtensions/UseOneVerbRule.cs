/*
 * Rejects a command line that names more than one defined verb, printing an error with the verb
 * help and returning false so Main stops before parsing.
 */
using CommandLine.Text;
using System;
using System.Linq;

namespace Telerik.JustMock.Console.ParserExtensions
{
    class UseOneVerbRule : ICustomRule
    {
        public bool Validate(string[] args)
        {
            if(NumberOfVerbsInArgs(args) > 1)
            {
                System.Console.WriteLine(GetHelpText());
                return false;
            }

            return true;
        }

        private static int NumberOfVerbsInArgs(string[] args)
        {
            var verbNames = Utils.GetDefinedVerbNames();

            // Each argument exactly equal to a verb name counts, so a repeated verb such as
            // "runadvanced runadvanced" gives 2 and fails.
            return args.Where(arg => verbNames.Contains(arg)).Count();
        }

        private static string GetHelpText()
        {
            HelpText verbsHelp = new HelpText(HeadingInfo.Default, CopyrightInfo.Default)
            {
                AddNewLineBetweenHelpSections = true,
                AddEnumValuesToHelpText = true
            }
                .AddPreOptionsText("ERROR(S):" + Environment.NewLine + "Multiple verbs cannot be used in a single command.")
                .AddVerbs(typeof(RunAdvancedOptions));

            return verbsHelp.ToString();
        }
    }
}
