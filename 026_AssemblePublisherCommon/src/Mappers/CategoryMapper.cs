/*
 * Turns one category into a lazy sequence of CategoryDto values. It first yields one DTO per
 * non-null attachment. It then yields the category's objects in chunks, each carrying geometry
 * built from a GeometryBuilder that is shared across the chunk and built and cleared at each
 * boundary. Every object is mapped through the ObjectMapper, which writes its geometry into that
 * builder. Type objects are ordered first, so later instances can have their type DTO copied into
 * the same chunk or receive a synthesized "TypeId" parameter matched by family-type name. If
 * cancellation is already requested once the attachments are done, a single "ABORTED_CATEGORY"
 * placeholder is yielded instead.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Assemble.Domain.Utility;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Geometry;
using NLog;

namespace Assemble.Publisher.Common.Mappers
{
    public class CategoryMapper : ITimedMapper<ICategory, IEnumerable<CategoryDto>>
    {
        private readonly ObjectMapper _objectMapper;
        private readonly CancellationToken _cancellation;
        private readonly bool _applyVisibilityOverrides;
        private readonly string _familyName = "Family Name_string";
        private readonly string _typeName = "Type Name_string";
        /// <summary>
        /// Maps a family-type string to the Id of the first type object seen with it. It is never
        /// cleared, so entries from earlier categories mapped by this instance stay available to
        /// later ones.
        /// </summary>
        private ConcurrentDictionary<string, long> _typeNameIds = new ConcurrentDictionary<string, long>();
        /// <summary>
        /// Chunk limit in megabytes, multiplied by 1,048,576 in Map. The default of 256 is kept
        /// when the constructor receives zero or a negative value.
        /// </summary>
        private long _chunkSize = 256;

        /// <summary>
        /// Raised once per visible object that mapped without error, after its type bookkeeping is
        /// done.
        /// </summary>
        public event EventHandler<EventArgs> MappingObject;

        private void OnMappingObject()
        {
            MappingObject?.Invoke(this, new EventArgs());
        }

        public CategoryMapper(ObjectMapper objectMapper, CancellationToken cancellation, bool applyVisibilityOverrides = false, long chunkSize = 256)
        {
            _objectMapper = objectMapper;
            _cancellation = cancellation;
            _applyVisibilityOverrides = applyVisibilityOverrides;
            if (chunkSize > 0)
            {
                _chunkSize = chunkSize;
            }
        }

        /// <summary>
        /// Runs as an iterator, so no work happens until the caller enumerates it, and an early
        /// stop leaves the remaining chunks unmapped.
        /// </summary>
        public IEnumerable<CategoryDto> Map(ICategory category, PerformanceTimer timer)
        {
            foreach (var attachment in category.Attachments)
            {
                if (attachment != null)
                {
                    // The using scope encloses the yield, so the timed span also includes the time
                    // the consumer spends before requesting the next item.
                    using (timer.Time("Attachments"))
                    {
                        //Create new mapped category for each attachment
                        var attachmentCategoryMapped = new CategoryDto()
                        {
                            Name = new ApplicationCategory(category.Name, category.Id),
                            Attachments = new List<AttachmentDto>() { new AttachmentDto() { Data = attachment.Data, Name = attachment.Name } },
                        };
                        yield return attachmentCategoryMapped;
                    }
                }
            }

            if (!_cancellation.IsCancellationRequested)
            {
                var geometryBuilder = new GeometryBuilder();
                var categoryDto = new CategoryDto()
                {
                    Name = new ApplicationCategory(category.Name, category.Id),
                    Objects = new Dictionary<long, ObjectDto>()
                };

                long categoryByteSize = 0;
                long objectCount = 0;

                var types = new ConcurrentDictionary<long, ObjectDto>();
                // Type objects get sort key 0 and so come first, ensuring that `types` and
                // `_typeNameIds` are filled before any instance that refers to them. OrderBy is
                // stable, so each group keeps its source order. TakeWhile truncates the list if
                // cancellation arrives while ToList materializes it.
                var mappedObjects = category.Objects.OrderBy(o => o.IsType ? 0 : 1).TakeWhile(item => !_cancellation.IsCancellationRequested).ToList();

                var categoryName = category.Name;
                var currentTime = DateTime.Now;

                foreach (var obj in mappedObjects)
                {
                    // Checked before the next object is mapped, so a chunk can exceed the limit by
                    // one object. Example: chunkSize 256 gives 268,435,456 bytes, and a flush
                    // happens once object bytes plus pending geometry pass that value.
                    if (categoryByteSize + geometryBuilder.Size > (1_048_576 * _chunkSize))
                    {
                        _logger.Debug("Publishing {0:0.0}MB of Category: {1}", (categoryByteSize + geometryBuilder.Size)/1_048_576f, categoryDto.Name);
                        if (!geometryBuilder.IsEmpty)
                        {
                            categoryDto.Geometry = geometryBuilder.Build();
                        }

                        // Only these flushed chunks are marked for multipart upload; the final DTO
                        // yielded after the loop keeps its default value.
                        var chunkDto = new CategoryDto
                        {
                            Name = categoryDto.Name,
                            Geometry = categoryDto.Geometry,
                            Objects = categoryDto.Objects,
                            Attachments = categoryDto.Attachments,
                            ModelVersionGuid = categoryDto.ModelVersionGuid,
                            ModelVersionId = categoryDto.ModelVersionId,
                            UseMultipartUpload = true
                        };

                        yield return chunkDto;
                        objectCount += categoryDto.Objects.Count;

                        geometryBuilder.Clear();

                        // Cleared so that the block below starts a fresh DTO for the next chunk,
                        // without the Geometry set above.
                        categoryDto = null;
                        categoryByteSize = 0;
                    }

                    if (categoryDto == null)
                    {
                        categoryDto = new CategoryDto
                        {
                            Name = new ApplicationCategory(category.Name, category.Id),
                            Objects = new Dictionary<long, ObjectDto>()
                        };
                    }

                    var objectToMap = obj;
                    // Skipped only after any pending flush, so the hidden object contributes no
                    // bytes, geometry, or event.
                    if (_applyVisibilityOverrides && objectToMap.IsHidden)
                    {
                        continue;
                    }

                    timer.IncrementCount(1);
                    // The call sits outside the try, so failures raised inside ObjectMapper are
                    // not logged again here.
                    var mappedObject = _objectMapper.Map(objectToMap, geometryBuilder);
                    try
                    {
                        categoryByteSize += mappedObject.ByteSize;
                        // Keyed by source Id, so an object with a duplicate Id overwrites the
                        // earlier entry in this chunk.
                        categoryDto.Objects[objectToMap.Id] = mappedObject;

                        if (mappedObject.IsType)
                        {
                            types[objectToMap.Id] = mappedObject;
                            if (string.IsNullOrEmpty(GetFamilyTypeString(mappedObject)) == false)
                            {
                                // Only the first type carrying a given family-type string is
                                // recorded.
                                if (_typeNameIds.ContainsKey(GetFamilyTypeString(mappedObject)) == false)
                                {
                                    _typeNameIds[GetFamilyTypeString(mappedObject)] = objectToMap.Id;
                                }
                            }
                        }
                        else if (mappedObject.ParameterDtos.ContainsKey("TypeId"))
                        {
                            var typeId = Convert.ToInt64(mappedObject.ParameterDtos["TypeId"].Value);
                            // Copies the referenced type into the current chunk when it is
                            // missing, so each chunk holds the types its instances use.
                            // Convert.ToInt64 throws on a non-numeric value, and that exception
                            // reaches the catch below.
                            if (!categoryDto.Objects.ContainsKey(typeId) && types.TryGetValue(typeId, out var attachedType))
                            {
                                categoryDto.Objects[typeId] = attachedType;
                            }
                        }
                        else if(_typeNameIds.Count > 0)
                        {
                            if (string.IsNullOrEmpty(GetFamilyTypeString(mappedObject)) == false)
                            {
                                if(_typeNameIds.ContainsKey(GetFamilyTypeString(mappedObject)) == true)
                                {
                                    var typeId = _typeNameIds[GetFamilyTypeString(mappedObject)];

                                    mappedObject.ParameterDtos.Add("TypeId", new ParameterDto() {
                                        Type = Domain.Interfaces.ParameterType.Integer, 
                                        Value = typeId, 
                                        Name = "Type Id", 
                                        IsReadOnly = true, 
                                        IsAssemble = true});
                                }
                            }
                        }
                        
                        OnMappingObject();
                    }
                    catch (Exception ex)
                    {
                        // Logs the object Id, then rethrows, which ends the enumeration.
                        _logger.Warn(ex, $"Error mapping object: {objectToMap.Id}");
                        throw;
                    }
                }

                if (categoryDto != null)
                {
                    objectCount += categoryDto.Objects.Count;

                    if (!geometryBuilder.IsEmpty)
                    {
                        categoryDto.Geometry = geometryBuilder.Build();
                    }

                    // A trailing chunk with no geometry and no objects is not yielded.
                    if (categoryDto.Geometry != null || categoryDto.Objects.Count > 0)
                    {
                        yield return categoryDto;
                    }
                }

                // Measured with wall-clock time across the whole enumeration, including the time
                // consumers spend between yields.
                var diff = DateTime.Now - currentTime;
                _logger.Info($"Published {objectCount} total elements from {categoryName} in {diff.TotalSeconds} seconds");
            }
            else
            {
                // Placeholder with no objects, yielded instead of any object chunks when
                // cancellation is seen before mapping starts.
                yield return new CategoryDto()
                {
                    Name = new ApplicationCategory("ABORTED_CATEGORY"),
                    Objects = new Dictionary<long, ObjectDto>(0)
                };
            }
        }

        /* checks family name + type name to calculate type */
        private string GetFamilyTypeString(ObjectDto mappedObject)
        {
            // Returns "Family-Type" when both parameters exist, the family name alone when the
            // type name is missing, and an empty string when the family parameter is missing, even
            // if a type name exists.
            var familyTypeName = string.Empty;

            if (mappedObject.ParameterDtos.ContainsKey(_familyName))
            {
                familyTypeName = mappedObject.ParameterDtos[_familyName].Value.ToString();

                if (mappedObject.ParameterDtos.ContainsKey(_typeName))
                {
                    familyTypeName += "-";
                    familyTypeName += mappedObject.ParameterDtos[_typeName].Value.ToString();
                }
            }

            return familyTypeName;
        }

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    }
}
