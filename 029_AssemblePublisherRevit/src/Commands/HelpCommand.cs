/*
 * Runs the shared Help command with a null parameter, then returns Succeeded to Revit without
 * opening a transaction.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Assemble.Publisher.Revit.Commands
{
	/// <summary>
	///     The ribbon's Help button.
	/// </summary>
	[Transaction(TransactionMode.Manual)]
	public class HelpCommand : IExternalCommand
	{
		public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
		{
			new Common.Commands.HelpCommand().Execute(null);
			return Result.Succeeded;
		}
	}
}
