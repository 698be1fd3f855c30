/*
 * Report passes an exception and an operation name to CLAPI.Errors.Report and silently discards
 * anything that call throws. Unwrap takes off one TargetInvocationException layer when it has an
 * inner exception.
 */
using System;
using System.Reflection;

namespace CradleLoader.Addons
{
    internal static class AddonDiagnostics
    {
        internal static void Report(Exception exception, string operation)
        {
            try
            {
                CLAPI.Errors.Report(exception, operation);
            }
            catch
            {
            }
        }

        internal static Exception Unwrap(Exception exception)
        {
            if (exception is TargetInvocationException target && target.InnerException != null)
                return target.InnerException;

            return exception;
        }
    }
}
