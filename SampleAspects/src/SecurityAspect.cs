/*
 * Prints a fixed message only, marked for inlining at the start of Login on the type whose full
 * name is SampleApp.Logic.Account.
 */
using System;
using SampleApp.Logic;
using AspectWeaver.Aspects;

namespace SampleAspects
{
    public class SecurityAspect : Aspect
    {
        [InlineAtStart("//Type[@fullName = 'SampleApp.Logic.Account']/Method[@name = 'Login']")]
        public void CodeForAdditionalSecurityCheckForAccountLogin()
        {
            Console.Write("Checked addtional security for account login ok!\n");
        }
    }
}
