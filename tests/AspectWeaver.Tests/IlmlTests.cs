/*
 * Exercises the Ilml parser that IlmlParserFactory.GetParser() returns, in both directions:
 * disassembling a built assembly into ILML XML and assembling ILML back into an assembly.
 * RoundTrip chains the two through a file in a fresh temporary directory. The tests then query the
 * XML with XPath, load the result into a collectible load context, or run it as a program and
 * compare its output with the original's. The last test checks which exception each kind of bad
 * input raises.
 */
using System;
using System.IO;
using System.Xml;
using Ilml;
using Xunit;

namespace AspectWeaver.Tests
{
    // Ilml as the weaver calls it, through IlmlParserFactory.GetParser().
    public class IlmlTests
    {
        /// <summary>
        /// Disassemble must run first, since Assemble reads the x.ilml.xml it writes; the output
        /// keeps the input's file name in a new directory, so separate calls never overwrite each
        /// other.
        /// </summary>
        private static string RoundTrip(string assembly)
        {
            string dir = Tools.TempDir();
            FileInfo ilml = new FileInfo(Path.Combine(dir, "x.ilml.xml"));
            FileInfo output = new FileInfo(Path.Combine(dir, Path.GetFileName(assembly)));
            IIlmlParser parser = IlmlParserFactory.GetParser();
            parser.Disassemble(new FileInfo(assembly), ilml);
            parser.Assemble(ilml, output);
            return output.FullName;
        }

        [Fact]
        public void DisassembleWritesTestLibAsIlml()
        {
            FileInfo file = new FileInfo(Path.Combine(Tools.TempDir(), "x.ilml.xml"));
            IlmlParserFactory.GetParser().Disassemble(new FileInfo(Tools.Bin("TestLib", "TestLib.dll")), file);
            XmlDocument ilml = new XmlDocument();
            ilml.Load(file.FullName);

            XmlNode type = ilml.SelectSingleNode("//Type[@name='TestClass']");
            Assert.Equal(1, type.SelectNodes("Field").Count);
            Assert.Equal(2, type.SelectNodes("Constructor").Count);
            Assert.Equal(12, type.SelectNodes("Method").Count);
            Assert.Equal(1, type.SelectNodes("Property").Count);
            // Method operands are written as signatures, return type first and declaring type
            // before ::, so an exact match on this string counts the three calls to
            // TestStaticMethod.
            Assert.Equal(3, type.SelectNodes("Method[@name='TestBeforeStaticMethodCall']/Instruction[@opCode='call']" +
                "[@operand='System.String TestLib.TestClass::TestStaticMethod(System.String)']").Count);
            XmlNode method = type.SelectSingleNode("Method[@name='TempMethod']");
            Assert.Equal(3, method.SelectNodes("Parameter").Count);
            Assert.NotNull(method.SelectSingleNode("ReturnType[@type='System.Void']"));
            Assert.NotNull(method.SelectSingleNode("Local[@type='System.Type[]']"));
        }

        [Fact]
        public void AssembledTestLibRuns()
        {
            // Twice in one process: each assembly starts with empty adapter caches.
            for (int i = 0; i < 2; i++)
            {
                // Each pass round-trips into a new directory and loads into a new collectible
                // context, so the second load of the same assembly name does not clash with the
                // first.
                Type testClass = Tools.LoadType(RoundTrip(Tools.Bin("TestLib", "TestLib.dll")), "TestLib.TestClass");
                Assert.Equal("MethodToBeAroundedBody", Tools.Invoke(testClass, "MethodToBeAroundedBody"));
            }
        }

        [Fact]
        public void SampleAppPrintsTheSameWithAnAssembledSampleAppLogic()
        {
            string app = Tools.Bin("SampleApp", "SampleApp.dll");
            string dir = Tools.TempDir();
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(app)))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            // The original SampleApp.Logic.dll was copied just above, so the overwrite flag is
            // required; the first run below uses the app in its build directory, the second the
            // copy.
            File.Copy(RoundTrip(Tools.Bin("SampleApp.Logic", "SampleApp.Logic.dll")), Path.Combine(dir, "SampleApp.Logic.dll"), true);

            Assert.Equal(Tools.Run(dir, app), Tools.Run(dir, Path.Combine(dir, "SampleApp.dll")));
        }

        [Fact]
        public void ExceptionHandlersAndDllImportKeepWorking()
        {
            IIlmlParser parser = IlmlParserFactory.GetParser();
            FileInfo output = new FileInfo(Path.Combine(Tools.TempDir(), "RoundTripLib.dll"));
            XmlDocument ilml = Tools.Disassemble(Tools.Bin("RoundTripLib", "RoundTripLib.dll"));
            // The Handlers constructor carries a SecurityPermission attribute, which is what the
            // security flag reflects.
            Assert.NotNull(ilml.SelectSingleNode("//Constructor[@isRTSpecialName='True'][@isHasSecurity='True']"));
            parser.Assemble(ilml, output);

            Type handlers = Tools.LoadType(output.FullName, "RoundTripLib.Handlers");
            // Value 0 throws, so the catch runs; value 1 skips it; the finally runs in both, and
            // since Handlers prints nothing, Invoke returns only the trace.
            Assert.Equal("try,catch,finally", Tools.Invoke(handlers, "TryCatchFinally", 0));
            Assert.Equal("try,ok,finally", Tools.Invoke(handlers, "TryCatchFinally", 1));
            // GetProcessId calls getpid from libc.so.6 inside this test process, so it must equal
            // Environment.ProcessId; the library has to load on the platform running the tests.
            Assert.Equal(Environment.ProcessId.ToString(), Tools.Invoke(handlers, "GetProcessId"));
        }

        [Fact]
        public void WhatCannotBeReadOrResolvedIsReported()
        {
            string dir = Tools.TempDir();
            string text = Path.Combine(dir, "text.txt");
            File.WriteAllText(text, "neither an assembly nor xml");
            FileInfo output = new FileInfo(Path.Combine(dir, "out.dll"));
            IIlmlParser parser = IlmlParserFactory.GetParser();

            // A plain text file fails as input to either direction with the same exception type.
            Assert.Throws<AssemblyLoadException>(() => parser.Disassemble(new FileInfo(text), new FileInfo(Path.Combine(dir, "x.ilml.xml"))));
            Assert.Throws<AssemblyLoadException>(() => parser.Assemble(new FileInfo(text), output));

            // A type of another assembly that the ILML does not list
            XmlDocument ilml = Tools.Disassemble(Tools.Bin("TestLib", "TestLib.dll"));
            XmlNode console = ilml.SelectSingleNode("//TypeReference[@fullName='System.Console']");
            console.ParentNode.RemoveChild(console);
            // Without that reference the assembler cannot resolve System.Console and raises
            // AssembleException.
            Assert.Throws<AssembleException>(() => parser.Assemble(ilml, output));
        }
    }
}
