/*
 * Thrown when an update targets a category name that does not exist; the message includes that
 * name.
 */
using System;

namespace Assemble.Publisher.Revit
{
	public class UpdateCategoryNotFoundException : Exception
	{
		public UpdateCategoryNotFoundException(string categoryName)
			: base(string.Format("Category {0} does not exist and cannot be updated.", categoryName))
		{
		}
	}
}
