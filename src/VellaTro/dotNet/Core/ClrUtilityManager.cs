using System;
using System.Reflection;

namespace VellaTro.dotNet.Core
{
    internal static class ClrUtilityManager
    {
        /// <summary>
        /// The exception to throw for exception: a TargetInvocationException gives the exception
        /// that the invoked member threw.
        /// </summary>
        internal static Exception AnalyseException(Exception exception)
        {
            while (exception is TargetInvocationException && exception.InnerException != null)
            {
                exception = exception.InnerException;
            }
            return exception;
        }
    }
}
