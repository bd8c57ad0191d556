// Stand-in for the Revit API (Autodesk.Revit.Exceptions and Autodesk.Revit.Attributes): plain behaviour so the add-in's code runs here.
namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.Exception { public ApplicationException(string message) : base(message) { } }
    public class ArgumentException : ApplicationException { public ArgumentException(string message) : base(message) { } }
    public class InvalidOperationException : ApplicationException { public InvalidOperationException(string message) : base(message) { } }
    public class InternalException : ApplicationException { public InternalException(string message) : base(message) { } }
    public class CentralModelVersionArchivedException : ApplicationException { public CentralModelVersionArchivedException(string message) : base(message) { } }
}

namespace Autodesk.Revit.Attributes
{
    /// The add-in imports this namespace; the transaction mode of a command is the one thing in it.
    public enum TransactionMode { Manual, ReadOnly }
}
