/*
 * Gathers parameters from objects linked to a DBObject through named ObjectId properties. For each
 * field name, WrapperUtilities.GetSubObject resolves a sub-object, using LoadObject to open ids.
 * Null results are skipped, and the remaining parameters are flattened in field order.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Assemble.Domain.Interfaces;
using Autodesk.AutoCAD.DatabaseServices;
using Assemble.Dto.Contracts.Interfaces;
using NLog;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    public class AcadLinkedObjectParameters : IHasParameters
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public AcadLinkedObjectParameters(DBObject dbObject, BuildingWorks buildingWorks, params string[] objectIdFields)
        {
            // With params, a call that passes no field names gets an empty array and lands here.
            if (!objectIdFields.Any())
            {
                throw new ArgumentException("Must provide property names to get linked object properties");
            }

            // The second argument removes every "Id" in the name, so "ParentId" becomes "Parent".
            Parameters = new List<IParameter>(objectIdFields.Select(name => WrapperUtilities.GetSubObject(dbObject, name, name.Replace("Id", string.Empty), buildingWorks, LoadObject))
                                              .Where(sub => sub != null)
                                              .SelectMany(provider => provider.Parameters));
        }

        public IEnumerable<IParameter> Parameters { get; }

        private DBObject LoadObject(ObjectId objectId)
        {
            try
            {
                // The object is opened for read inside a wrapper transaction that is disposed when
                // the method returns.
                using (var transaction = new AcadTransactionWrapper(objectId))
                {
                    return transaction.Transaction.GetObject(objectId, OpenMode.ForRead);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged as an error with its message and stack trace, and null is
                // returned instead of rethrowing.
                Logger.Error("An error occured with AutoCadDocument.LoadObject. \n{0}, \n{1}", ex.Message, ex.StackTrace);
                return null;
            }
        }
    }
}
