/*
 * Recognises HydraCad pipe, fitting and head entities by the ObjectName of their COM object and
 * groups all three under one "Pipe" category. Both checks read the COM object through dynamic
 * binding, so no HydraCad types are needed at compile time.
 */
using Assemble.Publisher.AutoCAD.Wrappers;
using Assemble.Publisher.AutoCAD.Wrappers.CategoryCreation;
using Autodesk.AutoCAD.DatabaseServices;
using System.Diagnostics;
using NLog;

namespace Assemble.Publisher.AutoCAD.Publishing.Experimental;

public class HydraCadCategoryBuilder :  ICategoryCreator
{
    /// <summary>
    /// This property is never assigned, so it is always false.
    /// </summary>
    public bool IsTypeSpecific { get; }

    public bool CanCreate(DBObject dbObject)
    {
        try
        {
            dynamic acadObject = dbObject.AcadObject;
            string entityName = acadObject.EntityName as string;
            string objectName = acadObject.ObjectName as string;
            Logger.Debug($"Obj: T={dbObject.GetType().Name} EN={entityName} ON={objectName} H={dbObject.Handle}");
            // Matching is case-insensitive through ToLower. A null ObjectName throws here, lands
            // in the catch and gives false.
            switch (objectName.ToLower())
            {
                case "hydrapipe":
                case "hydrafitting":
                case "hydrahead":
                    return true;
                default:
                    break;
            }
        }
        catch
        {
            // Eat the exception for now - is generally because the Application is not HydraCad 
        }


        return false;
    }

    public AcadCategory Create(DBObject obj, BuildingWorks buildingWorks) =>
        new(GetCategoryName(obj));

    public string GetCategoryName(DBObject dbObject)
    {
        try
        {
            dynamic acadObject = dbObject.AcadObject;
            string objectName = (acadObject.ObjectName as string).ToLower();
            // These three names must match those in CanCreate. A name accepted there but missing
            // here would be labelled with the managed type name instead.
            switch (objectName)
            {
                case "hydrapipe":
                case "hydrafitting":
                case "hydrahead":
                    return "Pipe";
                default:
                    break;
            }
        }
        catch
        {

        }
        return dbObject.GetType().Name;

    }

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
}
