using CommandLine;
using System;
using System.Linq;
using System.Reflection;

namespace Telerik.JustMock.Console.ParserExtensions
{
    static class Utils
    {
        /// <summary>
        /// Scans every loaded assembly; GetTypes can throw ReflectionTypeLoadException when some
        /// type cannot load.
        /// </summary>
        internal static Type[] GetDefinedVerbTypes() =>
            AppDomain.CurrentDomain
                        .GetAssemblies()
                        .SelectMany(assembly => assembly.GetTypes())
                        .Where(type => type.GetCustomAttribute(typeof(VerbAttribute)) != null)
                        .ToArray();

        internal static string[] GetDefinedVerbNames() =>
            GetDefinedVerbTypes()
                        .Select(type => type.GetCustomAttribute<VerbAttribute>().Name)
                        .ToArray();

        /// <summary>
        /// Stops at the first failing rule, so later rules don't run and only the first error is
        /// printed.
        /// </summary>
        internal static bool ValidateCustomRules(string[] args)
        {
            //This method calls the validate method of all rules in CustomRulesFactory. A new custom rule should be added to the .GetCustomRules() call in a separate line.
            foreach (var customRule in CustomRulesFactory.GetCustomRules())
            {
                if(!customRule.Validate(args))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
