/*
 * Runs the shared About command with a null parameter, then returns Succeeded to Revit without
 * opening a transaction.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Assemble.Publisher.Revit.Commands
{
	/// <summary>
	///     The ribbon's About button.
	/// </summary>
	[Transaction(TransactionMode.Manual)]
	public class AboutCommand : IExternalCommand
	{
		public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
		{
			new Common.Commands.AboutCommand().Execute(null);
			return Result.Succeeded;
		}
	}
}
