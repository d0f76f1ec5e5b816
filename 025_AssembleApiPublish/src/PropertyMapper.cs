/*
 * Turns a source object or type into a dictionary of ParameterDto values keyed by parameter name
 * plus suffixes. Each GetParameters overload seeds fixed entries, then GetCommonParameters adds
 * the source ids, the name and the filtered, ordered properties. Key clashes are settled so that
 * the first property inserted under a key wins. Failures are logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Assemble.Dto.Contracts;
using Assemble.Domain;
using Assemble.Domain.Interfaces;

using Assemble.Public.Publish;


namespace Assemble.Api.Publish
{
    public class PropertyMapper
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

  
        /// <summary>
        /// Seeds IsType as false and, when the object has a type with a positive id, a TypeId entry
        /// pointing at that type.
        /// </summary>
        public Dictionary<string,ParameterDto> GetParameters(ISourceDocument sourceDoc, IAssembleObject @object)
        {
            try
            {
                var res = new Dictionary<string, ParameterDto>
                {
                    {
                        "IsType", new ParameterDto
                        {
                            Type = ParameterType.Boolean,
                            Value = false,
                            Name = "Is Type",
                            IsReadOnly = true,
                            IsAssemble = true
                        }
                    }
                };

                if (@object.Type != null && @object.Type.Id > 0)
                {
                    res.Add("TypeId", new ParameterDto
                    {
                        Type = ParameterType.Integer,
                        Value = @object.Type.Id,
                        Name = "Type Id",
                        IsReadOnly = true,
                        IsAssemble = true
                    });
                }

                // Set by indexer, so no earlier entry can make this throw.
                res["Family Name_string"] = new ParameterDto
                {
                    Name = "Family Name_string",
                    Value = @object.FamilyName,
                    Type = ParameterType.String,
                    SourceParameterGroup = "Identity Data",
                    IsReadOnly = true
                };


                GetCommonParameters(@object.Properties,sourceDoc.Id,@object.Id,@object.Name, res);

                return res;
            }
            catch (Exception e)
            {
                // The message and stack trace are logged, then the plain throw passes the
                // exception on with its original stack.
                Logger.Error("An error occured in ParameterMapper.Map. \n\n{0}\n\n{1}", e.Message, e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// This version sets IsType to true, records the type's own id as TypeId and adds no family
        /// name.
        /// </summary>
        public Dictionary<string, ParameterDto> GetParameters(ISourceDocument sourceDoc, IAssembleType type)
        {
            try
            {
                var res = new Dictionary<string, ParameterDto>
                {
                    {
                        "IsType", new ParameterDto
                        {
                            Type = ParameterType.Boolean,
                            Value = true,
                            Name = "Is Type",
                            IsReadOnly = true,
                            IsAssemble = true
                        }
                    }
                };

                if (type.Id > 0)
                {
                    res.Add("TypeId", new ParameterDto
                    {
                        Type = ParameterType.Integer,
                        Value = type.Id,
                        Name = "Type Id",
                        IsReadOnly = true,
                        IsAssemble = true
                    });
                }

                GetCommonParameters(type.Properties, sourceDoc.Id, type.Id, type.Name, res);
                return res;
            }
            catch (Exception e)
            {
                Logger.Error("An error occured in ParameterMapper.Map. \n\n{0}\n\n{1}", e.Message, e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// SourceId and Name are always overwritten, while SourceDocumentId is written only for a
        /// non-zero document id.
        /// </summary>
        private static void GetCommonParameters(IEnumerable<IAssembleProperty> properties , long sourceDocId, long sourceId, string name, Dictionary<string, ParameterDto> result)
        {
            if (sourceDocId != 0)
            {
                result["SourceDocumentId"] = new ParameterDto
                {
                    Name = "SourceDocumentId",
                    Value = sourceDocId,
                    Type = ParameterType.Long,
                    SourceParameterGroup = "Identity Data",
					IsReadOnly = true
                };
            }

            result["SourceId"] = new ParameterDto
            {
                Name = "SourceId",
                Value = sourceId,
                Type = ParameterType.Long,
                SourceParameterGroup = "Identity Data",
				IsReadOnly = true
            };

            result["Name"] = new ParameterDto
            {
                Name = "Name",
                Value = name,
                Type = ParameterType.String,
                SourceParameterGroup = "Identity Data",
				IsReadOnly = true
            };

            // Keeps non-null properties that are editable or whose value prints as non-empty. The
            // sort order decides clashes: non-custom before custom, then SourceParameterType,
            // Group and read-only first, each descending.
            var props = properties.Where(p => p!= null && (p.IsEditable || (p.Value != null && p.Value.ToString() != string.Empty)))
                .OrderBy(p => p.IsCustom)
                .ThenByDescending(p => p.SourceParameterType)
                .ThenByDescending(p => p.Group)
                .ThenByDescending(p => !p.IsEditable)
                .ToArray();

            for (var ii = 0; ii < props.Count(); ii++)
            {
                var prop = props[ii];
                // Category properties are never published as parameters.
                if (prop.Name == "Category") continue;
                // A string value forces the String type, whatever type the property declares.
                var valueType = prop.Value is string ? PropertyType.String : prop.Type;
                var paramName = prop.Name.AppendCustomSuffix(prop.IsCustom).AppendTypeSuffix(valueType);
                ParameterDto duplicateParameter;
                if (result.TryGetValue(paramName, out duplicateParameter))
                {
                    if (prop.SourceParameterType == duplicateParameter.SourceParameterType)
                    {
                        continue;
                    }
                    // Example: two non-custom double Width properties with source types Type and
                    // Instance. Descending order puts Type first, so it takes the plain key and
                    // the Instance one gets a Width (Instance) key.
                    paramName = (prop.Name + " (" + prop.SourceParameterType + ")").AppendCustomSuffix(prop.IsCustom).AppendTypeSuffix(valueType);
                }
                // If even the renamed key is taken, the property is dropped silently.
                if (!result.ContainsKey(paramName))
                {
                    result.Add(paramName, new ParameterDto
                    {
                        Name = prop.Name,
                        Value = prop.Value,
                        UnitType = prop.Unit.ToUnitString(),
                        IsCustom = prop.IsCustom,
                        Type = (ParameterType)valueType,
                        SourceStorageType = prop.SourceStorageType,
                        SourceParameterGroup = prop.Group,
                        SourceParameterType = prop.SourceParameterType,
						ReferencedCategory = prop.ReferencedCategory,
                        EnumId = 0,
                        IsReadOnly = !prop.IsEditable
                    });
                }
            }

            // A fallback name entry is added only when no property produced Name_string.
            if (!result.ContainsKey("Name_string"))
            {
                result.Add("Name_string", new ParameterDto { Type = ParameterType.String, Value = name, IsReadOnly = true });
            }

            // The first cost key found is moved under SourceUnitCost as the same DTO, and the
            // method then returns, so if both keys exist the second stays. Add throws if
            // SourceUnitCost already exists.
            var costKeys = new[] { "UnitCost_double", "Unit Cost_double" };
            foreach (var costKey in costKeys)
            {
                if (result.ContainsKey(costKey))
                {
                    var cost = result[costKey];
                    result.Add("SourceUnitCost", cost);
                    result.Remove(costKey);

                    return;
                }
            }
        }
    }
}
