using Assemble.Publisher.AutoCAD.Wrappers.CategoryCreation;
using Assemble.Publisher.AutoCAD.Wrappers.ParameterCreation;
using Assemble.Publisher.AutoCAD.Wrappers.TypeCreation;
using Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    /// <summary>
    /// Handler for AutoCAD entities
    /// </summary>
    public class BuildingWorks
    {
        /// <summary>
        /// Handler object to create parameters
        /// </summary>
        public IParameterCreator ParameterBuilder { get; protected set; }

        /// <summary>
        /// Handler object to create categories
        /// </summary>
        public ICategoryCreator CategoryBuilder { get; protected set; }

        /// <summary>
        /// Handler object to create types
        /// </summary>
        public ITypeCreator TypeBuilder { get; protected set; }
        /// <summary>
        /// Handler object to create units.
        /// </summary>
        public IUnitCreator UnitBuilder { get; protected set; }


        /// <summary>
        /// Instantiate a new building works object
        /// </summary>
        public BuildingWorks(IParameterCreator parameterBuilder, ICategoryCreator categoryBuilder,
            ITypeCreator typeBuilder, IUnitCreator unitBuilder)
        {
            ParameterBuilder = parameterBuilder;
            CategoryBuilder = categoryBuilder;
            TypeBuilder = typeBuilder;
            UnitBuilder = unitBuilder;
        }
        /// <summary>
        /// Leaves every creator null; a subclass is expected to assign them through the protected
        /// setters.
        /// </summary>
        public BuildingWorks()
        {

        }
    }
}
