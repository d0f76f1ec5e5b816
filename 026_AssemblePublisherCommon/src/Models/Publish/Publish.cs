/*
 * Holds models used for publishing. ModelAssociation pairs a document with a selection flag and
 * its target model. PublishModel saves per-document model cookies and builds the pipeline
 * ObjectMapper, CategoryMapper, ModelMapper and PublishModelProcessor behind each RuntimeModel.
 * AutoPublish is a plain settings holder reached through a static Config property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assemble.Domain.Utility;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Publisher.Common.Mappers;
using Assemble.Publisher.Common.Service;
using System.Threading;
using Assemble.Api.Publish;

namespace Assemble.Publisher.Common.Models.Publish;

public class ModelAssociation(IDocument document)
{
    public bool IsSelected { get; set; } = true;
    public IDocument Document { get; set; } = document;
    public Assemble.Public.Data.Projects.Model AssembleModel { get; set; }
}

public class PublishModel : AssembleProcessModel, IRevisionModel, IHaveProject, IHaveModels
{
    public PublishModel(string applicationName, IEnumerable<IDocument> modelDocuments, AssemblePublishingClient assembleClient, bool batchPublish = false) : base(applicationName, modelDocuments, assembleClient, batchPublish){}

    public string RevisionName { get; set; }
    public string RevisionComment { get; set; }
    
    /// <summary>
    /// Loads every saved cookie and groups it by connection and then by lower-cased handle, keeping
    /// only the most recently accessed cookie per handle. It then sets this document's entry under
    /// the selected connection and saves the result. Example: cookies for "C:\A.rvt" and "c:\a.rvt"
    /// on one connection collapse into the later one.
    /// </summary>
    public void SaveModelCookie(ModelAssociation publishInfo)
    {
        var cookieLookup = new Dictionary<Guid,Dictionary<string,ModelCookie>>();
        foreach (var group in ConfigurationProvider.GetModelCookies().GroupBy(mc => mc.ConnectionGuid))
        {
            cookieLookup[group.Key] = group.ToLookup(mc=>mc.Handle.ToLowerInvariant()).ToDictionary(e=>e.Key, e=> e.OrderBy(mc=>mc.DateAccessed).Last());
        }

        // Creates an empty group when the selected connection has no saved cookies yet.
        if(!cookieLookup.TryGetValue(Connection.SelectedConnection.Guid, out var lookupValue))
        {
            lookupValue = cookieLookup[Connection.SelectedConnection.Guid] = new Dictionary<string, ModelCookie>();
        }
        
        // The key is lower-cased to match the grouping above. AssembleModel must be set, since its
        // project and model Ids are read here.
        lookupValue[publishInfo.Document.FilePath.ToLowerInvariant()] = new ModelCookie(publishInfo.Document.FilePath,
            Connection.SelectedConnection.Guid, publishInfo.AssembleModel.ProjectId, publishInfo.AssembleModel.Id, GetSheetSetId(publishInfo.Document));

        // Saved connection by connection, each group ordered by access time.
        ConfigurationProvider.SaveModelCookies(cookieLookup.SelectMany(c => c.Value.Select(mc => mc.Value).OrderBy(mc => mc.DateAccessed)));
    }

    /// <summary>
    /// Returns null unless the document provides sheets and has a selected sheet set.
    /// </summary>
    private static string GetSheetSetId(IDocument document)
    {
        string sheetSetId = null;
        if (document is ISheetsProvider withSheetSets && withSheetSets.SheetsSelection != null && withSheetSets.SheetsSelection.SelectedSheetSet != null)
        {
            sheetSetId = withSheetSets.SheetsSelection.SelectedSheetSet.Id;
        }

        return sheetSetId;
    }

    public override RuntimeModel CreateRuntimeModel(IDocument document, PerformanceTimer timer, CancellationToken cancellation, IModelTransporter transporter = null)
    {
        // Detailed is the default, and MediumMesh takes precedence when both MediumMesh and
        // CoarseMesh are set.
        var detail = MeshDetail.Detailed;
        if (MediumMesh)
        {
            detail = MeshDetail.Medium;
        }else if (CoarseMesh)
        {
            detail = MeshDetail.Coarse;
        }

        var chunkSize = GetCategoryChunkSize();
        var objectConverter = new ObjectMapper(new ParameterMapper(), cancellation, detail, ApplyVisibilityOverrides, ApplyIncludeHiddenProperties);
        var categoryConverter = new CategoryMapper(objectConverter, cancellation, ApplyVisibilityOverrides, chunkSize);
        var modelConverter = new ModelMapper(document, categoryConverter, timer, cancellation, ApplyVisibilityOverrides);
        // The predicate is true only for DTOs with at least one object or attachment. For example,
        // the ABORTED_CATEGORY placeholder and geometry-only chunks fail it.
        var modelTransporter = new PublishModelProcessor(modelConverter, transporter, cancellation, x => x.Objects.Count > 0 || (x.Attachments != null && x.Attachments.Count > 0));
        return new RuntimeModel(ApplicationName, document.Name, ProjectService, cancellation, ConfigurationProvider, modelTransporter){ModelHandle = document.FilePath};
    }
}

public class AutoPublish
{
    /// <summary>
    /// A single static instance shared by all callers.
    /// </summary>
    public static AutoPublish Config { get; set; }
    public string ServerName { get; set; }
    public string UserEmail { get; set; }
    public string BearerToken { get; set; }
    public string UserPassword { get; set; }
    public string ProjectName { get; set; }
    public string ProjectJobCode { get; set; }
    public string ProjectDescription { get; set; }
    public string ModelName { get; set; }
    public string ModelVersionName { get; set; }
    public string ModelVersionComment { get; set; }
}
