/*
 * Fills in a takeoff edit's title, identifier and display identifier from its takeoff, picking the
 * title source by the edit query's combination. When there are several queries or the query isn't
 * single, it records the instance count instead.
 */
using Assemble.Domain.Entities.Takeoff;
using FenleNo.Interfaces;
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Assemble.Common.Core;
using Assemble.Domain.Entities;
using System.Linq;
using Assemble.Data.Readers;
using Assemble.Dto.Contracts.Core;

namespace FenleNo.Core
{
    public partial class MutableTakeoffPropertyService : DataService<MutableTakeoffProperty>, IMutableTakeoffPropertyService
    {
        private void ApplyTitleLogic(TakeoffEdit edit, Dictionary<ModelVersion, EditQuery> queries, ITakeoff takeoff)
        {
            // The per-combination branch runs only for one model version whose query is single;
            // every other shape falls through to the instance count.
            if (1 == queries.Count && queries.First().Value.IsSingle)
            {
                var first = queries.First();
                var query = first.Value;
                var version = first.Key;

                switch (query.EditCombination)
                {
                    case EditCombination.Specification:
                        // The title is the value half of the last field/value pair the first child
                        // query groups by: for pairs (A, x) then (B, y), it is y.
                        var lastGroup = query.ChildQueries.First().GroupSpecification.GroupByFieldsAndValues.Last();
                        edit.Title = lastGroup.Item2;
                        edit.SourceSpecificDisplayId = takeoff.SourceSpecificDisplayId;
                        // Id is set and registered for the version only when Count exists and
                        // converts to 1; a count of 3 leaves Id unset.
                        if (takeoff["Count"] is { } && Convert.ToInt32(takeoff["Count"].Value) == 1)
                        {
                            edit.Id = takeoff["InstanceId"].Value;
                            AddInstanceId(version, edit);
                        }
                        break;

                    case EditCombination.Instance:
                        edit.Title = takeoff.CategoryFamilyType;
                        edit.SourceSpecificDisplayId = takeoff.SourceSpecificDisplayId;
                        if (takeoff["Count"] is { } && Convert.ToInt32(takeoff["Count"].Value) == 1)
                        {
                            edit.Id = takeoff["InstanceId"].Value;
                            AddInstanceId(version, edit);
                        }
                        break;

                    case EditCombination.NotSpecification:
                        edit.Title = takeoff.CategoryFamilyType;
                        // Unlike the two cases above, Id is read from InstanceId here without
                        // checking Count.
                        edit.Id = takeoff["InstanceId"].Value;
                        edit.SourceSpecificDisplayId = takeoff.SourceSpecificDisplayId;
                        AddInstanceId(version, edit);
                        break;
                }
            }
            else
            {
                // NumberInstances stays untouched when Count is absent or not a TakeoffQuantity.
                if (takeoff["Count"] is TakeoffQuantity count)
                {
                    edit.NumberInstances = Convert.ToInt32(count.Value);
                }
            }
        }
    }
}
