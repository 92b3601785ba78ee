/*
 * Console entry point that runs the order-handling sample, then the book-update sample, then waits
 * for Enter before exiting.
 */
using System;

namespace SampleApp
{
    internal class AppMain
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Logic.Sample.OrderHandleSample();
            Logic.Sample.BookUpdateSample();

            Console.Write("Press any key to continue...");
            Console.ReadLine();
        }
    }
}
