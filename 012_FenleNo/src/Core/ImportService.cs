/*
 * Stages rows of proposed property values against one or more model versions, and later applies
 * those staged imports by ticket. StageExcel, StageExcelAsync and StageJsonAsync load the
 * requested versions, split the rows by the version each row carries, and pass each group to Stage
 * or StageAsync. Stage checks every cell against the version's column catalog, its stored values
 * and its lookup lists. It then saves the accepted changes and an error document (errors, messages
 * and the ImportStagingResult summary) in the depot repository under a new GUID ticket, and writes
 * an audit event. ApplyDepotedChanges and ApplyDepotedChangesAsync pass those tickets to the
 * mutable property repository and audit each ticket from the summary stored with it. The
 * synchronous methods read the user from IUserRequestContext and the asynchronous ones read it
 * from IHttpContextAccessor, so only an instance built with the accessor can run the async staging
 * and applying.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Assemble.Common.Core.Plumbing;
using Assemble.Common.Core.Security;
using Assemble.Common.Data.Core.Extensions;
using Assemble.Common.Dto.Auditing;
using Assemble.Common.Dto.Auditing.ActionResults;
using Assemble.Common.Dto.Auditing.ObjectResults;
using Assemble.Common.Extensions;
using Assemble.Data.Interfaces;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;
using Assemble.Public.Data;
using Assemble.Public.Logging;
using FenleNo.Core.Interfaces;
using FenleNo.Interfaces;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Unit = Assemble.Domain.Entities.Unit;
using EnumerationMap = Assemble.Domain.Entities.EnumerationMap;

namespace FenleNo.Core
{
    /// <summary>
    /// Holds no per-import state of its own. Every staging call allocates its own dictionaries,
    /// counters and documents, and the fields are only injected collaborators and a fixed list of
    /// message templates that is read by index.
    /// </summary>
    public class ImportService : IImportService
    {
        /// <summary>
        /// Template filled with the cell's label through the Formatter extension. It is added each
        /// time a disallowed cell is met, so a disallowed column present on many rows produces one
        /// identical message per row.
        /// </summary>
        private const string ColumnValuesAreNotAllowed = "Column '{0}' values are read-only and were not imported.";
        /// <summary>
        /// Added at the end of staging for each label that was ignored on some row and never
        /// matched an editable column on any row. The comparison ignores case.
        /// </summary>
        private const string NoValuesForColumnWereImported = "No values for column '{0}' were imported.  This can be caused for several reasons.  Type properties listed on instance rows (and vice versa) are ignored.  The value may also be for a property that is read-only for a given row.  Or the column may not exist in the target model version.";
        /// <summary>
        /// Cell text meaning there is nothing to import. A cell holding exactly this text is
        /// skipped before any parsing and the stored value is left as it is.
        /// </summary>
        private const string InvalidValue = "Not Assigned";
        /// <summary>
        /// Second placeholder skipped in the same way as InvalidValue. The test is exact and
        /// case-sensitive, so text with different capitals or spacing is not treated as this
        /// placeholder.
        /// </summary>
        private const string MultipleValues = "[multiple values]";
        /// <summary>
        /// Label fragment checked by CreateFloatValue. Float columns whose label contains it are
        /// staged on instance rows only, and on type rows their parsed values are dropped without
        /// an error.
        /// </summary>
        private const string AssembleProperty = "(Assemble Property)";

        /// <summary>
        /// Logger for this class. It is used only to note a staging result whose version id cannot
        /// be paired with a requested version.
        /// </summary>
        private readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

        private readonly IExcelImportParser _excelImportParser;
        private readonly IMutableTakeoffPropertyRepository _mutableTakeoffPropertyRepository;
        private readonly IDepotRepository<ModelVersionAcceptableImportDocument, ModelVersionErrorImportDocument> _depotRepository;
        private readonly IModelVersionRepository _modelVersionRepository;
        private readonly IAssemblyCodeRepository _assemblyCodeRepository;
        private readonly IEnumerationMapService _enumerationMapService;
        private readonly IAuditEventRepository _auditEventRepository;
        private readonly IUnitService _unitService;
        private readonly ITakeoffRepository _takeoffRepository;
        private readonly IDataTreeService _dataTreeService;
        private readonly IExcelFormulaSanitizerService _formulaSanitizerService;
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly IUserRequestContext _userRequestContext;
        /// <summary>
        /// Message templates read by position: 1 for unknown assembly codes, 2 for values of the
        /// wrong kind, 5 for rows not found in the model, 7 for a repeated Source Id and 8 when no
        /// column can be imported. Inserting or reordering entries changes the text each of those
        /// call sites reports.
        /// </summary>
        private readonly List<string> _errorList;

        /// <summary>
        /// Builds the service without an HTTP context accessor, so _contextAccessor stays null. The
        /// synchronous methods work with such an instance because they read the user from
        /// IUserRequestContext. StageAsync, StageDataAsync's callers and ApplyDepotedChangesAsync
        /// dereference _contextAccessor.HttpContext and need the other constructor.
        /// </summary>
        public ImportService(IExcelImportParser excelImportParser, IDepotRepository<ModelVersionAcceptableImportDocument, ModelVersionErrorImportDocument> importRepository, IMutableTakeoffPropertyRepository mutableTakeoffPropertyRepository, IModelVersionRepository modelVersionRepository, IAssemblyCodeRepository assemblyCodeRepository, IEnumerationMapService enumerationMapService, IAuditEventRepository auditEventRepository, IUnitService unitService, ITakeoffRepository takeoffRepository, IDataTreeService dataTreeService, IExcelFormulaSanitizerService formulaSanitizerService, IUserRequestContext userRequestContext)
        {
            _excelImportParser = excelImportParser;
            _depotRepository = importRepository;
            _mutableTakeoffPropertyRepository = mutableTakeoffPropertyRepository;
            _modelVersionRepository = modelVersionRepository;
            _assemblyCodeRepository = assemblyCodeRepository;
            _enumerationMapService = enumerationMapService;
            _auditEventRepository = auditEventRepository;
            _unitService = unitService;
            _takeoffRepository = takeoffRepository;
            _dataTreeService = dataTreeService;
            _formulaSanitizerService = formulaSanitizerService;
            _userRequestContext = userRequestContext;
            // Each call site reads this list by index, so the order is part of the staging logic.
            // The {0}, {1} and {2} placeholders are filled by the Formatter extension where each
            // entry is used.
            _errorList = new List<string>
                {
                    "Column '{0}' values are ignored.",
                    "The specified value does not exist in the Assembly Code Catalog.",
                    "The uploaded value of '{0}' for property '{1}' is invalid.  It must be one of the following: {2}.",
                    "The spreadsheet value does not contain a valid URL.",
                    "The property {0} will not be imported.",
                    "New or unchanged rows will not be imported from the spreadsheet.",
                    "{0} affects model geometry and therefore cannot be imported.",
                    "A row with Source Id {0} is specified more than once in the spreadsheet and will not be imported.",
                    "No columns were found that can be imported."
                };
        }

        /// <summary>
        /// Chains to the first constructor for every shared dependency and then sets the accessor,
        /// which the async paths use to read the current user's claims.
        /// </summary>
        public ImportService(IExcelImportParser excelImportParser, IDepotRepository<ModelVersionAcceptableImportDocument, ModelVersionErrorImportDocument> importRepository, IMutableTakeoffPropertyRepository mutableTakeoffPropertyRepository, IModelVersionRepository modelVersionRepository, IAssemblyCodeRepository assemblyCodeRepository, IEnumerationMapService enumerationMapService, IAuditEventRepository auditEventRepository, IUnitService unitService, ITakeoffRepository takeoffRepository, IDataTreeService dataTreeService, IExcelFormulaSanitizerService formulaSanitizerService, IHttpContextAccessor contextAccessor, IUserRequestContext userRequestContext)
            : this(excelImportParser, importRepository, mutableTakeoffPropertyRepository, modelVersionRepository, assemblyCodeRepository, enumerationMapService, auditEventRepository, unitService, takeoffRepository, dataTreeService, formulaSanitizerService, userRequestContext)
        {
            _contextAccessor = contextAccessor;
        }

        /// <summary>
        /// Reads back only the error document that Stage saved under this ticket: messages, errors
        /// and the ImportStagingResult summary with its final counts.
        /// </summary>
        public ModelVersionErrorImportDocument GetDepotedErrors(string ticket)
        {
            return _depotRepository.GetAdditionalData(ticket);
        }
        /// <summary>
        /// Async counterpart of GetDepotedErrors. It returns the same document through the
        /// repository's async call.
        /// </summary>
        public async Task<ModelVersionErrorImportDocument> GetDepotedErrorsAsync(string ticket)
        {
            return await _depotRepository.GetAdditionalDataAsync(ticket);
        }

        /// <summary>
        /// Returns the depoted item with both documents Stage saved for it: the accepted-changes
        /// document and the error document.
        /// </summary>
        public DepotedItemWithData<ModelVersionAcceptableImportDocument, ModelVersionErrorImportDocument> GetDetails(string ticket)
        {
            return _depotRepository.GetItemWithData(ticket);
        }

        /// <summary>
        /// Async counterpart of GetDetails, returning the same item and documents.
        /// </summary>
        public async Task<DepotedItemWithData<ModelVersionAcceptableImportDocument, ModelVersionErrorImportDocument>> GetDetailsAsync(string ticket)
        {
            return await _depotRepository.GetItemWithDataAsync(ticket);
        }

        /// <summary>
        /// Applies all tickets in one repository call, then writes one ModelVersionImported audit
        /// per ticket. Each ticket must already have been staged, because its error document
        /// supplies the model version id and the counts. ElapsedTime in every audit is the duration
        /// of the whole batch: applying three tickets that take 900 ms together yields three audits
        /// that each report 900.
        /// </summary>
        public void ApplyDepotedChanges(params string[] tickets)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            // The stopwatch brackets only this call, so the reads and audits in the loop below are
            // not part of the reported time.
            _mutableTakeoffPropertyRepository.ApplyDepotedChanges(tickets);
            stopwatch.Stop();

            // Tickets are audited one at a time in the order given. An exception while reading or
            // auditing one ticket stops the loop, and the remaining tickets get no audit even
            // though they were already applied.
            foreach (var ticket in tickets)
            {
                // The summary stored with the error document is the ImportStagingResult built
                // during staging. Its counts therefore describe the changes as they were staged,
                // not a recount after applying.
                ModelVersionErrorImportDocument errorData = _depotRepository.GetAdditionalData(ticket);

                // The version is loaded again by the id stored in the summary and mapped through
                // the overridable MapToModelVersionDto.
                ModelVersionDto modelVersion = MapToModelVersionDto(_modelVersionRepository.FindById(errorData.Summary.ModelVersionId));
                // WarningCount adds the instance and type property error counts, and
                // PropertyChangeCount adds the instance and type change counts. For example, 2
                // instance errors and 1 type error give 3, and 10 instance changes plus 4 type
                // changes give 14.
                _auditEventRepository.CreateAudit(
                    EventType.ModelVersionImported,
                    new ImportToModelVersionDto
                    {
                        User = new UserDto
                        {
                            Id = _userRequestContext.User.GetUserId(),
                            UserName = _userRequestContext.User.GetClaim(System.Security.Claims.ClaimTypes.Name),
                            Email = _userRequestContext.User.GetClaim(System.Security.Claims.ClaimTypes.Email),
                            ProfileId = _userRequestContext.User.GetProfileId(),
                            IsAdministrator = _userRequestContext.User.IsAdministrator(),
                            IsEnabled = true
                        },
                        ProjectId = modelVersion.ProjectId,
                        ProjectName = modelVersion.ProjectName,
                        ModelVersion = modelVersion,
                        DepotTicket = errorData.Summary.ImportTicket,
                        MessageCount = errorData.Summary.MessageCount,
                        WarningCount = errorData.Summary.InstancePropertyErrorCount + errorData.Summary.TypePropertyErrorCount,
                        PropertyChangeCount = errorData.Summary.InstancePropertyChangeCount + errorData.Summary.TypePropertyChangeCount,
                        ElapsedTime = stopwatch.ElapsedMilliseconds
                    });
            }
        }

        /// <summary>
        /// Async version of ApplyDepotedChanges. All tickets are applied in one awaited call and
        /// then audited in sequence, and the user fields come from the current HttpContext, which
        /// must be present.
        /// </summary>
        public async Task ApplyDepotedChangesAsync(params string[] tickets)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            // Awaited before any audit is written, so if applying fails, no ModelVersionImported
            // audit is written for any ticket in the batch.
            await _mutableTakeoffPropertyRepository.ApplyDepotedChangesAsync(tickets);
            stopwatch.Stop();

            foreach (var ticket in tickets)
            {
                // Each ticket's error document and version are fetched inside the loop one after
                // another, so the audits are written in ticket order.
                ModelVersionErrorImportDocument errorData = await _depotRepository.GetAdditionalDataAsync(ticket);
                ModelVersionDto modelVersion = MapToModelVersionDto(await _modelVersionRepository.FindByIdAsync(errorData.Summary.ModelVersionId));

                // Same audit content as the synchronous version, including the shared batch
                // ElapsedTime. Only the source of the user claims differs.
                await _auditEventRepository.CreateAuditAsync(
                    EventType.ModelVersionImported,
                    new ImportToModelVersionDto
                    {
                        User = new UserDto
                        {
                            Id = _contextAccessor.HttpContext.User.GetUserId(),
                            UserName = _contextAccessor.HttpContext.User.GetClaim(System.Security.Claims.ClaimTypes.Name),
                            Email = _contextAccessor.HttpContext.User.GetClaim(System.Security.Claims.ClaimTypes.Email),
                            ProfileId = _contextAccessor.HttpContext.User.GetProfileId(),
                            IsAdministrator = _contextAccessor.HttpContext.User.IsAdministrator(),
                            IsEnabled = true
                        },
                        ProjectId = modelVersion.ProjectId,
                        ProjectName = modelVersion.ProjectName,
                        ModelVersion = modelVersion,
                        DepotTicket = errorData.Summary.ImportTicket,
                        MessageCount = errorData.Summary.MessageCount,
                        WarningCount = errorData.Summary.InstancePropertyErrorCount + errorData.Summary.TypePropertyErrorCount,
                        PropertyChangeCount = errorData.Summary.InstancePropertyChangeCount + errorData.Summary.TypePropertyChangeCount,
                        ElapsedTime = stopwatch.ElapsedMilliseconds
                    });
            }
        }

        /// <summary>
        /// Stages a spreadsheet stream against one or more versions. With a single requested id,
        /// every parsed row goes to that version and no request-level audit is written. With
        /// several ids, rows are grouped by the version they carry, each group is staged
        /// separately, and one ModelVersionsExcelImportRequested audit summarises every resulting
        /// ticket.
        /// </summary>
        public ImportStagingResult[] StageExcel(int[] versionIds, Stream excelFileStream)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            // versions holds the requested versions in whatever order the repository returns them.
            // The parser receives them so it can read the stream against those versions.
            var versions = _modelVersionRepository.FindAllById(versionIds).ToArray();
            // Rows come back as a sequence. Each row carries the ModelVersionId used for grouping
            // and the MergedKey that Stage uses to find the stored element.
            IEnumerable<ImportRow> rows = _excelImportParser.GetRows(excelFileStream, versions);

            // This test counts requested ids, not found versions. The one version receives every
            // parsed row, whatever ModelVersionId each row carries.
            if (versionIds.Length == 1)
                return new[] { Stage(versions[0], rows) };

            // Each key is a version id read from the rows. It can differ from every requested id
            // when the rows came from another version of the same model.
            Dictionary<int, IGrouping<int, ImportRow>> versionRows = rows.GroupBy(x => x.ModelVersionId).ToDictionary(g => g.Key, g => g);
            // Loads the versions named in the rows so their ModelId can be compared with the
            // requested versions. A row version id with no stored version gets no entry here.
            var exportedVersions = _modelVersionRepository
                .FindAllById(versionRows.Keys.ToArray())
                .ToDictionary(v => v.Id, v => v);

            // The target for each group is the requested version with the same id, or else the
            // first requested version of the same model. For example, if versions 7 (model 3) and
            // 9 (model 4) are requested and the rows are tagged 5, where version 5 belongs to
            // model 3, the group is staged into version 7. Groups with an unknown id, or whose
            // model matches no requested version, are dropped without any message.
            ImportStagingResult[] results = versionRows.Select(vrs =>
                {
                    // The anonymous pair keeps each group beside its resolved target, so groups
                    // with a null target can be filtered out before Stage runs.
                    var exportedVersion = exportedVersions.ContainsKey(vrs.Key)
                        ? exportedVersions[vrs.Key]
                        : null;

                    // If two groups resolve to the same requested version, Stage runs once for
                    // each, and that version receives two separate tickets.
                    return new
                    {
                        vrs,
                        version = exportedVersion != null
                            ? versions.FirstOrDefault(x => x.Id == vrs.Key) ?? versions.FirstOrDefault(x => x.ModelId == exportedVersion.ModelId)
                            : null
                    };
                })
                .Where(a => a.version != null)
                .Select(a => Stage(a.version, a.vrs.Value))
                .ToArray();

            // Covers everything from the start of the method through staging every group, but not
            // the request audit built below.
            stopwatch.Stop();

            var mvResults = new List<ImportModelVersionDto>();
            // Only the first requested version's project id and name are recorded for the request,
            // even if the requested versions belong to different projects.
            int projectId = versions.First().ProjectId;
            string projectName = versions.First().ProjectName;

            // Builds one entry per staging result, combining the ticket and counts from the result
            // with the ModelId and Name from the version.
            foreach (ImportStagingResult result in results)
            {
                // Stage sets ModelVersionId to the version it staged into, so the result is
                // matched back to that requested version.
                ModelVersion version = versions.FirstOrDefault(v => v.Id == result.ModelVersionId);
                if (version == null)
                {
                    Logger.LogInformation("No version found for result: {0}", result.ModelVersionId);
                    continue;
                }

                mvResults.Add(new ImportModelVersionDto
                {
                    Ticket = result.ImportTicket,
                    ModelId = version.ModelId,
                    ModelName = result.ModelName,
                    ModelVersionId = result.ModelVersionId,
                    ModelVersionName = version.Name,
                    MessageCount = result.MessageCount,
                    TotalErrorCount = result.TotalErrorCount
                });
            }

            // One audit per request that lists every ticket, in addition to the per-version
            // ModelVersionsExcelImported audit each Stage call writes.
            _auditEventRepository.CreateAudit(
                EventType.ModelVersionsExcelImportRequested,
                new ImportVersionsDto
                {
                    ProjectId = projectId,
                    ProjectName = projectName,
                    Versions = mvResults,
                    ElapsedTime = stopwatch.ElapsedMilliseconds
                });

            return results;
        }

        /// <summary>
        /// Async spreadsheet entry point. It loads the versions, parses the stream, and leaves
        /// grouping, staging and the request audit to StageDataAsync.
        /// </summary>
        public async Task<ImportStagingResult[]> StageExcelAsync(int[] versionIds, Stream excelFileStream)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            ModelVersion[] versions = (await _modelVersionRepository.FindAllByIdAsync(versionIds)).ToArray();
            // The parser runs synchronously on the stream. Only the repository and staging calls
            // are awaited.
            IEnumerable<ImportRow> rows = _excelImportParser.GetRows(excelFileStream, versions);
            return await StageDataAsync(versions, rows, stopwatch);
        }

        /// <summary>
        /// Same pipeline as StageExcelAsync for rows the caller already holds, so no parser is
        /// involved. Each row must already carry its ModelVersionId and MergedKey.
        /// </summary>
        public async Task<ImportStagingResult[]> StageJsonAsync(int[] versionIds, IEnumerable<ImportRow> rows)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            ModelVersion[] versions = (await _modelVersionRepository.FindAllByIdAsync(versionIds)).ToArray();

            var results = await StageDataAsync(versions, rows, stopwatch);
            return results;
        }

        /// <summary>
        /// Shared tail of the async entry points. Unlike StageExcel, it decides the single-version
        /// case from the versions actually found, and it ends early with an empty array and no
        /// audit when none were found.
        /// </summary>
        private async Task<ImportStagingResult[]> StageDataAsync(ModelVersion[] versions, IEnumerable<ImportRow> rows, Stopwatch stopwatch)
        {
            if (!versions.Any())
            {
                return Array.Empty<ImportStagingResult>();
            }

            // With exactly one found version, every row is staged into it whatever version id the
            // row carries, and no request audit is written.
            if (versions.Length == 1)
            {
                ImportStagingResult single = await StageAsync(versions[0], rows);
                return new[] { single };
            }

            // Groups rows by the version id each one carries. The key order follows the order in
            // which each id first appears in the rows.
            var versionRows = rows.GroupBy(x => x.ModelVersionId).ToDictionary(g => g.Key, g => g);
            // Loads the versions named in the rows, for the ModelId comparison below.
            IEnumerable<ModelVersion> exportedVersionsAsync = await _modelVersionRepository.FindAllByIdAsync(versionRows.Keys.ToArray());
            var exportedVersions = exportedVersionsAsync
                .ToDictionary(v => v.Id, v => v);

            // Uses the same target rule as StageExcel: matching id first, then the first requested
            // version of the same model, with unmatched groups dropped. Select starts each
            // StageAsync as WhenAll enumerates it, so the stagings for different groups overlap on
            // this one service instance.
            var results = await Task.WhenAll(versionRows.Select(vrs =>
                {
                    var exportedVersion = exportedVersions.ContainsKey(vrs.Key)
                        ? exportedVersions[vrs.Key]
                        : null;

                    return new
                    {
                        vrs,
                        version = exportedVersion != null
                            ? versions.FirstOrDefault(x => x.Id == vrs.Key) ?? versions.FirstOrDefault(x => x.ModelId == exportedVersion.ModelId)
                            : null
                    };
                })
                .Where(a => a.version != null)
                .Select(a => StageAsync(a.version, a.vrs.Value)));

            // Stopped once every staging task has finished. With overlapping groups the time
            // reflects the slowest group plus setup, not the sum of all groups.
            stopwatch.Stop();
            var mvResults = new List<ImportModelVersionDto>();
            // As in StageExcel, only the first found version's project is recorded.
            int projectId = versions.First().ProjectId;
            string projectName = versions.First().ProjectName;

            // Pairs each result with its requested version to take ModelId and Name for the audit.
            // ModelName comes from the result itself.
            foreach (ImportStagingResult result in results)
            {
                ModelVersion version = versions.FirstOrDefault(v => v.Id == result.ModelVersionId);
                if (version == null)
                {
                    Logger.LogInformation($"No version found for result: {result.ModelVersionId}");
                    continue;
                }

                mvResults.Add(new ImportModelVersionDto
                {
                    Ticket = result.ImportTicket,
                    ModelId = version.ModelId,
                    ModelName = result.ModelName,
                    ModelVersionId = result.ModelVersionId,
                    ModelVersionName = version.Name,
                    MessageCount = result.MessageCount,
                    TotalErrorCount = result.TotalErrorCount
                });
            }

            // Reached only if WhenAll completed without an exception. A failure in any group
            // propagates from the await above, and this audit is not written.
            await _auditEventRepository.CreateAuditAsync(
                EventType.ModelVersionsExcelImportRequested,
                new ImportVersionsDto
                {
                    ProjectId = projectId,
                    ProjectName = projectName,
                    Versions = mvResults,
                    ElapsedTime = stopwatch.ElapsedMilliseconds
                });

            return results;
        }


        /// <summary>
        /// Validates one version's rows cell by cell and depots the outcome. Columns are resolved
        /// once from the first row's headers against the version's column catalog. Each row is then
        /// matched to stored data by MergedKey, and each cell is filtered, unit-converted, checked
        /// against other rows of the same type, and dispatched to a Create*Value helper by data
        /// type. Accepted changes go to acceptableDoc, problems to errorDoc and counts to result,
        /// and the documents are saved under result.ImportTicket before an audit is written. rows
        /// must contain at least one row, because the headers are read with First.
        /// </summary>
        public ImportStagingResult Stage(ModelVersion modelVersion, IEnumerable<ImportRow> rows)
        {
            // For each SourceDocumentId, the SourceIds already accepted in this run. It is used to
            // detect the same element appearing on two rows.
            var foundSourceIds = new Dictionary<long, HashSet<long>>();

            // The catalog drives every later decision: which headers map to properties, which
            // columns have units, which are quantities and which are data tree columns.
            IModelVersionColumnCatalog columnCatalog = _takeoffRepository.GetColumnCatalog(modelVersion);
            // The catalog is also stored on the version object, so code holding this ModelVersion
            // after staging sees the same catalog.
            modelVersion.ColumnCatalog = columnCatalog;
            // Enumeration maps for the model's datasource. The mapper later turns cell text into
            // the stored enumeration value for a given column and category.
            var enumMaps = _enumerationMapService.GetByDataSource(modelVersion.ModelDatasource);
            var enumerationMapper = new EnumerationMapper(enumMaps);

            // Holds the project's assembly code catalog once it has been loaded. Null means it has
            // not been fetched yet.
            IDictionary<string, string> assemblyCodeDictionary = null;

            // Fetches the project's assembly codes on first use and returns the same dictionary on
            // later calls. A staging with no assembly code cell never queries the repository.
            IDictionary<string, string> GetAssemblyCodes()
            {
                return assemblyCodeDictionary
                       ?? (assemblyCodeDictionary = _assemblyCodeRepository.GetAssembleCodeDictionary(modelVersion.ProjectId));
            }

            // cache all element values and their corresponding values for fast validation
            IDictionary<string, IList<string>> elementValueDictionary = _mutableTakeoffPropertyRepository
                .GetElementValueDictionary(modelVersion.Id);

            // Labels of cells that hit the disallowed list. Used only for
            // NotImportableColumnCount.
            var disallowedColumns = new HashSet<string>();
            // Labels that had no editable counterpart on some row. The same label can still be
            // imported from other rows, which is why foundColumns is checked before reporting.
            var ignoredColumns = new HashSet<string>();
            // Header texts whose values are never written back. They are checked both when columns
            // are joined to the catalog and again on each cell's label.
            var notAllowColumnsHashSet = new HashSet<string>
            {
                "Quantity",
                "Item",
                "Unit",
                "Count (EA)",
                "Category Name",
                "Source ID",
                "Assembly Description",
                "Model Version ID",
                "Source Document Id",
                "Color",
                "Model Name",
                "Color Overrides"
            };

            // Adds the header of every quantity column except Unit Cost and except quantities
            // whose source is PropertySource.Assemble, which therefore stay importable.
            columnCatalog.QuantityMetadata.Values
                .Where(v => v.Display != "Unit Cost" && v.Source != PropertySource.Assemble)
                .ForEach(v => notAllowColumnsHashSet.Add(v.ExcelColumnDisplay));

            // Fixed array used for Contains and the In extension below. The set is not modified
            // after this point.
            string[] notAllowColumnNames = notAllowColumnsHashSet.ToArray();

            // Labels that reached an editable column on at least one row. Used to decide which
            // ignored or disallowed labels to report at the end.
            var foundColumns = new HashSet<string>();

            // For each type-row SourceId, the first value seen for each of its properties. It
            // catches one type appearing on several rows with conflicting values.
            var splitTypePropertyValues =
                new Dictionary
                    <long, // row source id
                        List<ModelVersionImportColumnValueInfo> // properties with values for this row
                    >();

            // The new GUID string identifies this staging everywhere: as the depot key, as the
            // ticket in the audits, and in the summary returned to the caller.
            var result = new ImportStagingResult
            {
                ImportTicket = Guid.NewGuid().ToString(),
                ModelVersionId = modelVersion.Id,
                ModelName = modelVersion.ModelName
            };
            // Collects the accepted rows. Rows can be removed again later in the run by the
            // duplicate-row and type-conflict checks.
            var acceptableDoc = new ModelVersionAcceptableImportDocument
            {
                ModelVersionId = modelVersion.Id
            };
            // The summary is the same result object the counters keep updating, so the saved error
            // document carries the final counts.
            var errorDoc = new ModelVersionErrorImportDocument
            {
                Summary = result
            };

            // Starts at -1 and is incremented before anything else in each row. The first row of
            // importRows therefore has index 0 even when it is then skipped.
            int rowIndex = -1;
            // Labels found more than once among the values of the row at index 0. Cells with these
            // labels are skipped on every later row.
            var dupes = new HashSet<string>();

            // Rows are read more than once: for the header via First, for the MergedKey list sent
            // to the repository, and in the main loop. They are materialised once here; an array
            // is used as it is.
            ImportRow[] importRows = rows as ImportRow[] ?? rows.ToArray();

            // Columns to import are catalog entries whose header appears in the first row, minus
            // disallowed headers and minus quantity columns other than UnitCost. Only the first
            // row's ColumnNames are consulted, so every row is read against that header set.
            var columns = columnCatalog.Metadata.Join(importRows.First().ColumnNames, d => d.ExcelColumnDisplay, c => c, (d, c) => new
            {
                d,
                c
            }).Where(a => !notAllowColumnNames.Contains(a.c) && (!a.d.IsQuantity || a.d.ColumnName == "UnitCost"))
                .Select(a => new { ExcelColumnName = a.c, a.d.PropertyName, a.d.Display, a.d.IsCustom, a.d.Source })
                .ToList();

            // For the Datasource.AutoCad datasource, columns sourced from PropertySource.Revit are
            // removed before any lookup.
            if (modelVersion.ModelDatasource == Datasource.AutoCad)
            {
                columns.RemoveAll(col => col.Source == PropertySource.Revit);
            }

            // Maps each header to its column, ignoring case. When two catalog entries share a
            // header, the first one wins, so 'mark' and 'Mark' resolve to the same entry.
            var properties = columns
                .GroupBy(p => p.ExcelColumnName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(t => t.Key, t => t.First(), StringComparer.OrdinalIgnoreCase);

            // Display names of the non-Assemble columns, excluding ColorOverrides, passed to the
            // repository as the labels to fetch. These queries are deferred and read columns as it
            // is when enumerated.
            IEnumerable<string> labels =
                columns.Where(c => c.Source != PropertySource.Assemble && c.PropertyName != "ColorOverrides")
                .Select(c => c.Display);

            // Display names of the PropertySource.Assemble columns, passed to the repository
            // separately as metadata.
            IEnumerable<string> metadata =
                columns.Where(c => c.Source == PropertySource.Assemble).Select(c => c.Display);

            // Property names of every selected column except ColorOverrides.
            IEnumerable<string> allProperties =
                columns.Where(c => c.PropertyName != "ColorOverrides").Select(c => c.PropertyName);

            // Added for every Datasource.AutoCad staging, whether or not the rows contain type
            // rows.
            if (modelVersion.ModelDatasource == Datasource.AutoCad)
            {
                errorDoc.Messages.Add(
                    "NOTE: AutoCAD does not support importing properties for Types.");
            }

            // With no importable column, the repository is not queried and no row is examined.
            // Only the _errorList[8] message is recorded, but the empty documents are still
            // depoted and audited.
            if (properties.Any())
            {
                // Returns, for each MergedKey, the column descriptions (Metadata) and the stored
                // values (Data) for the requested columns. A row absent from either map counts as
                // not in the model.
                ModelVersionImportInfo info = _mutableTakeoffPropertyRepository
                    .GetImportableInfo(importRows.Select(row => row.MergedKey), modelVersion, labels,
                        metadata, allProperties);

                //build our quantity editor data tree dictionary
                var dataTreeCodes = new Dictionary<string, List<DataTreeCode>>();

                // Loads the full flat code list of each data tree column present in the rows, once
                // per column rather than once per cell.
                foreach (var column in properties)
                {
                    if (columnCatalog.AssembleDataTreeMetadata.Any(s => s.ColumnName.Equals(column.Value.PropertyName)))
                    {
                        var dataTreeId = columnCatalog.AssembleDataTreeMetadata.First(s => s.ColumnName.Equals(column.Value.PropertyName))
                            .DataTreeId;
                        // dataTreeId is nullable, and .Value requires the matching metadata entry
                        // to carry a tree id.
                        var codes = _dataTreeService.GetDataTreeCodeFlatList(dataTreeId.Value).ToList();

                        dataTreeCodes.Add(column.Value.PropertyName,
                            codes.ToList());
                    }
                }

                // Rows are processed in order. A later row can undo an earlier row's work through
                // the type-conflict and duplicate-row checks.
                foreach (ImportRow row in importRows)
                {
                    rowIndex++;
                    // A row counts as found only when both maps contain its MergedKey.
                    if (!info.Metadata.TryGetValue(row.MergedKey, out List<ModelVersionImportColumnInfo> metadataItem) ||
                        !info.Data.TryGetValue(row.MergedKey, out IDictionary<string, object> datum))
                    {
                        // An unmatched row gets the 'New or unchanged rows' error and raises
                        // ExtraRowErrorCount. The exception is Datasource.AutoCad, where a row
                        // with SourceId 0 is skipped silently.
                        if (modelVersion.ModelDatasource != Datasource.AutoCad || row.MergedKey.SourceId != 0)
                        {
                            errorDoc.Errors.Add(new ModelVersionErrorImportInfo
                            {
                                SourceId = row.MergedKey.SourceId,
                                Property = null,
                                Value = null,
                                Message = _errorList[5]
                            });
                            result.ExtraRowErrorCount++;
                        }
                        continue;
                    }
                    // Two views of the row's column descriptions. The label lookup serves cells
                    // whose header has no catalog metadata, and the name lookup serves cells that
                    // resolved to a PropertyMetadata.
                    ILookup<string, ModelVersionImportColumnInfo> metadataDictionaryByLabel = metadataItem.ToLookup(m => m.Label);
                    ILookup<string, ModelVersionImportColumnInfo> metadataDictionary = metadataItem.ToLookup(m => m.Name);
                    // Non-merged versions use 0 as the SourceDocumentId, so duplicate detection
                    // there depends on SourceId alone.
                    object sourceDocumentId = !modelVersion.IsMerged ? 0 : datum["SourceDocumentId"];

                    // The casts unbox directly. IsType must be stored as a bool and SourceId as a
                    // long, otherwise an InvalidCastException is thrown.
                    var importRow = new ModelVersionAcceptableImportRow
                    {
                        IsType = (bool)datum["IsType"],
                        SourceId = (long)datum["SourceId"],
                        SourceDocumentId = Convert.ToInt64(sourceDocumentId)
                    };

                    // Copied to a list so the check on the first row can count labels across all
                    // of this row's values.
                    var propertyValues = row.PropertyValues.ToList();
                    foreach (ImportPropertyValue propertyValue in propertyValues)
                    {
                        // The initial value only gives column the anonymous type used in
                        // properties. TryGetValue then overwrites it, leaving null when the header
                        // is not mapped.
                        var column = new { ExcelColumnName = "", PropertyName = "", Display = "", IsCustom = false, Source = PropertySource.Assemble };
                        properties.TryGetValue(propertyValue.Label, out column);

                        // Looks up catalog metadata by property name when the header mapped to a
                        // column, and by the raw label otherwise. tempPropMeta stays null when
                        // neither is in the catalog.
                        columnCatalog.MetadataDictionary.TryGetValue(column == null ? propertyValue.Label : column.PropertyName, out PropertyMetadata tempPropMeta);

                        // Repeated headers are detected only on the row at index 0. For example,
                        // two 'Mark' cells give labelCount 2, so each copy adds a 'specified 2
                        // times' message, and 'Mark' is skipped on this row and every later row.
                        if (rowIndex == 0)
                        {
                            int labelCount = propertyValues.Count(pv => pv.Label == propertyValue.Label);
                            if (labelCount > 1)
                            {
                                errorDoc.Messages.Add($"The column {propertyValue.Label} is specified {labelCount} times and will be ignored.  A column may only be specified once.");
                                dupes.Add(propertyValue.Label);
                                continue;
                            }
                        }
                        else if (dupes.Contains(propertyValue.Label))
                        {
                            continue;
                        }

                        // A disallowed header adds a message on every row that carries it, and the
                        // cell is skipped.
                        if (propertyValue.Label.In(notAllowColumnNames))
                        {
                            errorDoc.Messages.Add(
                                ColumnValuesAreNotAllowed.Formatter(propertyValue.Label));
                            disallowedColumns.Add(propertyValue.Label);
                            continue;
                        }

                        // The conditional operator binds more loosely than ||. With no catalog
                        // metadata, the label only has to appear on this row, and read-only
                        // entries are not excluded. With metadata, the property name must appear
                        // and at least one entry must be editable. Any other cell marks its label
                        // as ignored for this row.
                        if (tempPropMeta == null ?
                            !metadataDictionaryByLabel.TryGetValue(propertyValue.Label,
                                    out IEnumerable<ModelVersionImportColumnInfo> metaList)
                            :
                            !metadataDictionary.TryGetValue(tempPropMeta.PropertyName,
                                    out metaList) ||
                                !metaList.Any(c => !c.IsReadOnly))
                        {
                            ignoredColumns.Add(propertyValue.Label);
                            continue;
                        }

                        // Placeholder cells record nothing and leave the stored value unchanged.
                        if (propertyValue.Value == InvalidValue || propertyValue.Value == MultipleValues)
                            continue;

                        // A numeric cell on a column with a unit is converted to the reference
                        // unit and written back into propertyValue.Value, so the helpers below see
                        // the converted text. Parsing uses the invariant culture with
                        // NumberStyles.Float, which has no thousands separator, so '1,5' does not
                        // parse.
                        if (double.TryParse(propertyValue.Value, NumberStyles.Float,
                                CultureInfo.InvariantCulture, out double dblpropVal) && tempPropMeta?.Unit != null)
                        {
                            propertyValue.Value = Unit.ConvertToReference(tempPropMeta.Unit, dblpropVal)
                                .ToString(CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            // A non-numeric cell on a column with a unit, such as '1,5' or 'abc',
                            // is skipped without any error. A null value passes on so it can clear
                            // the stored value.
                            if (tempPropMeta?.Unit != null && propertyValue.Value != null)
                                continue;
                        }

                        // From here on, newValue and propertyValue.Value hold the same text.
                        // Helpers that store propertyValue.Value therefore store the converted
                        // number where a conversion happened.
                        string newValue = propertyValue.Value;

                        // Only the first matching entry is used. When several match, an error is
                        // recorded, but the cell is still processed with that first entry.
                        ModelVersionImportColumnInfo columnInfo = metaList.First();
                        if (metaList.Count() > 1)
                        {
                            errorDoc.Errors.Add(new ModelVersionErrorImportInfo
                            {
                                SourceId = columnInfo.SourceId,
                                Value = newValue,
                                Message =
                                    "Assemble contains multiple editable columns with this column name.  Cannot update.",
                                Property = columnInfo.Label
                            });
                        }

                        // Marks the label as imported on at least one row, which suppresses its
                        // end-of-run 'no values' message.
                        foundColumns.Add(columnInfo.Label);

                        // existingValue is the stored value for this column, or null when the row
                        // data has no such key. An empty cell over a null stored value means there
                        // is nothing to change.
                        datum.TryGetValue(columnInfo.Name, out object existingValue);
                        if (newValue == null && existingValue == null)
                            continue;

                        // Type-row values for Datasource.AutoCad are reported per cell and never
                        // staged.
                        if (columnInfo.IsType && modelVersion.ModelDatasource == Datasource.AutoCad)
                        {
                            errorDoc.Errors.Add(new ModelVersionErrorImportInfo
                            {
                                SourceId = columnInfo.SourceId,
                                Value = newValue,
                                Message =
                                    "Assemble does not import type rows from Autocad models.",
                                Property = columnInfo.Label
                            });
                            continue;
                        }

                        // For a type row, the first value seen for each property of its SourceId
                        // is remembered. A later row with the same value is skipped so the change
                        // is staged only once, and a different value raises the grouping error and
                        // withdraws what was staged earlier.
                        if (columnInfo.IsType)

                        {
                            // When a Source Id already has an entry but this property name is not
                            // yet in its list, the value is recorded there and falls through to
                            // normal staging.
                            if (splitTypePropertyValues.TryGetValue(columnInfo.SourceId, out List<ModelVersionImportColumnValueInfo> splitColumnValues))
                            {
                                // Looks for a value already recorded for this property name under
                                // the same type SourceId.
                                ModelVersionImportColumnValueInfo columnValueObj = splitColumnValues.FirstOrDefault(columnValueObj => columnValueObj.Name == columnInfo.Name);
                                if (columnValueObj != null)
                                {
                                    // For example, if type 42 is first seen with Mark 'A' and
                                    // another row then has 'B', the error is added and 'A' is
                                    // taken out of every accepted row with SourceId 42.
                                    if (columnValueObj.Value != newValue)
                                    {
                                        errorDoc.Errors.Add(new ModelVersionErrorImportInfo
                                        {
                                            SourceId = columnInfo.SourceId,
                                            Value = newValue,
                                            Message =
                                            "This type row is duplicated across multiple rows because of a grouping. Changes to a property on such a row must be made on all rows with the same Source Id.",
                                            Property = columnInfo.Label
                                        });

                                        // Only rows already in acceptableDoc are searched. The
                                        // current row is not there yet, and this cell is not
                                        // staged.
                                        foreach (ModelVersionAcceptableImportRow testDataRow in acceptableDoc.Objects.Where(testDataRow => testDataRow.SourceId == columnInfo.SourceId))
                                        {
                                            ModelVersionAcceptableImportPropertyValue importPair = testDataRow.PropertyValues.FirstOrDefault(p => p.Name == columnInfo.Name);

                                            if (importPair != null)
                                            {
                                                // Each removed value lowers TypePropertyChangeCount
                                                // by one. Removing an AssemblyCode also removes its
                                                // paired AssemblyDescription, lowering the count by
                                                // two in all.
                                                testDataRow.PropertyValues.Remove(importPair);
                                                result.TypePropertyChangeCount--;
                                                if (importPair.Name == "AssemblyCode")
                                                {
                                                    importPair = testDataRow.PropertyValues.FirstOrDefault(p => p.Name == "AssemblyDescription");
                                                    testDataRow.PropertyValues.Remove(importPair);
                                                    result.TypePropertyChangeCount--;
                                                }
                                            }
                                            // A row emptied by the removal stays in acceptableDoc.
                                            // Only TypeRowChangeCount is reduced.
                                            if (testDataRow.PropertyValues.Count == 0)
                                            {
                                                result.TypeRowChangeCount--;
                                            }
                                        }
                                        // The recorded first value is kept, so a later row that
                                        // matches it is skipped quietly, and another differing
                                        // value repeats this error.
                                        continue;
                                    }
                                    // The value matches the first row's value, and that row
                                    // already staged it, so this copy adds nothing.
                                    continue;
                                }
                            }
                            else
                            {
                                // First type cell for this SourceId. It creates the list that
                                // later rows are compared against.
                                splitTypePropertyValues[columnInfo.SourceId] = splitColumnValues = new List<ModelVersionImportColumnValueInfo>();
                            }

                            // The value is recorded before any validation below. A value that a
                            // helper later rejects still becomes the reference for other rows.
                            if (splitColumnValues.All(columnValueObj => columnValueObj.Name != columnInfo.Name))
                            {
                                splitColumnValues.Add(new ModelVersionImportColumnValueInfo
                                {
                                    SourceId = columnInfo.SourceId,
                                    DataType = columnInfo.DataType,
                                    IsReadOnly = columnInfo.IsReadOnly,
                                    IsType = columnInfo.IsReadOnly,
                                    Label = columnInfo.Label,
                                    Name = columnInfo.Name,
                                    SourceParameterType = columnInfo.SourceParameterType,
                                    Value = newValue
                                });
                            }
                        }

                        // An empty cell over a stored value stages an explicit 'null' for every
                        // data type, marked numeric. Table sends quantity columns to the Quantity
                        // table and everything else to Data.
                        if (newValue == null)
                        {
                            importRow.PropertyValues.Add(
                                new ModelVersionAcceptableImportPropertyValue
                                {
                                    Name = columnInfo.Name,
                                    OldValue = existingValue != null ? existingValue.ToString() : "null",
                                    Value = "null",
                                    IsNumeric = true,
                                    Table = columnInfo.DataType == "quantity" ? "Quantity" : "Data"
                                });
                            continue;
                        }

                        // A string column is staged only when the text, after the sanitiser
                        // reverses its escaping, differs from the stored text and at least one
                        // side is not blank. An unchanged string, or blank over blank, matches
                        // none of the type branches below and stages nothing. The (string) casts
                        // expect a string column's stored value to be a string or null.
                        if ((columnInfo.DataType == "string" && _formulaSanitizerService.DesanitizeCellText(newValue, (string)existingValue) != (string)existingValue)
                            && (!string.IsNullOrWhiteSpace(newValue) || !string.IsNullOrWhiteSpace((string)existingValue)))
                        {
                            // Data tree columns are validated against the preloaded code list
                            // instead of the general string rules.
                            if (dataTreeCodes.ContainsKey(columnInfo.Name))
                            {
                                CreateDataTreeValue(dataTreeCodes, columnInfo, newValue, importRow, propertyValue, errorDoc, columnCatalog, existingValue);
                                continue;
                            }
                            // Passes the lazy GetAssemblyCodes, so the catalog is fetched only if
                            // this cell turns out to be an assembly code.
                            CreateStringValue(columnInfo, GetAssemblyCodes, newValue, importRow, propertyValue, errorDoc, result, enumerationMapper, datum, elementValueDictionary, columnCatalog, existingValue);
                            continue;
                        }

                        // Non-string columns are dispatched by their DataType text. Any DataType
                        // not listed here stages nothing and reports nothing.
                        if (columnInfo.DataType == "bigint")
                        {
                            CreateLongValue(newValue, existingValue, importRow, columnInfo, propertyValue, errorDoc, result);
                        }
                        else if (columnInfo.DataType == "int")
                        {
                            CreateIntValue(newValue, existingValue, importRow, columnInfo, propertyValue, errorDoc, result);
                        }
                        else if (columnInfo.DataType == "float" || columnInfo.DataType == "quantity")
                        {
                            CreateFloatValue(newValue, existingValue, importRow, columnInfo, propertyValue, errorDoc, result);
                        }
                        else if (columnInfo.DataType == "bit")
                        {
                            // Bool values are compared with the stored bool and staged as '1' or
                            // '0'.
                            CreateBoolValue(newValue, existingValue, importRow, columnInfo, errorDoc, result);
                        }
                        else if (columnInfo.DataType == "datetime")
                        {
                            // Datetime values accept empty text, OLE Automation numbers and text
                            // dates.
                            CreateDateTimeValue(newValue, existingValue, importRow, columnInfo, propertyValue, errorDoc, result);
                        }
                    }

                    // Only rows that staged at least one value take part in duplicate detection
                    // and in the counts.
                    if (importRow.PropertyValues.Count > 0)
                    {
                        // The same element was already accepted from an earlier row in this run.
                        if (foundSourceIds.TryGetValue(importRow.SourceDocumentId, out HashSet<long> sourceRow) && sourceRow.Contains(importRow.SourceId))
                        {
                            // The prior row is matched on both SourceId and
                            // SourceDocumentId.
                            ModelVersionAcceptableImportRow priorRow = acceptableDoc.Objects.FirstOrDefault(item => item.SourceId == importRow.SourceId && item.SourceDocumentId == importRow.SourceDocumentId);
                            if (priorRow != null)
                            {
                                // Both copies are discarded: the earlier row is removed, the
                                // current row is never added, and one error names the SourceId.
                                // The key stays in foundSourceIds, so a third copy finds no
                                // earlier row and is dropped without another error.
                                acceptableDoc.Objects.Remove(priorRow);
                                errorDoc.Errors.Add(new ModelVersionErrorImportInfo
                                {
                                    SourceId = importRow.SourceId,
                                    Property = null,
                                    Value = null,
                                    Message = _errorList[7].Formatter(importRow.SourceId)
                                });

                                // The earlier row's IsType picks the instance or type counters.
                                // They are lowered by the current row's value count and by one
                                // row.
                                if (priorRow.IsType)
                                {
                                    result.TypePropertyChangeCount -= importRow.PropertyValues.Count;
                                    result.TypeRowChangeCount -= 1;
                                }
                                else
                                {
                                    result.InstancePropertyChangeCount -= importRow.PropertyValues.Count;
                                    result.InstanceRowChangeCount -= 1;
                                }
                            }
                        }
                        else
                        {
                            // First sighting: the SourceId is recorded under its SourceDocumentId
                            // and the row is accepted.
                            if (foundSourceIds.TryGetValue(importRow.SourceDocumentId, out sourceRow))
                            {
                                sourceRow.Add(importRow.SourceId);
                            }
                            else
                            {
                                foundSourceIds.Add(importRow.SourceDocumentId, new HashSet<long> { importRow.SourceId });
                            }


                            // Counters grow by the row's staged values and by one row. For
                            // example, an instance row with 3 staged values adds 3 to
                            // InstancePropertyChangeCount and 1 to InstanceRowChangeCount.
                            acceptableDoc.Objects.Add(importRow);
                            if (importRow.IsType)
                            {
                                result.TypePropertyChangeCount += importRow.PropertyValues.Count;
                                result.TypeRowChangeCount += 1;
                            }
                            else
                            {
                                result.InstancePropertyChangeCount += importRow.PropertyValues.Count;
                                result.InstanceRowChangeCount += 1;
                            }
                        }
                    }
                }

                // Reports each ignored label that never matched an editable column on any row,
                // compared without regard to case.
                ignoredColumns.Where(name => !foundColumns.Contains(name, StringComparer.InvariantCultureIgnoreCase)).ForEach(name => errorDoc.Messages.Add(NoValuesForColumnWereImported.Formatter(name)));
                // Counts the distinct disallowed and ignored labels that were not imported from
                // any row. For example, disallowed {'Unit'}, ignored {'Mark','Notes'} and found
                // {'mark'} give 2.
                result.NotImportableColumnCount = disallowedColumns.Union(ignoredColumns).Count(name => !foundColumns.Contains(name, StringComparer.InvariantCultureIgnoreCase));
            }
            else
            {
                // Reached when no header in the first row maps to an importable column.
                errorDoc.Messages.Add(_errorList[8]);
            }

            // Saves the accepted changes and the error document under the ticket, which
            // ApplyDepotedChanges later takes. Started is the UTC time of saving.
            _depotRepository.Save(new DepotedItem
            {
                Ticket = result.ImportTicket,
                Started = DateTime.UtcNow,
                Type = DepotType.ExcelImport,
                UserId = _userRequestContext.User.GetUserId()
            }, acceptableDoc, errorDoc);

            ModelVersionDto modelVersionDto = MapToModelVersionDto(modelVersion);
            // Per-version audit of this staging. Unlike the apply audit it carries no ElapsedTime,
            // and WarningCount counts only property errors, not ExtraRowErrorCount.
            _auditEventRepository.CreateAudit(
                EventType.ModelVersionsExcelImported,
                new ImportToModelVersionDto
                {
                    User = new UserDto
                    {
                        Id = _userRequestContext.User.GetUserId(),
                        UserName = _userRequestContext.User.GetClaim(System.Security.Claims.ClaimTypes.Name),
                        Email = _userRequestContext.User.GetClaim(System.Security.Claims.ClaimTypes.Email),
                        ProfileId = _userRequestContext.User.GetProfileId(),
                        IsAdministrator = _userRequestContext.User.IsAdministrator(),
                        IsEnabled = true
                    },
                    ProjectId = modelVersionDto.ProjectId,
                    ProjectName = modelVersionDto.ProjectName,
                    ModelVersion = modelVersionDto,
                    DepotTicket = result.ImportTicket,
                    MessageCount = result.MessageCount,
                    WarningCount = result.InstancePropertyErrorCount + result.TypePropertyErrorCount,
                    PropertyChangeCount = result.InstancePropertyChangeCount + result.TypePropertyChangeCount
                });

            // This is the same object stored as errorDoc.Summary, so the caller sees exactly the
            // counts that were saved.
            return result;
        }

        /// <summary>
        /// Async counterpart of Stage, with the same checks in the same order. It differs in
        /// awaiting the repository and data tree calls, caching a Task for the assembly codes,
        /// using CreateStringValueAsync for strings, and taking the user from the current
        /// HttpContext, which must be available.
        /// </summary>
        public async Task<ImportStagingResult> StageAsync(ModelVersion modelVersion, IEnumerable<ImportRow> rows)
        {
            var foundSourceIds = new Dictionary<long, HashSet<long>>();

            IModelVersionColumnCatalog columnCatalog = await _takeoffRepository.GetColumnCatalogAsync(modelVersion, true, default);
            // As in Stage, the fetched catalog is also stored on the version object.
            modelVersion.ColumnCatalog = columnCatalog;
            List<EnumerationMap> enumMaps = await _enumerationMapService.GetByDataSourceAsync(modelVersion.ModelDatasource);
            var enumerationMapper = new EnumerationMapper(enumMaps);

            // The Task is cached rather than its result, so every await during this call shares
            // the first request, and the dictionary is fetched at most once.
            Task<IDictionary<string, string>> assemblyCodeDictionary = null;

            Task<IDictionary<string, string>> GetAssemblyCodes()
            {
                return assemblyCodeDictionary ?? (assemblyCodeDictionary = _assemblyCodeRepository.GetAssembleCodeDictionaryAsync(modelVersion.ProjectId));
            }

            // cache all element values and their corresponding values for fast validation
            IDictionary<string, IList<string>> elementValueDictionary = await _mutableTakeoffPropertyRepository
                .GetElementValueDictionaryAsync(modelVersion.Id);

            var disallowedColumns = new HashSet<string>();
            var ignoredColumns = new HashSet<string>();
            // Kept the same as the list in Stage so both paths reject the same headers.
            var notAllowColumnsHashSet = new HashSet<string>
            {
                "Quantity",
                "Item",
                "Unit",
                "Count (EA)",
                "Category Name",
                "Source ID",
                "Assembly Description",
                "Model Version ID",
                "Source Document Id",
                "Color",
                "Model Name",
                "Color Overrides"
            };

            // Adds every quantity header except Unit Cost and Assemble-sourced quantities to the
            // disallowed set.
            columnCatalog.QuantityMetadata.Values
                .Where(v => v.Display != "Unit Cost" && v.Source != PropertySource.Assemble)
                .ForEach(v => notAllowColumnsHashSet.Add(v.ExcelColumnDisplay));

            string[] notAllowColumnNames = notAllowColumnsHashSet.ToArray();

            var foundColumns = new HashSet<string>();

            var splitTypePropertyValues =
                new Dictionary
                    <long, // row source id
                        List<ModelVersionImportColumnValueInfo> // properties with values for this row
                    >();

            var result = new ImportStagingResult
            {
                ImportTicket = Guid.NewGuid().ToString(),
                ModelVersionId = modelVersion.Id,
                ModelName = modelVersion.ModelName
            };
            var acceptableDoc = new ModelVersionAcceptableImportDocument
            {
                ModelVersionId = modelVersion.Id
            };
            var errorDoc = new ModelVersionErrorImportDocument
            {
                Summary = result
            };

            int rowIndex = -1;
            var dupes = new HashSet<string>();

            // Materialised once because the rows are read for the header, for the key list and in
            // the loop.
            ImportRow[] importRows = rows as ImportRow[] ?? rows.ToArray();

            // Headers are resolved from the first row only, so an empty rows sequence fails here
            // with InvalidOperationException from First.
            var columns = columnCatalog.Metadata.Join(importRows.First().ColumnNames, d => d.ExcelColumnDisplay, c => c, (d, c) => new
            {
                d,
                c
            }).Where(a => !notAllowColumnNames.Contains(a.c) && (!a.d.IsQuantity || a.d.ColumnName == "UnitCost"))
                .Select(a => new { ExcelColumnName = a.c, a.d.PropertyName, a.d.Display, a.d.IsCustom, a.d.Source })
                .ToList();

            // Datasource.AutoCad drops columns sourced from PropertySource.Revit before any
            // lookup.
            if (modelVersion.ModelDatasource == Datasource.AutoCad)
            {
                columns.RemoveAll(col => col.Source == PropertySource.Revit);
            }

            // Header-to-column map that ignores case; the first catalog entry wins for a shared
            // header.
            var properties = columns
                .GroupBy(p => p.ExcelColumnName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(t => t.Key, t => t.First(), StringComparer.OrdinalIgnoreCase);

            IEnumerable<string> labels =
                columns.Where(c => c.Source != PropertySource.Assemble && c.PropertyName != "ColorOverrides")
                    .Select(c => c.Display);

            IEnumerable<string> metadata =
                columns.Where(c => c.Source == PropertySource.Assemble).Select(c => c.Display);

            IEnumerable<string> allProperties =
                columns.Where(c => c.PropertyName != "ColorOverrides").Select(c => c.PropertyName);

            if (modelVersion.ModelDatasource == Datasource.AutoCad)
            {
                errorDoc.Messages.Add(
                    "NOTE: AutoCAD does not support importing properties for Types.");
            }

            // With no importable column, only the _errorList[8] message is recorded, and the empty
            // documents are still saved and audited.
            if (properties.Any())
            {
                ModelVersionImportInfo info = await _mutableTakeoffPropertyRepository
                    .GetImportableInfoAsync(importRows.Select(row => row.MergedKey), modelVersion, labels,
                        metadata, allProperties);

                //build our quantity editor data tree dictionary
                var dataTreeCodes = new Dictionary<string, List<DataTreeCode>>();

                foreach (var column in properties)
                {
                    if (columnCatalog.AssembleDataTreeMetadata.Any(s => s.ColumnName.Equals(column.Value.PropertyName)))
                    {
                        var dataTreeId = columnCatalog.AssembleDataTreeMetadata.First(s => s.ColumnName.Equals(column.Value.PropertyName))
                            .DataTreeId;
                        // Each tree's code list is awaited in turn, one tree after another.
                        IEnumerable<DataTreeCode> codes = await _dataTreeService.GetDataTreeCodeFlatListAsync(dataTreeId.Value);

                        dataTreeCodes.Add(column.Value.PropertyName,
                            codes.ToList());
                    }
                }

                foreach (ImportRow row in importRows)
                {
                    // Incremented first, so the first row has index 0 even when it is skipped
                    // below.
                    rowIndex++;
                    // Same rule as in Stage: a row counts as found only when both the Metadata map
                    // and the Data map hold its MergedKey.
                    if (!info.Metadata.TryGetValue(row.MergedKey, out List<ModelVersionImportColumnInfo> metadataItem) ||
                        !info.Data.TryGetValue(row.MergedKey, out IDictionary<string, object> datum))
                    {
                        if (modelVersion.ModelDatasource != Datasource.AutoCad || row.MergedKey.SourceId != 0)
                        {
                            errorDoc.Errors.Add(new ModelVersionErrorImportInfo
                            {
                                SourceId = row.MergedKey.SourceId,
                                Property = null,
                                Value = null,
                                Message = _errorList[5]
                            });
                            result.ExtraRowErrorCount++;
                        }
                        continue;
                    }
                    ILookup<string, ModelVersionImportColumnInfo> metadataDictionaryByLabel = metadataItem.ToLookup(m => m.Label);
                    ILookup<string, ModelVersionImportColumnInfo> metadataDictionary = metadataItem.ToLookup(m => m.Name);
                    // 0 for non-merged versions, so only SourceId tells rows apart there.
                    object sourceDocumentId = !modelVersion.IsMerged ? 0 : datum["SourceDocumentId"];

                    var importRow = new ModelVersionAcceptableImportRow
                    {
                        IsType = (bool)datum["IsType"],
                        SourceId = (long)datum["SourceId"],
                        SourceDocumentId = Convert.ToInt64(sourceDocumentId)
                    };

                    var propertyValues = row.PropertyValues.ToList();
                    foreach (ImportPropertyValue propertyValue in propertyValues)
                    {
                        // The initial value only types the variable. After TryGetValue it is the
                        // mapped column or null.
                        var column = new { ExcelColumnName = "", PropertyName = "", Display = "", IsCustom = false, Source = PropertySource.Assemble };
                        properties.TryGetValue(propertyValue.Label, out column);

                        columnCatalog.MetadataDictionary.TryGetValue(column == null ? propertyValue.Label : column.PropertyName, out PropertyMetadata tempPropMeta);

                        // Only the row at index 0 is checked for repeated headers. The dupes set
                        // then silences those labels on later rows.
                        if (rowIndex == 0)
                        {
                            int labelCount = propertyValues.Count(pv => pv.Label == propertyValue.Label);
                            if (labelCount > 1)
                            {
                                errorDoc.Messages.Add($"The column {propertyValue.Label} is specified {labelCount} times and will be ignored.  A column may only be specified once.");
                                dupes.Add(propertyValue.Label);
                                continue;
                            }
                        }
                        else if (dupes.Contains(propertyValue.Label))
                        {
                            continue;
                        }

                        // A disallowed header adds a message for every row that carries it.
                        if (propertyValue.Label.In(notAllowColumnNames))
                        {
                            errorDoc.Messages.Add(
                                ColumnValuesAreNotAllowed.Formatter(propertyValue.Label));
                            disallowedColumns.Add(propertyValue.Label);
                            continue;
                        }

                        // Same precedence as in Stage: with no catalog metadata, any entry with
                        // this label passes, whether editable or not.
                        if (tempPropMeta == null
                                ? !metadataDictionaryByLabel.TryGetValue(propertyValue.Label,
                                      out IEnumerable<ModelVersionImportColumnInfo> metaList)
                                : !metadataDictionary.TryGetValue(tempPropMeta.PropertyName,
                                      out metaList) ||
                                  !metaList.Any(c => !c.IsReadOnly))
                        {
                            ignoredColumns.Add(propertyValue.Label);
                            continue;
                        }

                        if (propertyValue.Value == InvalidValue || propertyValue.Value == MultipleValues)
                            continue;

                        // The unit conversion overwrites the row's own ImportPropertyValue, so the
                        // converted text is what the numeric helpers store.
                        if (double.TryParse(propertyValue.Value, NumberStyles.Float,
                                CultureInfo.InvariantCulture, out double dblpropVal) && tempPropMeta?.Unit != null)
                        {
                            propertyValue.Value = Unit.ConvertToReference(tempPropMeta.Unit, dblpropVal)
                                .ToString(CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            // Non-numeric text on a column with a unit is skipped without an
                            // error.
                            if (tempPropMeta?.Unit != null && propertyValue.Value != null)
                                continue;
                        }

                        string newValue = propertyValue.Value;

                        // The first entry wins when several match. The multiple-columns error
                        // below does not stop the cell.
                        ModelVersionImportColumnInfo columnInfo = metaList.First();
                        if (metaList.Count() > 1)
                        {
                            errorDoc.Errors.Add(new ModelVersionErrorImportInfo
                            {
                                SourceId = columnInfo.SourceId,
                                Value = newValue,
                                Message =
                                    "Assemble contains multiple editable columns with this column name.  Cannot update.",
                                Property = columnInfo.Label
                            });
                        }

                        foundColumns.Add(columnInfo.Label);

                        // A missing key leaves existingValue null. An empty cell over a null value
                        // is skipped.
                        datum.TryGetValue(columnInfo.Name, out object existingValue);
                        if (newValue == null && existingValue == null)
                            continue;

                        if (columnInfo.IsType && modelVersion.ModelDatasource == Datasource.AutoCad)
                        {
                            errorDoc.Errors.Add(new ModelVersionErrorImportInfo
                            {
                                SourceId = columnInfo.SourceId,
                                Value = newValue,
                                Message =
                                    "Assemble does not import type rows from Autocad models.",
                                Property = columnInfo.Label
                            });
                            continue;
                        }

                        // Reconciles values across rows of the same type, as in Stage, by SourceId
                        // and property name.
                        if (columnInfo.IsType)

                        {
                            if (splitTypePropertyValues.TryGetValue(columnInfo.SourceId, out List<ModelVersionImportColumnValueInfo> splitColumnValues))
                            {
                                ModelVersionImportColumnValueInfo columnValueObj = splitColumnValues.FirstOrDefault(columnValueObj => columnValueObj.Name == columnInfo.Name);
                                if (columnValueObj != null)
                                {
                                    // A differing value for a type already seen is reported, and
                                    // the earlier staged value is withdrawn from the accepted
                                    // rows.
                                    if (columnValueObj.Value != newValue)
                                    {
                                        errorDoc.Errors.Add(new ModelVersionErrorImportInfo
                                        {
                                            SourceId = columnInfo.SourceId,
                                            Value = newValue,
                                            Message =
                                            "This type row is duplicated across multiple rows because of a grouping. Changes to a property on such a row must be made on all rows with the same Source Id.",
                                            Property = columnInfo.Label
                                        });

                                        foreach (ModelVersionAcceptableImportRow testDataRow in acceptableDoc.Objects.Where(testDataRow => testDataRow.SourceId == columnInfo.SourceId))
                                        {
                                            ModelVersionAcceptableImportPropertyValue importPair = testDataRow.PropertyValues.FirstOrDefault(p => p.Name == columnInfo.Name);

                                            if (importPair != null)
                                            {
                                                testDataRow.PropertyValues.Remove(importPair);
                                                // One fewer type change per removed value, and two
                                                // in all when an AssemblyCode takes its description
                                                // with it.
                                                result.TypePropertyChangeCount--;
                                                if (importPair.Name == "AssemblyCode")
                                                {
                                                    importPair = testDataRow.PropertyValues.FirstOrDefault(p => p.Name == "AssemblyDescription");
                                                    testDataRow.PropertyValues.Remove(importPair);
                                                    result.TypePropertyChangeCount--;
                                                }
                                            }
                                            if (testDataRow.PropertyValues.Count == 0)
                                            {
                                                result.TypeRowChangeCount--;
                                            }
                                        }
                                        continue;
                                    }
                                    continue;
                                }
                            }
                            else
                            {
                                // First type cell for this SourceId starts its list of reference
                                // values.
                                splitTypePropertyValues[columnInfo.SourceId] = splitColumnValues = new List<ModelVersionImportColumnValueInfo>();
                            }

                            // The value is recorded before validation, so it stays the reference
                            // even if a helper rejects it.
                            if (splitColumnValues.All(columnValueObj => columnValueObj.Name != columnInfo.Name))
                            {
                                splitColumnValues.Add(new ModelVersionImportColumnValueInfo
                                {
                                    SourceId = columnInfo.SourceId,
                                    DataType = columnInfo.DataType,
                                    IsReadOnly = columnInfo.IsReadOnly,
                                    IsType = columnInfo.IsReadOnly,
                                    Label = columnInfo.Label,
                                    Name = columnInfo.Name,
                                    SourceParameterType = columnInfo.SourceParameterType,
                                    Value = newValue
                                });
                            }
                        }

                        // An empty cell over a stored value stages a numeric 'null' for every data
                        // type.
                        if (newValue == null)
                        {
                            importRow.PropertyValues.Add(
                                new ModelVersionAcceptableImportPropertyValue
                                {
                                    Name = columnInfo.Name,
                                    OldValue = existingValue != null ? existingValue.ToString() : "null",
                                    Value = "null",
                                    IsNumeric = true,
                                    Table = columnInfo.DataType == "quantity" ? "Quantity" : "Data"
                                });
                            continue;
                        }

                        // A string column is staged only when its reversed-sanitised text differs
                        // from the stored text and not both sides are blank.
                        if ((columnInfo.DataType == "string" && _formulaSanitizerService.DesanitizeCellText(newValue, (string)existingValue) != (string)existingValue)
                            && (!string.IsNullOrWhiteSpace(newValue) || !string.IsNullOrWhiteSpace((string)existingValue)))
                        {
                            if (dataTreeCodes.ContainsKey(columnInfo.Name))
                            {
                                CreateDataTreeValue(dataTreeCodes, columnInfo, newValue, importRow, propertyValue, errorDoc, columnCatalog, existingValue);
                                continue;
                            }
                            // Awaited once per cell. The cached task behind GetAssemblyCodes
                            // prevents a new fetch each time.
                            await CreateStringValueAsync(columnInfo, GetAssemblyCodes, newValue, importRow, propertyValue, errorDoc, result, enumerationMapper, datum, elementValueDictionary, columnCatalog, existingValue);
                            continue;
                        }

                        // Non-string data types dispatch by DataType text. Unlisted types stage
                        // nothing.
                        if (columnInfo.DataType == "bigint")
                        {
                            CreateLongValue(newValue, existingValue, importRow, columnInfo, propertyValue, errorDoc, result);
                        }
                        else if (columnInfo.DataType == "int")
                        {
                            CreateIntValue(newValue, existingValue, importRow, columnInfo, propertyValue, errorDoc, result);
                        }
                        else if (columnInfo.DataType == "float" || columnInfo.DataType == "quantity")
                        {
                            CreateFloatValue(newValue, existingValue, importRow, columnInfo, propertyValue, errorDoc, result);
                        }
                        else if (columnInfo.DataType == "bit")
                        {
                            CreateBoolValue(newValue, existingValue, importRow, columnInfo, errorDoc, result);
                        }
                        else if (columnInfo.DataType == "datetime")
                        {
                            CreateDateTimeValue(newValue, existingValue, importRow, columnInfo, propertyValue, errorDoc, result);
                        }
                    }

                    if (importRow.PropertyValues.Count > 0)
                    {
                        // The same SourceDocumentId and SourceId already accepted from an earlier
                        // row.
                        if (foundSourceIds.TryGetValue(importRow.SourceDocumentId, out HashSet<long> sourceRow) && sourceRow.Contains(importRow.SourceId))
                        {
                            ModelVersionAcceptableImportRow priorRow = acceptableDoc.Objects.FirstOrDefault(item => item.SourceId == importRow.SourceId && item.SourceDocumentId == importRow.SourceDocumentId);
                            if (priorRow != null)
                            {
                                // The earlier row is removed and the current one is not added. The
                                // key stays recorded, so further copies are dropped silently.
                                acceptableDoc.Objects.Remove(priorRow);
                                errorDoc.Errors.Add(new ModelVersionErrorImportInfo
                                {
                                    SourceId = importRow.SourceId,
                                    Property = null,
                                    Value = null,
                                    Message = _errorList[7].Formatter(importRow.SourceId)
                                });

                                if (priorRow.IsType)
                                {
                                    result.TypePropertyChangeCount -= importRow.PropertyValues.Count;
                                    result.TypeRowChangeCount -= 1;
                                }
                                else
                                {
                                    result.InstancePropertyChangeCount -= importRow.PropertyValues.Count;
                                    result.InstanceRowChangeCount -= 1;
                                }
                            }
                        }
                        else
                        {
                            // First sighting: record the SourceId and accept the row with its
                            // counts.
                            if (foundSourceIds.TryGetValue(importRow.SourceDocumentId, out sourceRow))
                            {
                                sourceRow.Add(importRow.SourceId);
                            }
                            else
                            {
                                foundSourceIds.Add(importRow.SourceDocumentId, new HashSet<long> { importRow.SourceId });
                            }


                            acceptableDoc.Objects.Add(importRow);
                            if (importRow.IsType)
                            {
                                result.TypePropertyChangeCount += importRow.PropertyValues.Count;
                                result.TypeRowChangeCount += 1;
                            }
                            else
                            {
                                result.InstancePropertyChangeCount += importRow.PropertyValues.Count;
                                result.InstanceRowChangeCount += 1;
                            }
                        }
                    }
                }

                // Reports ignored labels never imported from any row and counts the distinct
                // unimported labels, ignoring case.
                ignoredColumns.Where(name => !foundColumns.Contains(name, StringComparer.InvariantCultureIgnoreCase)).ForEach(name => errorDoc.Messages.Add(NoValuesForColumnWereImported.Formatter(name)));
                result.NotImportableColumnCount = disallowedColumns.Union(ignoredColumns).Count(name => !foundColumns.Contains(name, StringComparer.InvariantCultureIgnoreCase));
            }
            else
            {
                errorDoc.Messages.Add(_errorList[8]);
            }

            // The depot owner id comes from the current HttpContext, whereas Stage uses
            // IUserRequestContext.
            await _depotRepository.SaveAsync(new DepotedItem
            {
                Ticket = result.ImportTicket,
                Started = DateTime.UtcNow,
                Type = DepotType.ExcelImport,
                UserId = _contextAccessor.HttpContext.User.GetUserId()
            }, acceptableDoc, errorDoc);

            ModelVersionDto modelVersionDto = MapToModelVersionDto(modelVersion);
            // Per-version audit for this ticket, without ElapsedTime.
            await _auditEventRepository.CreateAuditAsync(
                EventType.ModelVersionsExcelImported,
                new ImportToModelVersionDto
                {
                    User = new UserDto
                    {
                        Id = _contextAccessor.HttpContext.User.GetUserId(),
                        UserName = _contextAccessor.HttpContext.User.GetClaim(System.Security.Claims.ClaimTypes.Name),
                        Email = _contextAccessor.HttpContext.User.GetClaim(System.Security.Claims.ClaimTypes.Email),
                        ProfileId = _contextAccessor.HttpContext.User.GetProfileId(),
                        IsAdministrator = _contextAccessor.HttpContext.User.IsAdministrator(),
                        IsEnabled = true
                    },
                    ProjectId = modelVersionDto.ProjectId,
                    ProjectName = modelVersionDto.ProjectName,
                    ModelVersion = modelVersionDto,
                    DepotTicket = result.ImportTicket,
                    MessageCount = result.MessageCount,
                    WarningCount = result.InstancePropertyErrorCount + result.TypePropertyErrorCount,
                    PropertyChangeCount = result.InstancePropertyChangeCount + result.TypePropertyChangeCount
                });
            // Same object as errorDoc.Summary, holding the saved counts.
            return result;
        }

        /// <summary>
        /// Maps through the shared mapper instance. Because it is protected virtual, a subclass can
        /// supply the version DTO used in every audit this class writes.
        /// </summary>
        protected virtual ModelVersionDto MapToModelVersionDto(ModelVersion modelVersion)
        {
            return MappingUtility.Instance.Map<ModelVersionDto>(modelVersion);
        }

        /// <summary>
        /// Stages a data tree value on an instance row when it equals one of the tree's codes. Type
        /// rows and unknown codes add an error but do not raise the row's error counters. OldValue
        /// falls back to an empty string here rather than 'null'.
        /// </summary>
        private void CreateDataTreeValue(Dictionary<string, List<DataTreeCode>> dataTreeCodes, ModelVersionImportColumnInfo columnInfo, string newValue, ModelVersionAcceptableImportRow importRow, ImportPropertyValue propertyValue, ModelVersionErrorImportDocument errorDoc, IModelVersionColumnCatalog columnCatalog, object existingValue)
        {
            if (importRow.IsType)
            {
                errorDoc.Errors.Add(new ModelVersionErrorImportInfo
                {
                    SourceId = columnInfo.SourceId,
                    Property = columnInfo.Label,
                    Value = newValue,
                    Message =
                        $"Data Tree properties are instance level properties, type level changes are ignored."
                });

                return;
            }

            // string.Equals is ordinal and case-sensitive, so 'a10' does not match a code 'A10'.
            // The match also does not check whether the new value equals the stored value.
            if (dataTreeCodes[columnInfo.Name].Any(s => s.Code.Equals(newValue)))
            {
                importRow.PropertyValues.Add(
                    new ModelVersionAcceptableImportPropertyValue
                    {
                        Name = columnInfo.Name,
                        OldValue = existingValue != null ? existingValue.ToString() : "",
                        Value = propertyValue.Value,
                        IsNumeric = false
                    });

                return;
            }

            // Display name of the tree, used as the third placeholder in the error text. It is
            // null when no metadata entry matches the column name.
            string label =
                columnCatalog.AssembleDataTreeMetadata.FirstOrDefault(s => s.ColumnName.Equals(columnInfo.Name),
                        null)?
                    .Display;

            errorDoc.Errors.Add(new ModelVersionErrorImportInfo
            {
                SourceId = columnInfo.SourceId,
                Property = columnInfo.Label,
                Value = newValue,
                Message =
                    "The column \"{0}\" is a Data Tree Property, the value \"{1}\" does not exist in the \"{2}\" Data Tree".Formatter(
                        columnInfo.Label, newValue, label)
            });
        }

        /// <summary>
        /// bool.TryParse accepts only 'True' or 'False', in any case and with surrounding
        /// whitespace, so '1' or 'yes' are rejected. A value equal to the stored bool is skipped;
        /// otherwise it is staged as '1' or '0'.
        /// </summary>
        private void CreateBoolValue(string newValue, object existingValue, ModelVersionAcceptableImportRow importRow, ModelVersionImportColumnInfo columnInfo, ModelVersionErrorImportDocument errorDoc, ImportStagingResult result)
        {
            if (bool.TryParse(newValue, out bool boolVal))
            {
                // The cast requires the stored value to be a boxed bool.
                if (existingValue != null && boolVal == (bool)existingValue) return;
                importRow.PropertyValues.Add(
                    new ModelVersionAcceptableImportPropertyValue
                    {
                        Name = columnInfo.Name,
                        OldValue = existingValue != null ? existingValue.ToString() : "null",
                        Value = boolVal ? "1" : "0",
                        IsNumeric = true
                    });
                return;
            }

            // Rejected text adds an _errorList[2] error and raises the row's type or instance
            // error counter.
            errorDoc.Errors.Add(new ModelVersionErrorImportInfo
            {
                SourceId = importRow.SourceId,
                Property = columnInfo.Label,
                Value = newValue,
                Message = _errorList[2].Formatter(newValue, columnInfo.Label, "float")
            });
            if (importRow.IsType)
                result.TypePropertyErrorCount++;
            else
                result.InstancePropertyErrorCount++;
        }

        /// <summary>
        /// Stages a float or quantity cell unless it equals the stored value. The stored text is
        /// propertyValue.Value, which may already hold the unit-converted number.
        /// </summary>
        private void CreateFloatValue(string newValue, object existingValue, ModelVersionAcceptableImportRow importRow, ModelVersionImportColumnInfo columnInfo, ImportPropertyValue propertyValue, ModelVersionErrorImportDocument errorDoc, ImportStagingResult result)
        {
            // Blank text over a null or zero stored value counts as no change. Blank text over a
            // non-zero value does not return here, fails to parse below, and is reported as
            // invalid.
            if (string.IsNullOrWhiteSpace(newValue))
            {
                if (existingValue == null || Convert.ToDouble(existingValue) == 0)
                    return;
            }

            // float.TryParse here uses the current culture, unlike the invariant parse used for
            // unit conversion in Stage.
            if (float.TryParse(newValue, out float floatVal))
            {
                // The unchanged test compares text: the cell text against the stored number
                // formatted invariantly. A stored 2.5 and a cell '2.5' match, but '2.50' does not
                // and is staged.
                if (existingValue != null && newValue.ToString() == Convert.ToDouble(existingValue).ToString(CultureInfo.InvariantCulture)) return;

                // Labels containing AssembleProperty are staged only on instance rows, and on a
                // type row the parsed value is silently dropped. Other columns are staged on both
                // kinds of row.
                if (!columnInfo.Label.Contains(AssembleProperty) || (columnInfo.Label.Contains(AssembleProperty) && !columnInfo.IsType))
                    importRow.PropertyValues.Add(
                    new ModelVersionAcceptableImportPropertyValue
                    {
                        Name = columnInfo.Name,
                        OldValue = existingValue != null ? existingValue.ToString() : "null",
                        Value = propertyValue.Value,
                        IsNumeric = true,
                        Table = columnInfo.DataType == "quantity" ? "Quantity" : "Data"
                    });
                return;
            }

            // Unparseable text adds an _errorList[2] error and raises the error counter for the
            // row's kind.
            errorDoc.Errors.Add(new ModelVersionErrorImportInfo
            {
                SourceId = importRow.SourceId,
                Property = columnInfo.Label,
                Value = newValue,
                Message = _errorList[2].Formatter(newValue, columnInfo.Label, "float")
            });
            if (importRow.IsType)
                result.TypePropertyErrorCount++;
            else
                result.InstancePropertyErrorCount++;
        }

        /// <summary>
        /// Stages an int cell parsed with int.TryParse in the current culture, so text like '12.0'
        /// fails and is reported. The stored text is the cell text, not the parsed number.
        /// </summary>
        private void CreateIntValue(string newValue, object existingValue, ModelVersionAcceptableImportRow importRow, ModelVersionImportColumnInfo columnInfo, ImportPropertyValue propertyValue, ModelVersionErrorImportDocument errorDoc, ImportStagingResult result)
        {
            if (int.TryParse(newValue, out int intVal))
            {
                // Convert.ToInt32 accepts any numeric stored value, and equal values are skipped.
                if (existingValue != null && intVal == Convert.ToInt32(existingValue)) return;
                importRow.PropertyValues.Add(
                    new ModelVersionAcceptableImportPropertyValue
                    {
                        Name = columnInfo.Name,
                        OldValue = existingValue != null ? existingValue.ToString() : "null",
                        Value = propertyValue.Value,
                        IsNumeric = true
                    });
                return;
            }

            // The error names the expected kind as int.
            errorDoc.Errors.Add(new ModelVersionErrorImportInfo
            {
                SourceId = importRow.SourceId,
                Property = columnInfo.Label,
                Value = newValue,
                Message = _errorList[2].Formatter(newValue, columnInfo.Label, "int")
            });
            if (importRow.IsType)
                result.TypePropertyErrorCount++;
            else
                result.InstancePropertyErrorCount++;
        }

        /// <summary>
        /// Same pattern as CreateIntValue for bigint columns. The parsed long is compared with
        /// Convert.ToInt64 of the stored value.
        /// </summary>
        private void CreateLongValue(string newValue, object existingValue, ModelVersionAcceptableImportRow importRow, ModelVersionImportColumnInfo columnInfo, ImportPropertyValue propertyValue, ModelVersionErrorImportDocument errorDoc, ImportStagingResult result)
        {
            if (long.TryParse(newValue, out long longVal))
            {
                if (existingValue != null && longVal == Convert.ToInt64(existingValue)) return;
                importRow.PropertyValues.Add(
                    new ModelVersionAcceptableImportPropertyValue
                    {
                        Name = columnInfo.Name,
                        OldValue = existingValue != null ? existingValue.ToString() : "null",
                        Value = propertyValue.Value,
                        IsNumeric = true
                    });
                return;
            }

            errorDoc.Errors.Add(new ModelVersionErrorImportInfo
            {
                SourceId = importRow.SourceId,
                Property = columnInfo.Label,
                Value = newValue,
                Message = _errorList[2].Formatter(newValue, columnInfo.Label, "bigint")
            });
            if (importRow.IsType)
                result.TypePropertyErrorCount++;
            else
                result.InstancePropertyErrorCount++;
        }

        /// <summary>
        /// Stages a datetime cell. Empty text clears a stored date, numeric text is read as an OLE
        /// Automation date through DateTime.FromOADate, other text goes through DateTime.TryParse
        /// in the current culture, and anything else is an error. A value equal to the stored date
        /// adds nothing.
        /// </summary>
        private void CreateDateTimeValue(string newValue, object existingValue, ModelVersionAcceptableImportRow importRow, ModelVersionImportColumnInfo columnInfo, ImportPropertyValue propertyValue, ModelVersionErrorImportDocument errorDoc, ImportStagingResult result)
        {
            // Turns an empty string into null so the check below treats both the same way.
            newValue = newValue.IsNullOrEmpty() ? null : newValue;

            if (newValue.IsNullOrEmpty())
            {
                // Empty text over an existing date stages 'null'. Empty text over null stages
                // nothing.
                if (existingValue != null)
                {
                    importRow.PropertyValues.Add(
                                        new ModelVersionAcceptableImportPropertyValue
                                        {
                                            Name = columnInfo.Name,
                                            OldValue = existingValue != null ? existingValue.ToString() : "null",
                                            Value = "null",
                                            IsNumeric = false
                                        });
                    return;
                }
            }
            else if (double.TryParse(newValue, NumberStyles.Float,
                       CultureInfo.InvariantCulture, out double dblVal))//try excel serialized double value
            {
                // The whole part counts days and the fraction gives the time of day.
                // DateTime.FromOADate throws ArgumentException for numbers outside its accepted
                // range.
                var doubVal = DateTime.FromOADate(dblVal);
                // The staged text is the DateTime in the current culture's default format, not the
                // original number.
                if (existingValue == null || doubVal != Convert.ToDateTime(existingValue))
                {
                    importRow.PropertyValues.Add(
                                        new ModelVersionAcceptableImportPropertyValue
                                        {
                                            Name = columnInfo.Name,
                                            OldValue = existingValue != null ? existingValue.ToString() : "null",
                                            Value = doubVal.ToString(),
                                            IsNumeric = false
                                        });
                    return;
                }
            }
            else if (DateTime.TryParse(newValue, out DateTime dateTimeValue))
            {
                // A parsed date equal to the stored one falls through and stages nothing.
                if (existingValue == null || dateTimeValue != Convert.ToDateTime(existingValue))
                {
                    importRow.PropertyValues.Add(
                            new ModelVersionAcceptableImportPropertyValue
                            {
                                Name = columnInfo.Name,
                                OldValue = existingValue != null ? existingValue.ToString() : "null",
                                Value = dateTimeValue.ToString(),
                                IsNumeric = false
                            });
                    return;
                }
            }
            else
            {
                // Only text that is non-empty, non-numeric and not a parseable date reaches this
                // point, and it raises the row's error counter.
                errorDoc.Errors.Add(new ModelVersionErrorImportInfo
                {
                    SourceId = importRow.SourceId,
                    Property = columnInfo.Label,
                    Value = newValue,
                    Message = _errorList[2].Formatter(newValue, columnInfo.Label, "datetime")
                });
                if (importRow.IsType)
                    result.TypePropertyErrorCount++;
                else
                    result.InstancePropertyErrorCount++;
            }
        }

        /// <summary>
        /// Validates one changed string cell. AssemblyCode cells must resolve in the project's code
        /// catalog and stage both code and description. Other columns go, in order, through the
        /// enumeration mapper, the value list in elementValueDictionary and the URL and YesNo
        /// parameter rules; anything else is staged as typed.
        /// </summary>
        private void CreateStringValue(ModelVersionImportColumnInfo columnInfo, Func<IDictionary<string, string>> getAssemblyCodes, string newValue, ModelVersionAcceptableImportRow importRow, ImportPropertyValue propertyValue, ModelVersionErrorImportDocument errorDoc, ImportStagingResult result, EnumerationMapper enumerationMapper, object datum, IDictionary<string, IList<string>> elementValueDictionary, IModelVersionColumnCatalog columnCatalog, object existingValue)
        {
            if (columnInfo.Name == "AssemblyCode")
            {
                // Old description looked up from the catalog by the stored code. It stays 'null'
                // when the row has no code or the code is not in the catalog.
                var existingDescription = "null";
                if (existingValue != null)
                {
                    IDictionary<string, string> assemblyCodeDictionary = getAssemblyCodes();
                    // TryGetValue writes null into existingDescription on a miss, so the text
                    // 'null' is restored explicitly.
                    if (!assemblyCodeDictionary.TryGetValue(existingValue.ToString(), out existingDescription))
                    {
                        existingDescription = "null";
                    }
                }

                // Clearing a code also clears its description. Both are staged as empty strings,
                // with an explanatory message.
                if (newValue == null)
                {
                    importRow.PropertyValues.AddRange(GetAssemblyCodePropertyValues(existingValue, existingDescription, string.Empty, string.Empty));
                    errorDoc.Messages.Add("Changes to an Assembly Code automatically trigger changes to the Assembly Description field, synchronized from the Assembly Code catalog.");
                    return;
                }

                // The trimmed code is looked up first. A hit stages the trimmed code and its
                // catalog description.
                if (getAssemblyCodes().TryGetValue(newValue.Trim(), out string description))
                {
                    importRow.PropertyValues.AddRange(GetAssemblyCodePropertyValues(existingValue, existingDescription, propertyValue.Value.Trim(), description));
                }
                else if (decimal.TryParse(newValue, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out decimal dblpropVal))
                {
                    // A numeric code that misses is retried with one, two and then three leading
                    // zeros. For example, '123' tries '0123', '00123' and '000123', and the first
                    // hit is staged in its padded form.
                    string code = "0" + newValue;
                    var found = false;
                    var counter = 0;
                    do
                    {
                        if (getAssemblyCodes().TryGetValue(code, out description))
                        {
                            importRow.PropertyValues.AddRange(
                                GetAssemblyCodePropertyValues(existingValue, existingDescription, code,
                                    description));
                            found = true;
                            break;
                        }

                        counter++;
                        code = "0" + code;
                    } while (counter < 3);

                    // No padded form matched, so the code is recorded as unknown.
                    if (found == false)
                    {
                        AddError(newValue, "Assembly Code", importRow, errorDoc, result);
                    }
                }
                else
                {
                    // A non-numeric code that misses the catalog is not retried.
                    AddError(newValue, "Assembly Code", importRow, errorDoc, result);
                }
            }
            else
            {
                // A null value clears the column by staging an empty string.
                if (newValue == null)
                {
                    importRow.PropertyValues.Add(
                        new ModelVersionAcceptableImportPropertyValue
                        {
                            Name = columnInfo.Name,
                            OldValue = existingValue != null ? existingValue.ToString() : "null",
                            Value = string.Empty,
                            IsNumeric = false
                        });
                    return;
                }

                //switch the value if it's an enumeration that requires mapping
                if (enumerationMapper.HasValues(columnInfo.Name, (string)((dynamic)datum).CategoryName))
                {
                    // The mapper is keyed by column and by the row's CategoryName, read through
                    // dynamic binding on datum. A null result means the text is not a mapped
                    // value, and the error then lists every accepted value.
                    var properValue = enumerationMapper.GetProperValue(columnInfo.Name, (string)((dynamic)datum).CategoryName, newValue);
                    if (properValue != null)
                    {
                        importRow.PropertyValues.Add(
                            new ModelVersionAcceptableImportPropertyValue
                            {
                                Name = columnInfo.Name,
                                OldValue = existingValue != null ? existingValue.ToString() : "null",
                                Value = properValue,
                                IsNumeric = false
                            });
                    }
                    else
                    {
                        errorDoc.Errors.Add(new ModelVersionErrorImportInfo
                        {
                            SourceId = importRow.SourceId,
                            Property = columnInfo.Label,
                            Value = newValue,
                            Message = _errorList[2].Formatter(newValue, columnInfo.Label, enumerationMapper.GetValues(columnInfo.Name, (string)((dynamic)datum).CategoryName).StringJoin(","))
                        });
                        if (importRow.IsType)
                            result.TypePropertyErrorCount++;
                        else
                            result.InstancePropertyErrorCount++;
                    }
                }
                else
                {
                    // Columns with a known value list accept only listed values, compared
                    // case-insensitively, and stage the list's own spelling. For example,
                    // 'concrete' against a list holding 'Concrete' stages 'Concrete'.
                    if (elementValueDictionary.ContainsKey(columnInfo.Name))
                    {
                        IList<string> values = elementValueDictionary[columnInfo.Name];
                        string containedValue = values.FirstOrDefault(v => v.Equals(newValue, StringComparison.InvariantCultureIgnoreCase));
                        if (containedValue != null)
                        {
                            importRow.PropertyValues.Add(
                                new ModelVersionAcceptableImportPropertyValue
                                {
                                    Name = columnInfo.Name,
                                    OldValue = existingValue != null ? existingValue.ToString() : "null",
                                    Value = containedValue,
                                    IsNumeric = false
                                });
                            return;
                        }

                        // An unlisted value adds an error naming every allowed value, joined with
                        // commas.
                        errorDoc.Errors.Add(new ModelVersionErrorImportInfo
                        {
                            SourceId = importRow.SourceId,
                            Property = columnInfo.Label,
                            Value = newValue,
                            Message = _errorList[2].Formatter(newValue, columnInfo.Label, values.StringJoin(","))
                        });
                        if (importRow.IsType)
                            result.TypePropertyErrorCount++;
                        else
                            result.InstancePropertyErrorCount++;
                    }
                    else
                    {
                        // URL and YesNo parameters are normalised. Any other string is staged
                        // unchanged.
                        if (
                          "URL".Equals(columnInfo.SourceParameterType, StringComparison.InvariantCultureIgnoreCase) ||
                          "YesNo".Equals(columnInfo.SourceParameterType, StringComparison.InvariantCultureIgnoreCase))
                        {
                            if ("URL".Equals(columnInfo.SourceParameterType, StringComparison.InvariantCultureIgnoreCase))
                            {
                                if (!newValue.Contains("://"))
                                {
                                    newValue = "http://" + newValue;
                                }
                                importRow.PropertyValues.Add(
                                    new ModelVersionAcceptableImportPropertyValue
                                    {
                                        Name = columnInfo.Name,
                                        OldValue = existingValue != null ? existingValue.ToString() : "null",
                                        Value = newValue,
                                        IsNumeric = false
                                    });
                            }
                            else if ("YesNo".Equals(columnInfo.SourceParameterType, StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Accepted spellings map to a canonical 'Yes' or 'No'. For
                                // example, 'true' stages 'Yes' and '0' stages 'No'; 'Y' matches
                                // neither list.
                                if (newValue.In("Yes", "YES", "yes", "True", "true", "1"))
                                {
                                    importRow.PropertyValues.Add(
                                    new ModelVersionAcceptableImportPropertyValue
                                    {
                                        Name = columnInfo.Name,
                                        OldValue = existingValue != null ? existingValue.ToString() : "null",
                                        Value = "Yes",
                                        IsNumeric = false
                                    });
                                }
                                else if (newValue.In("No", "NO", "no", "False", "false", "0"))
                                {
                                    importRow.PropertyValues.Add(
                                    new ModelVersionAcceptableImportPropertyValue
                                    {
                                        Name = columnInfo.Name,
                                        OldValue = existingValue != null ? existingValue.ToString() : "null",
                                        Value = "No",
                                        IsNumeric = false
                                    });
                                }
                                else
                                {
                                    // Other text adds an error under the column's SourceId but
                                    // does not raise the row's error counters.
                                    errorDoc.Errors.Add(new ModelVersionErrorImportInfo
                                    {
                                        SourceId = columnInfo.SourceId,
                                        Property = columnInfo.Label,
                                        Value = newValue,
                                        Message = "The column {0} is a Yes/No column, and the value {1} is not allowed.".Formatter(columnInfo.Label, newValue)
                                    });
                                }
                            }
                        }
                        else
                        {
                            // Plain strings keep the cell text exactly as entered, without
                            // trimming.
                            importRow.PropertyValues.Add(
                                new ModelVersionAcceptableImportPropertyValue
                                {
                                    Name = columnInfo.Name,
                                    OldValue = existingValue != null ? existingValue.ToString() : "null",
                                    Value = propertyValue.Value,
                                    IsNumeric = false
                                });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Async counterpart of CreateStringValue with the same rules. The assembly code dictionary
        /// comes from awaiting getAssemblyCodes, and the non-assembly branches form one else-if
        /// chain with the same order of checks.
        /// </summary>
        private async Task CreateStringValueAsync(ModelVersionImportColumnInfo columnInfo, Func<Task<IDictionary<string, string>>> getAssemblyCodes, string newValue, ModelVersionAcceptableImportRow importRow, ImportPropertyValue propertyValue, ModelVersionErrorImportDocument errorDoc, ImportStagingResult result, EnumerationMapper enumerationMapper, object datum, IDictionary<string, IList<string>> elementValueDictionary, IModelVersionColumnCatalog columnCatalog, object existingValue)
        {
            if (columnInfo.Name == "AssemblyCode")
            {
                var existingDescription = "null";
                if (existingValue != null)
                {
                    // Old description taken from the catalog by the stored code, with 'null'
                    // restored on a miss because TryGetValue writes null.
                    IDictionary<string, string> assemblyCodeDictionary = await getAssemblyCodes();
                    if (!assemblyCodeDictionary.TryGetValue(existingValue.ToString(), out existingDescription))
                    {
                        existingDescription = "null";
                    }
                }

                if (newValue == null)
                {
                    importRow.PropertyValues.AddRange(GetAssemblyCodePropertyValues(existingValue, existingDescription, string.Empty, string.Empty));
                    errorDoc.Messages.Add("Changes to an Assembly Code automatically trigger changes to the Assembly Description field, synchronized from the Assembly Code catalog.");
                }
                else
                {
                    // Same trim-then-pad lookup as in CreateStringValue.
                    IDictionary<string, string> assemblyCodeDictionary = await getAssemblyCodes();
                    if (assemblyCodeDictionary.TryGetValue(newValue.Trim(), out string description))
                    {
                        importRow.PropertyValues.AddRange(GetAssemblyCodePropertyValues(existingValue, existingDescription, propertyValue.Value.Trim(), description));
                    }
                    else if (decimal.TryParse(newValue, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out decimal dblpropVal))
                    {
                        string code = "0" + newValue;
                        var found = false;
                        var counter = 0;
                        do
                        {
                            // Awaiting the cached task again inside the loop returns the same
                            // dictionary without a new fetch.
                            IDictionary<string, string> dict = await getAssemblyCodes();
                            if (dict.TryGetValue(code, out description))
                            {
                                importRow.PropertyValues.AddRange(
                                    GetAssemblyCodePropertyValues(existingValue, existingDescription, code,
                                        description));
                                found = true;
                                break;
                            }

                            counter++;
                            code = "0" + code;
                        } while (counter < 3);

                        if (found == false)
                        {
                            AddError(newValue, "Assembly Code", importRow, errorDoc, result);
                        }
                    }
                    else
                    {
                        AddError(newValue, "Assembly Code", importRow, errorDoc, result);
                    }
                }
            }
            else
            {
                if (newValue == null)
                {
                    importRow.PropertyValues.Add(
                        new ModelVersionAcceptableImportPropertyValue
                        {
                            Name = columnInfo.Name,
                            OldValue = existingValue != null ? existingValue.ToString() : "null",
                            Value = string.Empty,
                            IsNumeric = false
                        });
                    return;
                }

                //switch the value if it's an enumeration that requires mapping
                if (enumerationMapper.HasValues(columnInfo.Name, (string)((dynamic)datum).CategoryName))
                {
                    var properValue = enumerationMapper.GetProperValue(columnInfo.Name, (string)((dynamic)datum).CategoryName, newValue);
                    if (properValue != null)
                    {
                        importRow.PropertyValues.Add(
                            new ModelVersionAcceptableImportPropertyValue
                            {
                                Name = columnInfo.Name,
                                OldValue = existingValue != null ? existingValue.ToString() : "null",
                                Value = properValue,
                                IsNumeric = false
                            });
                    }
                    else
                    {
                        errorDoc.Errors.Add(new ModelVersionErrorImportInfo
                        {
                            SourceId = importRow.SourceId,
                            Property = columnInfo.Label,
                            Value = newValue,
                            Message = _errorList[2].Formatter(newValue, columnInfo.Label, enumerationMapper.GetValues(columnInfo.Name, (string)((dynamic)datum).CategoryName).StringJoin(","))
                        });
                        if (importRow.IsType)
                            result.TypePropertyErrorCount++;
                        else
                            result.InstancePropertyErrorCount++;
                    }
                }
                else
                {
                    // Same value-list check as in CreateStringValue: a case-insensitive match that
                    // stages the list's spelling, or an error that lists the allowed values.
                    if (elementValueDictionary.ContainsKey(columnInfo.Name))
                    {
                        IList<string> values = elementValueDictionary[columnInfo.Name];
                        string containedValue = values.FirstOrDefault(v => v.Equals(newValue, StringComparison.InvariantCultureIgnoreCase));
                        if (containedValue != null)
                        {
                            importRow.PropertyValues.Add(
                                new ModelVersionAcceptableImportPropertyValue
                                {
                                    Name = columnInfo.Name,
                                    OldValue = existingValue != null ? existingValue.ToString() : "null",
                                    Value = containedValue,
                                    IsNumeric = false
                                });
                        }
                        else
                        {
                            errorDoc.Errors.Add(new ModelVersionErrorImportInfo
                            {
                                SourceId = importRow.SourceId,
                                Property = columnInfo.Label,
                                Value = newValue,
                                Message = _errorList[2].Formatter(newValue, columnInfo.Label, values.StringJoin(","))
                            });
                            if (importRow.IsType)
                                result.TypePropertyErrorCount++;
                            else
                                result.InstancePropertyErrorCount++;
                        }
                    }
                    else if ("URL".Equals(columnInfo.SourceParameterType, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (!newValue.Contains("://"))
                        {
                            newValue = "http://" + newValue;
                        }

                        importRow.PropertyValues.Add(
                            new ModelVersionAcceptableImportPropertyValue
                            {
                                Name = columnInfo.Name,
                                OldValue = existingValue != null ? existingValue.ToString() : "null",
                                Value = newValue,
                                IsNumeric = false
                            });
                    }
                    else if ("YesNo".Equals(columnInfo.SourceParameterType, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Accepted spellings become 'Yes' or 'No'. Other text is reported without
                        // raising the row's error counters.
                        if (newValue.In("Yes", "YES", "yes", "True", "true", "1"))
                        {
                            importRow.PropertyValues.Add(
                            new ModelVersionAcceptableImportPropertyValue
                            {
                                Name = columnInfo.Name,
                                OldValue = existingValue != null ? existingValue.ToString() : "null",
                                Value = "Yes",
                                IsNumeric = false
                            });
                        }
                        else if (newValue.In("No", "NO", "no", "False", "false", "0"))
                        {
                            importRow.PropertyValues.Add(
                            new ModelVersionAcceptableImportPropertyValue
                            {
                                Name = columnInfo.Name,
                                OldValue = existingValue != null ? existingValue.ToString() : "null",
                                Value = "No",
                                IsNumeric = false
                            });
                        }
                        else
                        {
                            errorDoc.Errors.Add(new ModelVersionErrorImportInfo
                            {
                                SourceId = columnInfo.SourceId,
                                Property = columnInfo.Label,
                                Value = newValue,
                                Message = "The column {0} is a Yes/No column, and the value {1} is not allowed.".Formatter(columnInfo.Label, newValue)
                            });
                        }
                    }
                    else
                    {
                        importRow.PropertyValues.Add(
                            new ModelVersionAcceptableImportPropertyValue
                            {
                                Name = columnInfo.Name,
                                OldValue = existingValue != null ? existingValue.ToString() : "null",
                                Value = propertyValue.Value,
                                IsNumeric = false
                            });
                    }
                }
            }
        }

        /// <summary>
        /// Records an unknown-code error from _errorList[1] under the given property name, and
        /// raises the row's type or instance error counter.
        /// </summary>
        private void AddError(string newValue, string propertyName, ModelVersionAcceptableImportRow importRow, ModelVersionErrorImportDocument errorDoc, ImportStagingResult result)
        {
            errorDoc.Errors.Add(new ModelVersionErrorImportInfo
            {
                SourceId = importRow.SourceId,
                Property = propertyName,
                Value = newValue,
                Message = _errorList[1]
            });

            if (importRow.IsType)
                result.TypePropertyErrorCount++;
            else
                result.InstancePropertyErrorCount++;
        }

        /// <summary>
        /// Builds the linked pair staged for an assembly code change: the code first, then its
        /// description, each with its old value. A missing old code is recorded as the text 'null'.
        /// </summary>
        private static IEnumerable<ModelVersionAcceptableImportPropertyValue> GetAssemblyCodePropertyValues(object existingValue, string existingDescription, string propertyValue, string description)
        {
            return new List<ModelVersionAcceptableImportPropertyValue>
                {
                    new ModelVersionAcceptableImportPropertyValue
                    {
                        Name = "AssemblyCode",
                        OldValue = existingValue != null ? existingValue.ToString() : "null",
                        Value = propertyValue,
                        IsNumeric = false
                    },
                    new ModelVersionAcceptableImportPropertyValue
                    {
                        Name = "AssemblyDescription",
                        OldValue = existingDescription,
                        Value = description,
                        IsNumeric = false
                    }
                };
        }

        /// <summary>
        /// Value recorded in splitTypePropertyValues: the column description plus the first cell
        /// value seen, which is compared with later rows for the same type SourceId.
        /// </summary>
        private class ModelVersionImportColumnValueInfo : ModelVersionImportColumnInfo
        {
            public string Value { get; set; }
        }
    }
}
