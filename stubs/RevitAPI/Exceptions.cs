// Stand-in for Revit's API (RevitAPI): the exceptions the API throws.
namespace Autodesk.Revit.Exceptions
{
    /// <summary>
    /// In Revit these exceptions share the base Autodesk.Revit.Exceptions.ApplicationException;
    /// here each derives straight from System.Exception, so no common Revit base catches them.
    /// </summary>
    public class ArgumentException : System.Exception
    {
        public ArgumentException(string message) : base(message) { }
    }

    public class ArgumentNullException : ArgumentException
    {
        public ArgumentNullException(string paramName) : base($"The argument {paramName} is null.") { }
    }

    public class ArgumentOutOfRangeException : ArgumentException
    {
        public ArgumentOutOfRangeException(string paramName, string message) : base($"{paramName}: {message}") { }
    }

    public class ArgumentsInconsistentException : ArgumentException
    {
        public ArgumentsInconsistentException(string message) : base(message) { }
    }

    public class InvalidOperationException : System.Exception
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException(string message) : base(message) { }
    }

    public class InvalidObjectException : InvalidOperationException
    {
        public InvalidObjectException(string message) : base(message) { }
    }

    /// <summary>The user cancelled an interactive operation (such as picking).</summary>
    public class OperationCanceledException : System.Exception
    {
        public OperationCanceledException(string message) : base(message) { }
    }
}
