/*
 * Event data holding one category name, which the constructor sets and which stays writable
 * afterwards.
 */
using System;

namespace Assemble.Dto.Contracts.EventArgs
{
    public class CategoryNameEventArgs : System.EventArgs
    {
        public string CategoryName { get; set; }

        public CategoryNameEventArgs(string categoryName)
        {
            this.CategoryName = categoryName;
        }
    }
}
