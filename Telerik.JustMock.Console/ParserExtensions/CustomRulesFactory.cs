namespace Telerik.JustMock.Console.ParserExtensions
{
    /// <summary>
    /// Lists every rule checked before argument parsing, in the order they run.
    /// </summary>
    static class CustomRulesFactory
    {
        //This method acts as a provider for all custom rules. After the implementation of a rule class add an instance of this class to the return array.
        internal static ICustomRule[] GetCustomRules()
        {
            // Each new rule goes in this array.
            return new ICustomRule[] { new UseOneVerbRule() };
        }
    }
}
