// Stand-in for Autodesk Revit's RevitAPI.dll (Autodesk.Revit.Exceptions): own code written from the add-in's callers.
namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.ApplicationException
    {
        public ApplicationException() { }
        public ApplicationException(string message) : base(message) { }
    }
    public class ArgumentException : ApplicationException
    {
        public ArgumentException() { }
        public ArgumentException(string message) : base(message) { }
        public ArgumentException(string message, string paramName) : base(message) { ParamName = paramName; }
        public string ParamName { get; }
    }
    public class ArgumentNullException : ArgumentException
    {
        public ArgumentNullException(string paramName) : base("The input argument \"" + paramName + "\" is null.", paramName) { }
    }
    public class ArgumentOutOfRangeException : ArgumentException
    {
        public ArgumentOutOfRangeException(string message) : base(message) { }
        public ArgumentOutOfRangeException(string paramName, string message) : base(message, paramName) { }
    }
    public class ArgumentsInconsistentException : ArgumentException
    {
        public ArgumentsInconsistentException(string message) : base(message) { }
    }
    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }
    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException(string message) : base(message) { }
    }
    public class RegenerationFailedException : ApplicationException { }
    public class FileNotFoundException : ApplicationException
    {
        public FileNotFoundException(string message) : base(message) { }
    }
}
