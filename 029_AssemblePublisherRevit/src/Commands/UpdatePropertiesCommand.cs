/*
 * Wraps the active document together with its active view and creates one publishing client from
 * the host info and this assembly's file version. That same wrapper and client go both to the
 * UpdateModel and to the UpdateModelProcessor it carries.
 */
using System.Diagnostics;
using System.Reflection;
using Assemble.Api.Publish;
using Assemble.Common.Publisher;
using Assemble.Publisher.Common.Models.Update;
using Assemble.Publisher.Revit.Wrappers;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Assemble.Publisher.Revit.Commands
{
	/// <summary>
	///     The ribbon's Sync button: opens the update wizard, which writes server values into the active document.
	/// </summary>
	[Transaction(TransactionMode.Manual)]
	public class UpdatePropertiesCommand : IExternalCommand
	{
		public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
		{
			var document = commandData.Application.ActiveUIDocument.Document;
			var revitDocument = new RevitDocument(document, document.ActiveView);
			var client = new AssemblePublishingClient(AddInHostInfo.CurrentHostInfo,
				FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
			// Not awaited, so Succeeded goes back to Revit before the wizard finishes.
			Application.Bootstrapper.LaunchUpdateWizardAsync(new UpdateModel(Application.PLUGIN_NAME, revitDocument,
				new UpdateModelProcessor(revitDocument, client), client));
			return Result.Succeeded;
		}
	}
}
