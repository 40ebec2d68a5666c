// Stand-in of Addressables' OperationException (ResourceManagement): an operation's failure.
using System;

namespace UnityEngine.ResourceManagement.Exceptions
{
    public class OperationException : Exception
    {
        public OperationException(string message, Exception innerException = null) : base(message, innerException) { }
    }
}
