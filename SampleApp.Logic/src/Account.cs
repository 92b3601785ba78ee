/*
 * Checks a login against one fixed name and password pair, first writing console trace lines with
 * the password masked.
 */
using System;

namespace SampleApp.Logic
{
    public class Account
    {
        public bool Login(string name, string password)
        {
            Console.Write("Checked addtional security for account login ok!\n");
            Console.Write(string.Format("Calling method: {0}\n", "System.Boolean SampleApp.Logic.Account::Login(System.String,System.String)"));
            Console.Write(string.Format("Arguments: {0}, {1}\n", name, "***"));
            // String == compares by value, so a null argument just gives false.
            if ("name" == name && "pa$$word" == password)
                return true;
            return false;
        }
    }
}
