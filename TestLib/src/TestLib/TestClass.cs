/*
 * Holds a class whose members mostly do nothing themselves but call its constructors and methods
 * in fixed patterns: both constructors, an instance method reached with and without this, and a
 * method taking mixed parameter types. One method writes its name to the console, and another
 * builds an array of its arguments' runtime types for a reflection lookup.
 */
using System;

namespace TestLib
{
    public class TestClass
    {
        private string fieldToBeDeleted;

        public TestClass()
        { 
        }

        public TestClass( object obj )
        {
        }


        public void MethodToBeDeleted()
        {
        }

        public void TestBeforeAfterConstructorCall()
        {
            new TestClass();
            // The int result 0 is boxed to select the object overload; both new instances are
            // discarded.
            new TestClass( MethodUsedToTestMethodBeforeAfterCall() );
        }

        public int MethodUsedToTestMethodBeforeAfterCall()
        {
            return 0;
        }

        public void TestBeforeAfterMethodCall()
        {
            this.MethodUsedToTestMethodBeforeAfterCall();
            // Same instance call as the line above; the this qualifier changes nothing.
            MethodUsedToTestMethodBeforeAfterCall();
        }

        public void TestInlineAtStartBeforeReturn()
        {
        }

        public void MethodToBeAroundedBody()
        {
            Console.Write( "MethodToBeAroundedBody" );
        }

        public string PropertyToBeAroundedBody
        {
            set
            {
            }
        }

        public void MethodToBeTestedGetContextInfoAndGetArguments(
          object p1, string p2, int p3 )
        {
            TestStaticMethod( "p1" );
        }

        public void MethodToTestGetContextInfoAndGetArguments()
        {
            // The string "p1" binds to the object parameter and the int result 0 binds to p3.
            MethodToBeTestedGetContextInfoAndGetArguments( "p1", "p2",
              MethodUsedToTestMethodBeforeAfterCall() );
        }

        public static string TestStaticMethod( string p1 )
        {
            TestStaticMethod( p1 );
            return "p1";
        }

        public static void TestBeforeStaticMethodCall()
        {
            TestStaticMethod( "p1" );
            TestStaticMethod( "p1" );
            TestStaticMethod( "p1" );
        }

        public void TempMethod( string p1, object p2, int p3 )
        {
            Type[] types = new Type[3];
            types[0] = p1.GetType();
            types[1] = p2.GetType();
            // p3 is boxed, so this yields Int32; a null p1 or p2 throws on its own GetType call.
            types[2] = p3.GetType();
            GetType().GetMethod( "TempMethod", types );
        }
    }


    public class ClassToBeDeleted
    {
    }
}
