using AspectWeaver.Aspects;

namespace TestAspectLib
{
    public class TestAspectClass : Aspect
    {
        private string fieldToBeIntroduced = "fieldToBeIntroduced";

        [Introduce("//Type[@name='TestClass']")]
        private string fieldToBeIntroducedByCustomAttribute = "fieldToBeIntroducedByCustomAttribute";

        #region Aspect to test construct introduction.

        public void MethodToBeIntroduced() { }

        public TestAspectClass() { }

        #endregion

        #region Aspects to test before constructor call.

        /// <summary>
        /// Inline aspect code before constructor call.
        /// This code should be introduced before xpath matched constructor call without any changes.
        /// </summary>
        public void CodeBeforeConstructorCall()
        {
            System.Console.Write("CodeBeforeConstructorCall");
        }

        #endregion

        #region Aspects to test after constructor call.

        /// <summary>
        /// Inline after constructor call.
        /// This code should be introduced after xpath matched constructor call without any changes.
        /// </summary>
        public void CodeAfterConstructorCall()
        {
            System.Console.Write("CodeAfterConstructorCall");
        }

        #endregion

        #region Aspects to test before method call.

        /// <summary>
        /// Inline code is before method call.
        /// This code should be introduced before xpath matched method call without any changes.
        /// </summary>
        [BeforeMethodCall("//Method[@name='TestBeforeStaticMethodCall']")]
        [BeforeMethodCall("//Method[@name='TestStaticMethod']")]
        public void CodeBeforeMethodCall()
        {
            System.Console.Write("CodeBeforeMethodCall");
        }

        #endregion

        #region Aspects to test after method call.

        /// <summary>
        /// Inline code is after method call.
        /// This code should be introduced after xpath matched method call without any changes.
        /// </summary>
        public void CodeAfterMethodCall()
        {
            System.Console.Write("CodeAfterMethodCall");
        }

        #endregion

        #region Aspects to test inline at start of a method.

        /// <summary>
        /// Inline code is at the start of a method
        /// </summary>
        public void CodeInlineAtStart()
        {
            System.Console.Write("CodeInlineAtStart");
        }

        #endregion

        #region Aspects to test inline before return of a method.

        /// <summary>
        /// Inline code is before the return of a method
        /// </summary>
        public void CodeInlineBeforeReturn()
        {
            System.Console.Write("CodeInlineBeforeReturn");
        }

        #endregion

        #region Aspects to test method body around.

        /// <summary>
        /// Inline code around the method.
        /// </summary>
        public void CodeAroundedMethodBody()
        {
            System.Console.Write("CodeAroundedMethodBody");
        }

        #endregion

        #region Aspects to test custom introduce attribute.

        [Introduce("//Type[@name='TestClass']")]
        public void MethodToBeIntroducedByCustomAttribute() { }

        #endregion

        #region Aspects to test the API GetContextInfo and GetArguments.

        [BeforeMethodCall("//Method[@name='MethodToBeTestedGetContextInfoAndGetArguments']")]
        [InlineAtStart("//Method[@name='MethodToBeTestedGetContextInfoAndGetArguments']")]
        public void CodeToTestGetContextInfoAndGetArguments()
        {
            string methodInfoString = Aspect.GetContextInfo();
            System.Console.Write(methodInfoString + "\n\n");
            
            object[] arguments = Aspect.GetArguments();
            System.Console.Write(arguments.Length.ToString());
        }

        #endregion
    }
}
