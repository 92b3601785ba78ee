/*
 * Shared helpers for the tests: paths into the build output, fresh temporary directories, running
 * a built program with dotnet, loading an assembly into its own collectible context, invoking a
 * method while capturing the console, and disassembling to an XmlDocument.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Xml;
using Ilml;

// The Ilml adapters are singletons: what assembles or weaves runs one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AspectWeaver.Tests
{
    internal static class Tools
    {
        /// <summary>
        /// From a base directory such as Root/artifacts/bin/AspectWeaver.Tests/debug/, the layout
        /// Bin uses, four levels up is the repository root.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

        public static string Bin(string project, string file)
        {
            return Path.Combine(Root, "artifacts", "bin", project, "debug", file);
        }

        public static string TempDir()
        {
            // The GUID makes each directory new and empty; nothing here deletes it.
            string dir = Path.Combine(Path.GetTempPath(), "aspectweaver-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Runs a built program as `dotnet program.dll args` in workDir, with no input; returns what it prints.
        public static string Run(string workDir, string program, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
            info.ArgumentList.Add(program);
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            using (Process process = Process.Start(info))
            {
                // Closing input gives a program that reads it end of stream instead of a wait.
                process.StandardInput.Close();
                // Reading to the end before WaitForExit keeps a full output pipe from blocking the
                // child; standard error is not captured.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public static Type LoadType(string assemblyPath, string typeName)
        {
            // Each call makes a new collectible context, so the same assembly name can be loaded
            // more than once; GetType throws if the type is missing.
            return new AssemblyLoadContext(null, true).LoadFromAssemblyPath(assemblyPath).GetType(typeName, true);
        }

        // Calls a method of a new instance of the type; returns what it printed, then what it returned.
        public static string Invoke(Type type, string method, params object[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // The type needs a public parameterless constructor; a null result adds nothing to
                // the text.
                object result = type.GetMethod(method).Invoke(Activator.CreateInstance(type), args);
                return output.ToString() + result;
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        public static XmlDocument Disassemble(string assemblyPath)
        {
            XmlDocument ilml = new XmlDocument();
            ilml.Load(IlmlParserFactory.GetParser().Disassemble(new FileInfo(assemblyPath)));
            return ilml;
        }
    }
}
