using System;
using System.Collections.Generic;
using System.Threading;
using Assemble.Domain.Utility;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Geometry;
using NLog;

namespace Assemble.Publisher.Common.Mappers
{
    /// <summary>
    /// a mapper that converts an IObject to a ObjectDto
    /// </summary>
    public class ObjectMapper : IMapper<IObject, GeometryBuilder, ObjectDto>
    {
        private readonly ParameterMapper _parameterMapper;
        private readonly CancellationToken _cancellation;
        private readonly MeshDetail _meshDetail;
        private readonly bool _visibilityOverride;

        private readonly bool _applyIncludeHiddenProperties;

        /// <summary>
        /// Constructs the object mapper that can use the provided parameter mapper. A mapper that can abort execution in the event that the cancellation token is is used.
        /// </summary>
        /// <param name="parameterMapper">The parameter mapper that will handle mapping the information for this object's parameters</param>
        /// <param name="cancellation">CancellationToken to be used for canceling</param>
        /// <param name="visibilityOverrides">True overrides visibility setting of objects and categories. False shows objects and categories based on visibility setting.</param>
        /// <param name="applyIncludeHiddenProperties">True includes hiddenParameters</param>
        public ObjectMapper(ParameterMapper parameterMapper, CancellationToken cancellation, MeshDetail meshDetail, bool visibilityOverrides, bool applyIncludeHiddenProperties = true)
        {
            _parameterMapper = parameterMapper;
            _cancellation = cancellation;
            _meshDetail = meshDetail;
            _visibilityOverride = visibilityOverrides;
            _applyIncludeHiddenProperties = applyIncludeHiddenProperties;
        }

        /// <summary>
        /// Maps an IObject into an ObjectDTO
        /// </summary>
        /// <param name="object">The object that needs to be mapped</param>
        /// <param name="geometryBuilder">A geometry builder that will be used by the IObject to convert it's geometry to the device</param>
        /// <returns>The object DTO with the parameters mapped</returns>
        public ObjectDto Map(IObject @object, GeometryBuilder geometryBuilder)
        {
            try
            {
                // Gives the host a chance to run between objects.
                HostExecute.Yield();
                if (!_cancellation.IsCancellationRequested)
                {
                    // These settings are written onto the object itself before geometry
                    // extraction, which uses them.
                    @object.IncludeHiddenParameters = _applyIncludeHiddenProperties;
                    @object.meshDetail = _meshDetail;
                    // Geometry goes into the shared builder, so its size grows with each mapped
                    // object and drives chunking.
                    @object.ExtractGeometry(geometryBuilder, _visibilityOverride);
                    return new ObjectDto()
                    {
                        ParameterDtos = _parameterMapper.Map(@object),
                        IsType = @object.IsType,
                        IsNullType = @object.IsNullType
                    };
                }
                else
                {
                    // After cancellation a placeholder with no parameters and no geometry is
                    // returned, marked as a null type.
                    return new ObjectDto()
                    {
                        ParameterDtos = new Dictionary<string, ParameterDto>(),
                        IsType = false,
                        IsNullType = true
                    };
                }

            }
            catch (Exception ex)
            {
                // Logged with the object id, then rethrown to the caller.
                Logger.Error("An error occured in ObjectMapper.Map with object id: {2}. \n\n{0}\n\n{1}", ex.Message, ex.StackTrace, @object.Id);
                throw;
            }
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
