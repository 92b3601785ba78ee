using System;
using System.Runtime.InteropServices;

namespace RoundTripLib
{
    // What the project's parts do not hold: exception handlers and a DllImport method.
    public class Handlers
    {
        [DllImport("libc.so.6", EntryPoint = "getpid")]
        public static extern int GetProcessId();

        public string TryCatchFinally(int value)
        {
            string trace = "try";
            try
            {
                if (value == 0)
                    throw new InvalidOperationException();
                trace += ",ok";
            }
            catch (InvalidOperationException)
            {
                trace += ",catch";
            }
            finally
            {
                trace += ",finally";
            }
            return trace;
        }
    }
}
