/*
 * Writes a console line reporting a Book constructor call with context info, marked for inlining
 * before return via an XPath-style selector.
 */
using System;
using SampleApp.Logic;
using AspectWeaver.Aspects;

namespace SampleAspects
{
    public class DebugBookConstructorCall : Aspect
    {
        [InlineBeforeReturn("//Type[@name='Book']/Constructor")]
        public void CodeForDebugBookConstructorCall()
        {
            Console.Write(string.Format("Constructor of Book has been called at '{0}'\n", GetContextInfo()));
        }
    }
}
