/*
 * Builds the parameter dictionary published for a model object or type, keyed by export name. Each
 * dictionary starts with read-only identity entries: the IsType flag, a TypeId when the id is
 * positive and, for objects only, the family name. Both overloads then hand the dictionary to
 * GetCommonParameters, which adds the source ids and name, then filters, orders and adds the
 * properties. When two properties reach the same key, the one sorted first keeps it. Errors are
 * logged and rethrown unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assemble.Common.Core;
using Assemble.Domain;
using Assemble.Domain.Interfaces;
using Assemble.Public.Publish;
using Assemble.Wcf.Contracts;
using Assemble.Dto.Contracts;

namespace Assemble.Api.Publish
{
    public class PropertyMapper
    {
        static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public Dictionary<string, ParameterDto> GetParameters(ISourceDocument sourceDoc, IAssembleObject @object)
        {
            try
            {
                var result = new Dictionary<string, ParameterDto>
                    { { "IsType", new ParameterDto { Type = ParameterType.YesNo, Value = false, Name = "Is Type", IsReadOnly = true, IsAssemble = true } } };

                // A missing type, or an id of zero or below, leaves out the TypeId entry.
                if (@object.Type != null && @object.Type.Id > 0)
                {
                    result.Add("TypeId", new ParameterDto { Type = ParameterType.Number, Value = @object.Type.Id, Name = "Type Id", IsReadOnly = true, IsAssemble = true });
                }

                result["Family Name_string"] = new ParameterDto
                {
                    Name = "Family Name_string",
                    Value = @object.FamilyName,
                    Type = ParameterType.Text,
                    SourceParameterGroup = "Identity Data",
                    IsReadOnly = true
                };

                GetCommonParameters(@object.Properties, sourceDoc.Id, @object.Id, @object.Name, result);

                return result;
            }
            catch (Exception e)
            {
                // throw; rethrows the same exception with its stack trace intact after logging.
                Logger.Error("An error occured in ParameterMapper.Map. \n\n{0}\n\n{1}", e.Message, e.StackTrace);
                throw;
            }
        }

        public Dictionary<string, ParameterDto> GetParameters(ISourceDocument sourceDoc, IAssembleType type)
        {
            try
            {
                var result = new Dictionary<string, ParameterDto>
                    { { "IsType", new ParameterDto { Type = ParameterType.YesNo, Value = true, Name = "Is Type", IsReadOnly = true, IsAssemble = true } } };

                // Unlike the object overload, the type itself is not null-checked.
                if (type.Id > 0)
                {
                    result.Add("TypeId", new ParameterDto { Type = ParameterType.Number, Value = type.Id, Name = "Type Id", IsReadOnly = true, IsAssemble = true });
                }

                GetCommonParameters(type.Properties, sourceDoc.Id, type.Id, type.Name, result);

                return result;
            }
            catch (Exception e)
            {
                Logger.Error("An error occured in ParameterMapper.Map. \n\n{0}\n\n{1}", e.Message, e.StackTrace);
                throw;
            }
        }

        private static void GetCommonParameters(IEnumerable<IAssembleProperty> properties, long sourceDocId, long sourceId, string name, Dictionary<string, ParameterDto> result)
        {
            // A source document id of zero leaves out SourceDocumentId entirely.
            if (sourceDocId != 0)
            {
                result["SourceDocumentId"] = new ParameterDto
                {
                    Name = "SourceDocumentId",
                    Value = sourceDocId,
                    Type = ParameterType.RevitId,
                    SourceParameterGroup = "Identity Data",
                    IsReadOnly = true
                };
            }

            result["SourceId"] = new ParameterDto
            {
                Name = "SourceId",
                Value = sourceId,
                Type = ParameterType.RevitId,
                SourceParameterGroup = "Identity Data",
                IsReadOnly = true
            };

            result["Name"] = new ParameterDto
            {
                Name = "Name",
                Value = name,
                Type = ParameterType.Text,
                SourceParameterGroup = "Identity Data",
                IsReadOnly = true
            };

            // Keeps non-null properties that are editable or whose value has non-empty text, so
            // read-only properties that are null or blank are dropped. The sort puts non-custom
            // first (false sorts before true), then source parameter type and group descending,
            // then read-only before editable. The first property to claim a key wins, so this
            // order decides collisions.
            var parameters = properties
                .Where(p => p != null && (p.IsEditable || (p.Value != null && p.Value.ToString() != string.Empty))) // filter of parameters here
                .OrderBy(p => p.IsCustom)
                .ThenByDescending(p => p.SourceParameterType)
                .ThenByDescending(p => p.Group)
                .ThenByDescending(p => !p.IsEditable)
                .ToArray();

            for (var c = 0; c < parameters.Count(); c++)
            {
                var param = parameters[c];

                // A property named "Category" is never exported.
                if (param.Name == "Category")
                {
                    continue;
                }

                // String values are exported as String whatever their declared type, and that choice
                // also sets the key suffix.
                var type = param.Value is string ? PropertyType.String : param.Type;
                var exportName = param.Name.AppendCustomSuffix(param.IsCustom).AppendTypeSuffix(type);

                // On a key collision, a property whose SourceParameterType differs is renamed to
                // "Name (T)" plus the same suffixes, where T is its source parameter type. A
                // property with the same source type is dropped.
                if (result.TryGetValue(exportName, out ParameterDto existing))
                {
                    // this is sketchy, but we should only ever see duplicate keys where the SourceParameterType is different.  
                    if (param.SourceParameterType != existing.SourceParameterType)
                    {
                        exportName = $"{param.Name} ({param.SourceParameterType})".AppendCustomSuffix(param.IsCustom).AppendTypeSuffix(type);
                    }
                    else
                    {
                        continue;
                    }
                }

                // The renamed key may itself be taken; the property is then dropped rather than
                // overwriting the entry.
                if (!result.ContainsKey(exportName))
                {
                    result.Add(exportName, new ParameterDto
                    {
                        Name = param.Name,
                        Value = param.Value,
                        UnitType = param.Unit.ToUnitString(),
                        IsCustom = param.IsCustom,
                        Type = (ParameterType)type,
                        SourceStorageType = param.SourceStorageType,
                        SourceParameterGroup = param.Group,
                        SourceParameterType = param.SourceParameterType,
                        ReferencedCategory = param.ReferencedCategory,
                        EnumId = 0,
                        IsReadOnly = !param.IsEditable
                    });
                }
            }

            // Added only when no property exported "Name_string", using the name argument.
            if (!result.ContainsKey("Name_string"))
            {
                result.Add("Name_string", new ParameterDto
                {
                    Type = ParameterType.Text,
                    Value = name,
                    IsReadOnly = true
                });
            }


            //workaround to support legacy Unit Cost
            foreach (var key in new[] { "UnitCost_double", "Unit Cost_double" })
            {
                // "UnitCost_double" is checked before "Unit Cost_double". The first one found is
                // moved under "SourceUnitCost" and the loop stops, so when both exist the second
                // key stays as it is.
                if (result.ContainsKey(key))
                {
                    var sourceCost = result[key];
                    result.Add("SourceUnitCost", sourceCost);
                    result.Remove(key);
                    break;
                }
            }
        }
    }
}
