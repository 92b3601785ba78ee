/*
 * Models order handling as a constructor that takes books and a HandleOrder call that writes one
 * console trace line.
 */
using System;

namespace SampleApp.Logic
{
    public class Order
    {
        public Order(Book[] books)
        {
        }

        public void HandleOrder()
        {
            Console.Write(string.Format("Calling method: {0}\n", "System.Void SampleApp.Logic.Order::HandleOrder()"));
        }
    }
}
