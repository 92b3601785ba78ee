/*
 * Writes a console line with context info, marked to run before calls to methods whose names start
 * with Update or Handle.
 */
using System;
using SampleApp.Logic;
using AspectWeaver.Aspects;

namespace SampleAspects
{
    public class LogAllWriteOperationAspect : Aspect
    {
        [BeforeMethodCall("//Method[starts-with(@name, 'Update') or starts-with(@name, 'Handle')]")]
        public void CodeForLogAllWriteOperation()
        {
            Console.Write(string.Format("calling a write method at '{0}'\n", GetContextInfo()));
        }
    }
}
