namespace Ab.Common.Licensing.Handlers
{
    /// <summary>
    /// Marks the namespace in which ExceptionDispatcher looks for a licence exception handler
    /// (a type with one non-public static method that takes and returns an Exception).
    /// The library ships none, so licence exceptions are thrown to the caller.
    /// </summary>
    static class LicenseRoot
    {
    }
}
