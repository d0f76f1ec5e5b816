/*
 * Bundles the four creator services for parameters, categories, types and units that wrappers
 * share.
 */
using Assemble.Publisher.AutoCAD.Wrappers.CategoryCreation;
using Assemble.Publisher.AutoCAD.Wrappers.ParameterCreation;
using Assemble.Publisher.AutoCAD.Wrappers.TypeCreation;
using Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;

namespace Assemble.Publisher.AutoCAD.Wrappers;

public class BuildingWorks
{
    public IParameterCreator ParameterBuilder { get; protected set; }
    public ICategoryCreator CategoryBuilder { get; protected set; }
    public ITypeCreator TypeBuilder { get; protected set; }
    public IUnitCreator UnitBuilder { get; protected set; }

    public BuildingWorks(IParameterCreator parameterBuilder, ICategoryCreator categoryBuilder, ITypeCreator typeBuilder, IUnitCreator unitBuilder)
    {
        ParameterBuilder = parameterBuilder;
        CategoryBuilder = categoryBuilder;
        TypeBuilder = typeBuilder;
        UnitBuilder = unitBuilder;
    }

    /// <summary>
    /// Leaves all four creators null; the protected setters let a subclass assign them afterwards.
    /// </summary>
    public BuildingWorks()
    { }
}
