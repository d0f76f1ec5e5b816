/*
 * Holds the state one rollup pass needs and gives projection helpers that match type rows to their
 * rolled-up child rows. GetChildren filters a row's rollup list by category and version. The
 * Create* methods each wrap their input in an anonymous object that adds a type id, an
 * underscore-joined path or a set of children. CreatePathEntry reads the type id four wrappers
 * deep, and CreateChildrenEntry reads the row five deep, so they must be chained in the order that
 * builds that nesting.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Assemble.Common.Data;
using Assemble.Common.Extensions;
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;
using MicroOrm.Dapper.Repositories.SqlGenerator.Interfaces;

namespace Assemble.Data.Repositories
{
    public partial class TakeoffRepository : ITakeoffRepository, IMergeInstances
    {
        private sealed partial class ChildRollupScope
        {
            internal bool hasInstances;
            internal Dictionary<long?, List<DynamicPropertiesObject>> childrollups;
            internal string typeIdProp;
            internal Func<DynamicPropertiesObject, DynamicPropertiesObject, bool> validVersion;
            internal string parentPath;
            internal Func<DynamicPropertiesObject, IEnumerable<DynamicPropertiesObject>> getChildrenFunc;

            internal IEnumerable<DynamicPropertiesObject> GetChildren(DynamicPropertiesObject typeRow)
            {
                // Callers must handle null here, not an empty sequence.
                if (!hasInstances || childrollups == null)
                    return null;

                // The value is converted to long so it can match the dictionary keys, for example
                // an int 7 becomes 7L.
                long? typeId = typeRow[typeIdProp].Value != null ? Convert.ToInt64(typeRow[typeIdProp].Value) : null;

                // Rows whose type id is null, or has no rollup entry, yield null rather than an
                // empty sequence.
                if (typeId == null || !childrollups.ContainsKey(typeId))
                    return null;

                var categoryName = (string)typeRow["CategoryName"].Value;

                // The marker "<MultipleValues>" skips the category filter, so children of any
                // category pass as long as the version check holds.
                if (categoryName != "<MultipleValues>")
                    return childrollups[typeId].Where(x => x["CategoryName"].Value == categoryName && validVersion(typeRow, x));

                return childrollups[typeId].Where(x => validVersion(typeRow, x));
            }

            internal dynamic CreateTypedRow(DynamicPropertiesObject row)
            {
                return new
                {
                    row,
                    typeId = Convert.ToInt64(row[typeIdProp].Value)
                };
            }

            internal dynamic CreatePathEntry(dynamic x)
            {
                return new
                {
                    x,
                    path = parentPath == null ? x.x.x.x.typeId.ToString() : parentPath + "_" + x.x.x.x.typeId
                };
            }

            internal dynamic CreateChildrenEntry(dynamic x)
            {
                return new
                {
                    x,
                    children = getChildrenFunc((DynamicPropertiesObject)x.x.x.x.x.row)
                };
            }
        }
    }
}
