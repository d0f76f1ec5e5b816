/*
 * Builds the publish wizard's inputs from the active UI document. The documents come from
 * RevitDocuments.GetAllDocuments, given a fresh RevitSheetsSelection. The publishing client is
 * identified by the add-in host info and this assembly's file version.
 */
using System.Diagnostics;
using System.Reflection;
using Assemble.Api.Publish;
using Assemble.Common.Publisher;
using Assemble.Publisher.Common.Models.Publish;
using Assemble.Publisher.Revit.Services;
using Assemble.Publisher.Revit.Wrappers;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Assemble.Publisher.Revit.Commands
{
	/// <summary>
	///     The ribbon's Publish button: opens the publish wizard over the active document and its loaded links.
	/// </summary>
	[Transaction(TransactionMode.Manual)]
	public class CreateModelInventoryCommand : IExternalCommand
	{
		public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
		{
			var documents = RevitDocuments.GetAllDocuments(commandData.Application.ActiveUIDocument.Document, new RevitSheetsSelection());
			var client = new AssemblePublishingClient(AddInHostInfo.CurrentHostInfo,
				FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
			// The launch result is discarded, so Revit gets Succeeded at once, and a later wizard
			// failure is not reported through this command's Result.
			Application.Bootstrapper.LaunchPublishWizardAsync(new PublishModel(Application.PLUGIN_NAME, documents, client, false)
			{
				CanApplyVisibilityOverrides = true
			});
			return Result.Succeeded;
		}
	}
}
