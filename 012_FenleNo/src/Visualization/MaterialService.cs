/*
 * Marked obsolete; hands material lookups for a model version straight to the repository it is
 * given.
 */
using System.Collections.Generic;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Visualization;
using Assemble.Data.Interfaces;
using FenleNo.Interfaces;

namespace FenleNo.Visualization
{
    [System.Obsolete]
    public class MaterialService:IMaterialService
    {
        private readonly IMaterialRepository _repository;
        public MaterialService(IMaterialRepository repository){
            // A null repository is rejected at construction, so later calls can use it without
            // checks.
            if (repository == null){
                throw new System.ArgumentNullException("repository");
            }
            _repository = repository;
        }
        
        public IList<Material> FindAllByModelVersion(ModelVersion modelVersion){
            return _repository.FindAllByModelVersion(modelVersion);
        }
    }
}
