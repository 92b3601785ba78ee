/*
 * Runs the built AspectWeaver as a separate process on a configuration written into a fresh
 * temporary directory, then checks the woven TestLib either by disassembling it and reading its
 * instructions or by loading it and calling its methods. One test weaves only what TestAspectLib's
 * custom attributes ask for, one adds an advice file with every kind of advice, and one checks the
 * messages for bad arguments, configuration and advice.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using Xunit;

namespace AspectWeaver.Tests
{
    // TestAspectLib woven into TestLib by the built AspectWeaver, as a user runs it.
    public class WeaverTests
    {
        /// <summary>
        /// Signature of the method whose context and argument code is checked, in the form ILML
        /// writes operands.
        /// </summary>
        private const string Tested = "System.Void TestLib.TestClass::MethodToBeTestedGetContextInfoAndGetArguments(System.Object,System.String,System.Int32)";

        /// <summary>
        /// Each advice pairs a Pointcut, an XPath over TestLib's ILML for the targets, with Code,
        /// an XPath over the ILML of the aspect assembly named by aspectAssemblyUniqueName, which
        /// matches the uniqueName in the configuration.
        /// </summary>
        private const string AdviceFile = @"<Advices>
  <BeforeConstructorCall><Pointcut targetXPath=""//Type[@name='TestClass']/Constructor"" /><Code aspectAssemblyUniqueName=""TestAspectLib"" aspectXPath=""//Method[@name='CodeBeforeConstructorCall']"" /></BeforeConstructorCall>
  <AfterConstructorCall><Pointcut targetXPath=""//Type[@name='TestClass']/Constructor"" /><Code aspectAssemblyUniqueName=""TestAspectLib"" aspectXPath=""//Method[@name='CodeAfterConstructorCall']"" /></AfterConstructorCall>
  <AfterMethodCall><Pointcut targetXPath=""//Method[@name='MethodUsedToTestMethodBeforeAfterCall']"" /><Code aspectAssemblyUniqueName=""TestAspectLib"" aspectXPath=""//Method[@name='CodeAfterMethodCall']"" /></AfterMethodCall>
  <InlineAtStart><Pointcut targetXPath=""//Method[@name='TestInlineAtStartBeforeReturn']"" /><Code aspectAssemblyUniqueName=""TestAspectLib"" aspectXPath=""//Method[@name='CodeInlineAtStart']"" /></InlineAtStart>
  <InlineBeforeReturn><Pointcut targetXPath=""//Method[@name='TestInlineAtStartBeforeReturn']"" /><Code aspectAssemblyUniqueName=""TestAspectLib"" aspectXPath=""//Method[@name='CodeInlineBeforeReturn']"" /></InlineBeforeReturn>
  <AroundBody><Pointcut targetXPath=""//Method[@name='MethodToBeAroundedBody']"" /><Code aspectAssemblyUniqueName=""TestAspectLib"" aspectXPath=""//Method[@name='CodeAroundedMethodBody']"" /></AroundBody>
  <Introduce><Pointcut targetXPath=""//Module"" /><Code aspectAssemblyUniqueName=""TestAspectLib"" aspectXPath=""//Type[@fullName='TestAspectLib.ClassToBeIntroduced']"" /></Introduce>
  <Introduce><Pointcut targetXPath=""//Type[@name='TestClass']"" /><Code aspectAssemblyUniqueName=""TestAspectLib"" aspectXPath=""//Field[@name='fieldToBeIntroduced']"" /></Introduce>
  <Introduce><Pointcut targetXPath=""//Type[@name='TestClass']"" /><Code aspectAssemblyUniqueName=""TestAspectLib"" aspectXPath=""//Method[@name='MethodToBeIntroduced']"" /></Introduce>
</Advices>";

        // Writes dir/config.xml, with TestLib and TestAspectLib in dir/in, and runs the weaver on it from dir.
        private static string Weave(string dir, string attributes, string body)
        {
            // File.Copy here does not overwrite, so each call needs a directory of its own.
            Directory.CreateDirectory(Path.Combine(dir, "in"));
            foreach (string project in new string[] { "TestLib", "TestAspectLib" })
                File.Copy(Tools.Bin(project, project + ".dll"), Path.Combine(dir, "in", project + ".dll"));
            // Paths are relative because the weaver runs with dir as working directory; attributes
            // go on the root element and body follows the aspect assembly.
            File.WriteAllText(Path.Combine(dir, "config.xml"), "<Configuration " + attributes + "><BaseAssembly>in/TestLib.dll</BaseAssembly>" +
                "<OutputAssembly>out/TestLib.dll</OutputAssembly><AspectAssembly path=\"in/TestAspectLib.dll\" uniqueName=\"TestAspectLib\" />" +
                body + "</Configuration>");
            return Tools.Run(dir, Tools.Bin("AspectWeaver", "AspectWeaver.dll"), "config.xml");
        }

        // A method's instructions as "opCode operand;" in order.
        private static string Code(XmlNode type, string method)
        {
            string code = "";
            foreach (XmlElement instruction in type.SelectNodes("Method[@name='" + method + "']/Instruction"))
                code += (instruction.GetAttribute("opCode") + " " + instruction.GetAttribute("operand")).Trim() + ";";
            return code;
        }

        [Fact]
        public void TheAspectsAttributesAloneAreWoven()
        {
            string dir = Tools.TempDir();
            // No advice body, so only the custom attributes in TestAspectLib drive the weaving;
            // cleanTempFiles must remove the weaver's temporary directory.
            Weave(dir, "cleanTempFiles=\"true\"", "");

            Assert.False(Directory.Exists(Path.Combine(dir, "_aspectweavertempdir")));
            XmlDocument ilml = Tools.Disassemble(Path.Combine(dir, "out", "TestLib.dll"));
            Assert.NotNull(ilml.SelectSingleNode("//Module/Type[@fullName='TestAspectLib.ClassToBeIntroducedByCustomAttribute']"));
            XmlNode testClass = ilml.SelectSingleNode("//Type[@name='TestClass']");
            Assert.NotNull(testClass.SelectSingleNode("Field[@signature='System.String TestLib.TestClass::fieldToBeIntroducedByCustomAttribute']"));
            Assert.NotNull(testClass.SelectSingleNode("Method[@signature='System.Void TestLib.TestClass::MethodToBeIntroducedByCustomAttribute()']"));

            XmlNodeList calls = testClass.SelectNodes("Method/Instruction[@operand='System.String TestLib.TestClass::TestStaticMethod(System.String)']");
            Assert.Equal(5, calls.Count);
            foreach (XmlNode call in calls)
                Assert.NotNull(call.SelectSingleNode("preceding-sibling::Instruction[position() <= 5][@operand='CodeBeforeMethodCall']"));

            string tested = Code(testClass, "MethodToBeTestedGetContextInfoAndGetArguments");
            // The woven method starts by loading its own signature as context, and builds a
            // three-element object array for its three arguments.
            Assert.StartsWith("nop;ldstr " + Tested + ";", tested);
            Assert.Contains("ldc.i4 3;newarr System.Object;", tested);
            string testing = Code(testClass, "MethodToTestGetContextInfoAndGetArguments");
            int context = testing.IndexOf("ldstr System.Void TestLib.TestClass::MethodToTestGetContextInfoAndGetArguments();");
            int arguments = testing.IndexOf("ldc.i4 0;newarr System.Object;");
            // In the caller, its own context string and an empty argument array must come before
            // the call to Tested; a missing piece gives -1 and fails the first comparison, and the
            // instruction text is shown on failure.
            Assert.True(0 <= context && context < arguments && arguments < testing.IndexOf("call " + Tested), testing);
        }

        [Fact]
        public void AnAdviceFileWeavesEachKindOfAdvice()
        {
            string dir = Tools.TempDir();
            File.WriteAllText(Path.Combine(dir, "advices.xml"), AdviceFile);
            Weave(dir, "", "<AdviceFiles><AdviceFile>advices.xml</AdviceFile></AdviceFiles>");

            // Without cleanTempFiles the temporary directory stays, holding the aspect assembly's
            // ILML.
            Assert.True(File.Exists(Path.Combine(dir, "_aspectweavertempdir", "TestAspectLib.ilml.xml")));
            Type testClass = Tools.LoadType(Path.Combine(dir, "out", "TestLib.dll"), "TestLib.TestClass");
            // the second constructor's argument comes from MethodUsedToTestMethodBeforeAfterCall
            Assert.Equal("CodeBeforeConstructorCallCodeAfterConstructorCallCodeAfterMethodCallCodeBeforeConstructorCallCodeAfterConstructorCall",
                Tools.Invoke(testClass, "TestBeforeAfterConstructorCall"));
            // Invoke returns printed text followed by the return value, so these strings join what
            // the advice and the methods produced.
            Assert.Equal("CodeAfterMethodCallCodeAfterMethodCall", Tools.Invoke(testClass, "TestBeforeAfterMethodCall"));
            Assert.Equal("CodeInlineAtStartCodeInlineBeforeReturn", Tools.Invoke(testClass, "TestInlineAtStartBeforeReturn"));
            Assert.Equal("CodeAroundedMethodBodyMethodToBeAroundedBodyCodeAroundedMethodBody", Tools.Invoke(testClass, "MethodToBeAroundedBody"));
            Assert.NotNull(testClass.Assembly.GetType("TestAspectLib.ClassToBeIntroduced"));
            // The introduced field is non-public and per instance, so it needs these binding flags
            // to be found.
            Assert.NotNull(testClass.GetField("fieldToBeIntroduced", BindingFlags.NonPublic | BindingFlags.Instance));
            Assert.NotNull(testClass.GetMethod("MethodToBeIntroduced"));
        }

        [Fact]
        public void TheProgramSaysWhatWentWrong()
        {
            string dir = Tools.TempDir();
            // With no arguments the weaver prints usage; dir is still empty here and is filled by
            // the Weave call below.
            Assert.Contains("Incorrect arguments!\n\nUsage:\n", Tools.Run(dir, Tools.Bin("AspectWeaver", "AspectWeaver.dll")));
            // A new directory, because Weave copies into dir/in without overwriting and dir is
            // used again below.
            Assert.Contains("Configuration format error!", Weave(Tools.TempDir(), "", "<AspectAssembly path=\"in/missing.dll\" uniqueName=\"Missing\" />"));
            // An XPath cut off after its bracket cannot be evaluated, so weaving fails.
            Assert.Contains("Weaving error!", Weave(dir, "", "<Advices><InlineAtStart><Pointcut targetXPath=\"//Method[\" />" +
                "<Code aspectAssemblyUniqueName=\"TestAspectLib\" aspectXPath=\"//Method\" /></InlineAtStart></Advices>"));
            // A failed weave leaves no output assembly.
            Assert.False(File.Exists(Path.Combine(dir, "out", "TestLib.dll")));
        }
    }
}
