/*
 * Turns the rows from GetTakeoffRows into TakeoffItem tree nodes for the requested path. Each node
 * carries the row's properties, its takeoff property value, a type id, its tree path and an
 * expanded flag. When a row has children, they are packed twice: into a comma-joined
 * ChildSourceIds string and into TakeoffInstance objects. Which quantity and unit are used for a
 * child depends on whether it has an InstanceDifference value.
 */
using System.Data;
using Dapper;
using System.Linq;
using Assemble.Common.Core.Extensions;
using Assemble.Common.Data;
using Assemble.Common.Data.Core;
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using NHibernate.Linq;
using OrmCondition = MicroOrm.Dapper.Repositories.SqlGenerator.SqlConditions.Condition;
using Property = Assemble.Domain.Entities.Property;
using System.Security.Cryptography;
using System.Data.SqlClient;

namespace Assemble.Data.Repositories
{
    public partial class TakeoffRepository
    {
        /// <summary>
        /// The projection is deferred, so the nodes are built only when the caller enumerates the
        /// result, and the lambdas read parameters and idProp at that time.
        /// </summary>
        private IEnumerable<TakeoffItem> GetTakeoffItemTree(TreeNodeParameters parameters)
        {
            // A null subTree counts as true and is written back into the caller's parameters
            // object, so later checks on it see true.
            if (parameters.subTree == null) parameters.subTree = true;

            // expandedTypes stays null when expand is null or empty, and IsExpanded tests
            // expandingTypes first, so Any is never called on null.
            var expandingTypes = parameters.expand != null && parameters.expand.Any();
            var expandedTypes = expandingTypes ? parameters.expand.Select(x => Tuple.Create(x.modelVersionId, x.categoryName, x.typeId)) : null;

            // Child nodes under Site or Structure are identified by UniqueId and all other
            // categories by Id, for both ChildSourceIds and each child's Id.
            var idProp = parameters.path.categoryName == "Site" || parameters.path.categoryName == "Structure" ? "UniqueId" : "Id";

            // A negative typeId becomes a null Id, and IsExpanded applies the same mapping, so an
            // expand entry with a null typeId matches such rows.
            return GetTakeoffRows(parameters).Select(row => new TakeoffItem()
            {
                Properties = row.row.Properties,
                TakeoffProperty = row.row[TakeoffPropertyName].Value,
                Id = row.typeId < 0 ? null : row.typeId,
                TreeNodePath = row.path,
                IsExpanded = parameters.subTree != false && expandingTypes && expandedTypes.Any(x => x.Item1 == row.modelVersionId && x.Item2 == row.categoryName && x.Item3 == (row.typeId < 0 ? null : row.typeId)),
                ChildSourceIds = row.children != null ? string.Join(",",
                    row.children.Select(i =>
                    {
                        var modelVersionId = (int?)i["ModelVersionId"].Value;
                        var instanceDifference = i["InstanceDifference"].Value as String;
                        var takeoffQuantity = i["TakeoffQuantityValue"];
                        var primaryQuantity = i["Primary_TakeoffQuantityValue"];
                        var secondaryQuantity = i["Secondary_TakeoffQuantityValue"];
                        var sourceDocumentId = i["SourceDocumentId"];
                        var externalId = i["ExternalId"];
                        // A Handle property, when present, takes precedence over SourceId.
                        var sourceId = i.Properties.Contains("Handle") ? (string)i["Handle"].Value : i["SourceId"].Value;
                        // A child with InstanceDifference "Recurrent" or one starting with "New"
                        // takes its unit from the primary quantity, any other difference from the
                        // secondary quantity, and no difference from TakeoffQuantityValue.
                        var unit = instanceDifference != null
                            ? instanceDifference == "Recurrent" || instanceDifference.StartsWith("New") ? GetTakeoffUnitAbbreviation(primaryQuantity) : GetTakeoffUnitAbbreviation(secondaryQuantity)
                            : GetTakeoffUnitAbbreviation(takeoffQuantity);

                        // Ten colon-separated fields: null Variance and secondary quantity become
                        // empty and a null source document becomes 0, and an eleventh
                        // ":externalId" field is appended only when ExternalId is set.
                        return (string)String.Format("{0}:{1}:{2}:{3}:{4}:{5}:{6}:{7}:{8}:{9}{10}", i[idProp].Value, i[TakeoffPropertyName].Value,
                            instanceDifference != null ? primaryQuantity.Value : takeoffQuantity.Value,
                            unit,
                            instanceDifference ?? "NA", i["Variance"].Value ?? "", secondaryQuantity.Value ?? "",
                            sourceId, modelVersionId,
                            sourceDocumentId.Value ?? 0,
                            (externalId.Value != null ? ":" : "") + (externalId.Value ?? ""));
                    })) : null,
                Children = row.children != null ? row.children.Select(m =>
                    new TakeoffInstance()
                    {
                        DocumentObject = m["DocumentObject"].Value,
                        Id = m[idProp].Value,
                        TakeoffQuantityValue = m.Properties.Contains("InstanceDifference") ? (m["InstanceDifference"].Value as String) != null ? m["Primary_TakeoffQuantityValue"].Value : m["TakeoffQuantityValue"].Value : m["TakeoffQuantityValue"].Value,
                        TakeoffQuantityUnit = m.Properties.Contains("InstanceDifference") ? GetTakeoffUnitAbbreviation(m["Primary_TakeoffQuantityValue"]) : GetTakeoffUnitAbbreviation(m["TakeoffQuantityValue"]),
                        ModelVersionId = (int?)m["ModelVersionId"].Value,
                        SourceDocumentId = (int?)m[SourceDocumentId].Value,
                        InstanceDifference = m.Properties.Contains("InstanceDifference") ? m["InstanceDifference"].Value as String ?? "NA" : "NA",
                        Variance = m["Variance"].Value ?? "",
                        Secondary_TakeoffQuantityValue = m["Secondary_TakeoffQuantityValue"].Value ?? "",
                        ProjectId = (int?)m[ProjectIdName].Value,
                        SourceId = m.Properties.Contains("Handle") ? m["Handle"].Value as string : m["SourceId"].Value,
                        Document = m["Instance_Document"].Value,
                        ExternalId = m["ExternalId"].Value
                    }

                ) : null
            });
        }
    }
}
