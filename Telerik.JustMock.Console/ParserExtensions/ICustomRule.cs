namespace Telerik.JustMock.Console.ParserExtensions
{
    //Interface for making custom argument rules that the parser can validate and give a return value of true/false
    interface ICustomRule
    {
        //Method for validating the input arguments
        bool Validate(string[] args);
    }
}
