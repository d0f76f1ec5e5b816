/*
 * Recognises CADmep+ map containers by reading the object's COM counterpart, and names their
 * category after its Description. CanCreate matches only when the COM ObjectName equals
 * "MapsContainer", and any exception while reaching the COM object makes it return false.
 * GetCategoryName returns null on failure, so Create can build a category with a null name.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using NLog;

namespace Assemble.Publisher.AutoCAD.Wrappers.CategoryCreation
{
    public class CadMepPlusCategoryFactory : ICategoryCreator
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// False, so CategoryBuilder never caches this factory by runtime type; its answer depends
        /// on each object's COM data.
        /// </summary>
        public bool IsTypeSpecific
        {
            get { return false; }
        }

        public bool CanCreate(DBObject dbObject)
        {
            try
            {
                dynamic acadObject = dbObject.AcadObject;
                // The 'as string' gives null for a non-string ObjectName, so the comparison below
                // is false rather than throwing.
                var objectName = acadObject.ObjectName as string;
                return objectName == "MapsContainer";
            }
            catch (Exception)
            {
                return false;
            }
        }

        public AcadCategory Create(DBObject dbObject, BuildingWorks buildingWorks)
        {
            Logger.Info("Found object: CADmep+");
            return new AcadCategory(GetCategoryName(dbObject));
        }

        public string GetCategoryName(DBObject dbObject)
        {
            try
            {
                dynamic acadObject = dbObject.AcadObject;
                var description = acadObject.Description as string;
                return description;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
