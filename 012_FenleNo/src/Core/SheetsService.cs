/*
 * Builds a project's sheet listing by choosing, for each model of the project, one published
 * version that carries a sheet mapping resource, then loading those versions' sheets from the
 * sheet repository. The result maps each chosen version id to its mapping resource id and lists
 * the sheets sorted by name. The asynchronous method repeats the same steps with awaited calls.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Assemble.Data.Interfaces;
using Assemble.Data.Redis;
using Assemble.Domain.Entities;
using Assemble.Public.Logging;
using FenleNo.Interfaces;
using Microsoft.Extensions.Logging;

namespace FenleNo.Core
{
    public class SheetsService : ISheetsService
    {
        private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();
        private readonly IProjectService _projectService;
        private readonly ISheetRepository _sheetRepository;
        private readonly IBinaryResourceService _binaryResourceService;

        public SheetsService(IProjectService projectService, ISheetRepository sheetRepository, IBinaryResourceService binaryResourceService)
        {
            _projectService = projectService;
            _sheetRepository = sheetRepository;
            _binaryResourceService = binaryResourceService;
        }

        public ProjectSheets GetProjectSheets(int projectId, bool isInitial = true, int modelId = 0, int versionId = 0)
        {
            var models = _projectService.GetModels(projectId);
            // For each model, versions are scanned newest id first and kept only if isInitial is
            // true or the version belongs to modelId with id at most versionId. The first
            // Completed one with a mapping resource wins, and models yielding none are dropped.
            // Example: isInitial false, modelId 5, versionId 12, versions 14, 12, 9: 14 is
            // skipped, 12 is taken if Completed with a resource, else 9; other models yield null.
            var sheetedModelVersions = models.Select(m => m.ModelVersions.OrderByDescending(mv => mv.Id).Where(mv => isInitial || (mv.Id <= versionId && mv.ModelId == modelId) ).FirstOrDefault(mv => mv.PublishStatus == "Completed" && mv?.SheetMappingResourceId != null)).Where(m => m != null).ToArray();

            var sheets = _sheetRepository.GetByModelVersions(sheetedModelVersions.Select(mv => mv.Id).ToArray());

            // SheetMappingResourceId.Value cannot fail here because the selection kept only
            // versions where it is non-null.
            return new ProjectSheets
            {
                ObjectMappingResources = sheetedModelVersions.ToDictionary(mv => mv.Id, mv => mv.SheetMappingResourceId.Value),
                Sheets = sheets.OrderBy(s => s.Name).ToList()
            };
        }

        public async Task<ProjectSheets> GetProjectSheetsAsync(int projectId, bool isInitial = true, int modelId = 0, int versionId = 0)
        {
            var models = await _projectService.GetModelsAsync(projectId);
            var sheetedModelVersions = models.Select(m => m.ModelVersions.OrderByDescending(mv => mv.Id).Where(mv => isInitial || (mv.Id <= versionId && mv.ModelId == modelId)).FirstOrDefault(mv => mv.PublishStatus == "Completed" && mv?.SheetMappingResourceId != null)).Where(m => m != null).ToArray();

            var sheets = await _sheetRepository.GetByModelVersionsAsync(sheetedModelVersions.Select(mv => mv.Id).ToArray());

            return new ProjectSheets
            {
                ObjectMappingResources = sheetedModelVersions.ToDictionary(mv => mv.Id, mv => mv.SheetMappingResourceId.Value),
                Sheets = sheets.OrderBy(s => s.Name).ToList()
            };
        }

    }
}
