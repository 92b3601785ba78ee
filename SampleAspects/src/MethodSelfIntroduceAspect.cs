/*
 * Prints the context info at the start of methods matched by the bare //Method selector, then
 * their arguments on one line.
 */
using System;
using SampleApp.Logic;
using AspectWeaver.Aspects;

namespace SampleAspects
{
    public class MethodSelfIntroduceAspect : Aspect
    {
        [InlineAtStart("//Method")]
        public void CodeForMethodSelfIntroduce()
        {
            Console.Write(string.Format("Calling method: {0}\n", GetContextInfo()));
            var arguments = GetArguments();
            // With no arguments nothing more is printed. Otherwise the first argument has no
            // comma, so 1 and 2 print as "Arguments: 1, 2".
            if (arguments.Length > 0)
            {
                Console.Write(string.Format("Arguments: {0}", arguments[0]));
                for (int i = 1; i < arguments.Length; ++i)
                    Console.Write(string.Format(", {0}", arguments[i]));
                Console.Write("\n");
            }
        }
    }
}
