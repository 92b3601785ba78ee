/*
 * Holds a book name that is set directly or derived from a numeric id, and writes a console trace
 * line for each constructor, property access and method call. The id constructor chains to the
 * parameterless one first, so the empty-constructor trace comes before the load trace and its own
 * line.
 */
using System;

namespace SampleApp.Logic
{
    public class Book
    {

        /// <summary>
        /// Stays null until LoadBook or the BookName setter assigns it.
        /// </summary>
        private String bookName;

        public Book()
        {
            Console.Write(string.Format("Constructor of Book has been called at '{0}'\n", "System.Void SampleApp.Logic.Book::.ctor()"));
        }

        public Book(int id) : this()
        {
            LoadBook(id);
            Console.Write(string.Format("Constructor of Book has been called at '{0}'\n", "System.Void SampleApp.Logic.Book::.ctor(System.Int32)"));
        }

        public string BookName
        {
            get
            {
                Console.Write(string.Format("Calling method: {0}\n", "System.String SampleApp.Logic.Book::get_BookName()"));
                return bookName;
            }
            set
            {
               Console.Write(string.Format("Calling method: {0}\n", "System.Void SampleApp.Logic.Book::set_BookName(System.String)"));
               Console.Write(string.Format("Arguments: {0}\n", value));
               bookName = value;
            }
        }

        public void LoadBook(int id)
        {
            Console.Write(string.Format("Calling method: {0}\n", "System.Void SampleApp.Logic.Book::LoadBook(System.Int32)"));
            Console.Write(string.Format("Arguments: {0}\n", id));
            // For id 1 the name is "Book_1"; for a negative id the sign is kept, as in "Book_-3".
            bookName = "Book_" + id;
        }

        public void UpdateBook()
        {
            Console.Write(string.Format("Calling method: {0}\n", "System.Void SampleApp.Logic.Book::UpdateBook()"));
        }

    }
}
