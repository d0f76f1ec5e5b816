/*
 * Serves property types and their options by delegating to a property-type repository. The type
 * listings convert each domain entity into the public AssemblePropertyType through the shared
 * mapping utility, while option lists pass through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Assemble.Common.Core.Plumbing;
using Assemble.Data.Interfaces;
using Assemble.Public.Data;
using Assemble.Public.Logging;
using FenleNo.Interfaces;
using Microsoft.Extensions.Logging;

namespace FenleNo.Core
{
    public class PropertyTypeService : IPropertyTypeService
    {
        private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();
        private readonly IPropertyTypeRepository _propertyTypeRepository;

        public PropertyTypeService(IPropertyTypeRepository propertyTypeRepository)
        {
            _propertyTypeRepository = propertyTypeRepository;
        }

        public IEnumerable<AssemblePropertyType> FindAllWithMetadata()
        {
            var types = _propertyTypeRepository.FindAllWithMetadata();
            // Select is lazy, so each entity is mapped only when the caller enumerates the result,
            // and again on every further enumeration.
            return types.Select(MapToAssemblePropertyType);
        }

        public async Task<IEnumerable<AssemblePropertyType>> FindAllWithMetadataAsync()
        {
            var result = await _propertyTypeRepository.FindAllWithMetadataAsync();
            // A null repository result yields null here rather than an empty sequence; otherwise
            // mapping is deferred as in the synchronous version.
            return result?.Select(MapToAssemblePropertyType);
        }

        public IEnumerable<PropertyTypeOption> GetPropertyTypeOptions()
        {
            return _propertyTypeRepository.GetAssemblePropertyTypeOptions();
        }

        public async Task<IEnumerable<PropertyTypeOption>> GetPropertyTypeOptionsAsync()
        {
            var options = await _propertyTypeRepository.GetAssemblePropertyTypeOptionsAsync();
            return options;
        }

        /// <summary>
        /// Virtual so a subclass can replace the conversion used by both listing methods.
        /// </summary>
        protected virtual AssemblePropertyType MapToAssemblePropertyType(Domain.Entities.AssemblePropertyType type)
        {
            return MappingUtility.Instance.Map<AssemblePropertyType>(type);
        }
    }
}
