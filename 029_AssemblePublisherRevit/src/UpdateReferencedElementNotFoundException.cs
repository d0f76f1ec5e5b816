/*
 * Thrown when no element in the referenced category has a name matching the given value; both
 * appear in the message.
 */
using System;

namespace Assemble.Publisher.Revit
{
	public class UpdateReferencedElementNotFoundException : Exception
	{
		public UpdateReferencedElementNotFoundException(string referrencedCategory, string value)
			: base(string.Format("Could not find element in category {0} with a name value matching '{1}'.", referrencedCategory, value))
		{
		}
	}
}
