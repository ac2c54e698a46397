/*
 * Hands an exception to a handler found by reflection, or rethrows it. The handler is the first
 * type, in GetTypes order, in LicenseRoot's namespace whose static non-public methods number
 * exactly one and return Exception. That method is queued on the current thread's Dispatcher at
 * ApplicationIdle priority, so it runs later, not inside this call.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Threading;
using Ab.Common.Licensing.Handlers;


class ExceptionDispatcher
{
    [DebuggerNonUserCode]
    public static void DispatchException(Exception exception)
    {
        MethodInfo handlerMethod = null;
        string licensingNamespace = typeof(LicenseRoot).Namespace;

        foreach (Type type in typeof(ExceptionDispatcher).Assembly.GetTypes())
        {
            if (type.Namespace == licensingNamespace)
            {
                MethodInfo[] methods = type.GetMethods(BindingFlags.Static | BindingFlags.NonPublic);

                if (methods.Length == 1 && methods[0].ReturnType == typeof(Exception))
                {
                    handlerMethod = methods[0];
                    break;
                }
            }
        }

        if (handlerMethod != null)
        {
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                                                     Delegate.CreateDelegate(typeof(ExceptionHandler), handlerMethod),
                                                     exception);
            return;
        }

        // With no matching handler, the caller gets the exception synchronously.
        throw exception;
    }

    private delegate Exception ExceptionHandler(Exception exception);
}
