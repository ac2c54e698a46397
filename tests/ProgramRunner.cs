using System;
using System.Reflection;

namespace Tests
{
    static class ProgramRunner
    {
        /// <summary>Runs a program's own (non-public) Main, named "Namespace.Program, Assembly", as its command line would.</summary>
        public static int RunMain(string program, params string[] args)
        {
            // NonPublic is included because Main is private. Passing true makes GetType throw
            // instead of returning null.
            var main = Type.GetType(program, true).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            return (int)main.Invoke(null, new object[] { args });
        }
    }
}
