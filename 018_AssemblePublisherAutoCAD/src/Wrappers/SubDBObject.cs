/*
 * Pairs an AutoCAD object with a name prefix so that its parameters can be published beneath a
 * parent type. Parameters re-reads the object's properties on every enumeration and prefixes each
 * name with the prefix and a dot, without standardizing the names.
 */
using Assemble.Dto.Contracts.Interfaces;
using Autodesk.AutoCAD.DatabaseServices;
using Assemble.Domain.Interfaces;

namespace Assemble.Publisher.AutoCAD.Wrappers;

public class SubDBObject : IHasParameters
{
    public string Prefix { get; private set; }
    public DBObject DBObject { get; private set; }

    public BuildingWorks BuildingWorks { get; private set; }

    public SubDBObject(string prefix, DBObject dbObject, BuildingWorks buildingWorks)
    {
        Prefix = prefix;
        DBObject = dbObject;
        BuildingWorks = buildingWorks;
    }

    public IEnumerable<Domain.Interfaces.IParameter> Parameters => WrapperUtilities.GetParameters(DBObject, BuildingWorks, Prefix);
}
