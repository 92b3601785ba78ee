/*
 * Runs two scripted demonstrations, an order and a book update, each logging in through Account
 * before using Book and Order. Begin and end banners print even when login fails, and the private
 * constructor means only the static methods are used.
 */
using System;

namespace SampleApp.Logic
{
    public sealed class Sample
    {
        private Sample()
        {
        }

        public static void OrderHandleSample()
        {
            Console.Write(string.Format("Calling method: {0}\n", "System.Void SampleApp.Logic.Sample::OrderHandleSample()"));
            Console.Write("\nBegin an order handle process...\n\n");
            Account user = new Account();
            if (user.Login("name", "pa$$word"))
            {
                // Built empty and then loaded, whereas new Book(1) loads in its constructor; both
                // give names such as "Book_2".
                Book book2 = new Book();
                book2.LoadBook(2);
                Book[] books = { new Book(1), book2 };
                // This Console.Write overload fills {0} itself, so string.Format is not needed.
                Console.Write("calling a write method at '{0}'\n", "System.Void SampleApp.Logic.Sample::OrderHandleSample()");
                Order order = new Order(books);
                order.HandleOrder();
            }
            Console.Write("\nThe order handle process is finished.\n\n");
        }

        public static void BookUpdateSample()
        {
            Console.Write(string.Format("Calling method: {0}\n", "System.Void SampleApp.Logic.Sample::BookUpdateSample()"));
            Console.Write("\nBegin an book update process...\n\n");
            Account user = new Account();
            if (user.Login("name", "pa$$word"))
            {
                Book book = new Book(1);
                // Replaces the "Book_1" name loaded by the constructor.
                book.BookName = "updated book name";
                Console.Write("calling a write method at '{0}'\n", "System.Void SampleApp.Logic.Sample::BookUpdateSample()");
                book.UpdateBook();
            }
            Console.Write("\nThe book update process is finished.\n\n");
        }
    }
}
