/*
 * Opens the publish wizard for the active AutoCAD drawing. Execute does nothing while the
 * bootstrapper reports a dialog open. Otherwise ShowPublishDialog logs the loaded modules and
 * wraps the document from the injected factory in an AutoCADFederatedDocument. An empty document
 * stops the flow with an information box; otherwise a PublishModel built on the cached publishing
 * client goes to the bootstrapper's wizard. Any exception on the way is logged and shown in an
 * error box, not rethrown to AutoCAD.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Application = Assemble.Publisher.AutoCAD.Application;
using Assemble.Publisher.AutoCAD.Wrappers;
using Assemble.Publisher.Common.Commands;
using System.Windows;
using System.Threading;
using Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;

namespace Assemble.Publisher.AutoCAD.Commands;

public class CreateModelInventoryCommand : BaseCommand
{
  private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

  private readonly Func<Document> _documentRetrievalFactoryFunction;
  /// <summary>
  /// Created on the first run that reaches a non-empty document, then reused by every later run of
  /// this command instance.
  /// </summary>
  private Assemble.Api.Publish.AssemblePublishingClient? PublishingClient;
  public CreateModelInventoryCommand(Func<Document> documentRetrievalFactoryFunction)
  {
    _documentRetrievalFactoryFunction = documentRetrievalFactoryFunction;
  }

  public override void Execute(object? parameter)
  {
    // A repeat invocation while a dialog is open returns without a second wizard or any logging.
    if (Application.Bootstrapper.IsDialogOpen)
    {
      return;
    }

    ShowPublishDialog();
  }

  private void ShowPublishDialog()
  {
    try
    {
      Logger.Info("Show Publish Dialog");
      LogLoadedModules();

      // The token comes from a fresh source that nothing here cancels, so this document build
      // cannot be cancelled from the command.
      AutoCADFederatedDocument federatedDocument =
        new AutoCADFederatedDocument(_documentRetrievalFactoryFunction.Invoke(), new CancellationTokenSource().Token);

      if (!federatedDocument.HasItems)
      {
        Logger.Trace(
          "Current document appears to be empty. Notifying user and exiting.");
        MessageBox.Show(
          "The current file appears to not contain any items and cannot be published to Assemble.",
          "Assemble", MessageBoxButton.OK, MessageBoxImage.Information);

        return;
      }

      Logger.Info(
        $"Found {federatedDocument.Documents.Count()} documents");

      if (PublishingClient == null)
      {
        // FileVersion is read from the executing assembly's file and may be null; it is passed to
        // the client unchanged.
        string? version = System.Diagnostics.FileVersionInfo
          .GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
        PublishingClient = new Assemble.Api.Publish.AssemblePublishingClient(Assemble.Common.Publisher.AddInHostInfo.CurrentHostInfo,
          version);
      }

      Common.PublisherBootstrapper bootstrapper = Application.Bootstrapper;
      Common.Models.Publish.PublishModel model = new Common.Models.Publish.PublishModel(
        "AutoCAD2025", federatedDocument.Documents, PublishingClient, false)
      {
        CanApplyVisibilityOverrides = false
      };
      bootstrapper.LaunchPublishWizardAsync(model);
    }
    catch (Exception ex)
    {
      Logger.Error(ex, "Failed to process AutoCAD files");
      MessageBox.Show("Failed to process AutoCAD files: " + ex.Message,
        "Assemble", MessageBoxButton.OK, MessageBoxImage.Error);
    }
  }

  private static void LogLoadedModules()
  {
    Logger.Info("Loaded modules: ");
    // Each module name gets its own info entry after the header line.
    string[] modules = Autodesk.AutoCAD.Runtime.SystemObjects.DynamicLinker.GetLoadedModules();
    foreach (string module in modules)
    {
      Logger.Info(module);
    }
  }
}
