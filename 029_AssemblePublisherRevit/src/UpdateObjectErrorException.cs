/*
 * Update failure exception whose message is supplied by the caller.
 */
using System;

namespace Assemble.Publisher.Revit
{
	public class UpdateObjectErrorException : Exception
	{
		public UpdateObjectErrorException(string message)
			: base(message)
		{
		}
	}
}
