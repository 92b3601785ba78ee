/*
 * Gives the Ilml round trip three things to carry: a constructor with a SecurityPermission demand,
 * whose obsolete-API warning is suppressed, a DllImport of getpid from libc.so.6, and a
 * try/catch/finally that records each block it enters.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace RoundTripLib
{
    // What the project's parts do not hold: exception handlers, a DllImport method and a secured constructor.
    public class Handlers
    {
#pragma warning disable SYSLIB0003
        [SecurityPermission(SecurityAction.Demand, Unrestricted = true)]
        public Handlers()
        {
        }
#pragma warning restore SYSLIB0003

        [DllImport("libc.so.6", EntryPoint = "getpid")]
        public static extern int GetProcessId();

        public string TryCatchFinally(int value)
        {
            string trace = "try";
            try
            {
                // Only 0 throws, reaching the catch; any other value appends ok.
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
