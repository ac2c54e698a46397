/*
 * Throws the given exception from a method marked as non-user code for the debugger.
 */
using System;
using System.Diagnostics;


internal static class ExceptionRethrower
{
    [DebuggerNonUserCode]
    private static Exception Rethrow(Exception exception)
    {
        throw exception;
    }
}
