using Assemble.Domain.BusinessObjects.Categorization;
using Assemble.Domain.Entities;
using Assemble.Domain.Persistence;

using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace Assemble.Domain.Interfaces
{
    /// <summary>
    /// Functionalitiy that describes the physical, that is to say, relational database representation
    /// of the <see cref="AssembleObject"/>.
    /// <para>Caller is required to <b>first</b> invoke the following services in order.</para>
    /// <list type="bullet">
    /// <item><see cref="CreateEmptyModelVersionSchemaAsync"/></item>
    /// <item><see cref="AddMandatoryProperties"/></item>
    /// <item><see cref="Store"/></item></list>
    /// <para>Call to other services may result in incomplete representation of <see cref="AssembleObject"/> or
    /// may throw an exception.</para>
    /// </summary>
    public interface IAssembleObjectPersistence
    {
        /// <summary>
        /// Must invoke this service <b>first</b>, before any of the other services in this interface,
        /// otherwise an exception will be thrown.
        /// <para>Model version properties could be non-empty list, presumably if this service is being means as
        /// an <see cref="ScopeOfPropertyUpdate.FullRewrite"/>, but run/schema execution will eventually terminate
        /// in a <see cref="ModelVersionPropertyException"/> anyway.</para>
        /// </summary>
        /// <param name="cancellationToken">Cancel DDL execution or carry-forward command timeout.</param>
        Task CreateEmptyModelVersionSchemaAsync(
            ModelVersion modelVersion,
            Entities.PropertyCollection modelVersionProperties,
            IEnumerable<AssembleProperty> assembleProperties,
            CancellationToken cancellationToken);

        /// <summary>
        /// Mandatory <see cref="PropertyCollectionValue{T}.PropertySource"/>.<see cref="Taxonomy.Enumeration.Id"/>s
        /// in <see cref="PropertyCollectionValue{T}.Value"/> are manually persisted to the
        /// <c>objects</c> table in the <see cref="IDataAccessLayerProvider.Initialize"/> schema
        /// whereas the others are persisted in the <c>attributes</c> table.
        /// Must invoke this service <b>second</b>, after
        /// <see cref="CreateEmptyModelVersionSchemaAsync"/>
        /// but <b>before</b><br/>
        /// <see cref="Store"/>, otherwise mandatory columns
        /// nor <see cref="DataTreeProperty"/> columns will <b>not</b> be populated.
        /// Adds the following to <paramref name="properties"/>.
        /// <list type="bullet">
        /// <item>Diagram View "ID" to persist SQL IDENTITY from source system</item>
        /// <item>Grid ID to uniquely identify <see cref="AssembleObject"/> within grid</item>
        /// <item>Data Tree properties.</item>
        /// </list>
        /// Not adding <paramref name="properties"/> regarding <c>[TYPE]</c> and <c>[INSTANCE]</c>
        /// <see cref="IDataAccessLayerColumn"/>s
        /// because:
        /// <list type="number">
        /// <item><c>[TYPE]</c> is populated with the value from
        /// <see cref="BusinessObjects.AssembleObject.UniqueIdAcrossAllCategories"/> as its value
        /// let it continue to be defaulted to that value.</item>
        /// <item><c>[INSTAENCE]</c> is populated with the value from
        /// <see cref="BusinessObjects.AssembleObject.ModelSourceId"/> as its value
        /// let it continue to be defaulted to that value.</item>
        /// </list>
        /// </summary>
        void AddMandatoryProperties(Entities.PropertyCollection properties);

        /// <summary>
        /// Takes the supplied <see cref="AssembleObject"/>s and persists them to each and
        /// respective category in <see cref="Site.AssembleObjectPhysicalPersistence"/>.
        /// Must be invoked <b>third</b>, after
        /// <see cref="CreateEmptyModelVersionSchemaAsync"/>
        /// , otherwise exception will be thrown as <see cref="Entities.ModelCategory.PhysicalTable"/> has not been
        /// previously populated.
        /// </summary>
        /// <param name="inventory"></param>
        /// <param name="modelVersion"></param>
        /// <param name="assembleProperties"></param>
        /// <param name="conserveMemory">Ifinvoked imperatively from the framework user,
        /// consider passing a value of <b>true</b> in order to presist and release as you go,
        /// a particular instance is inserted into the graph, if any,
        /// after which point its <see cref="TableBase.Properties"/> are
        /// reset from <b>within</b> the framework,
        /// after which the following are invoked, e.g.
        /// <b>CALL</b><br/>
        /// <see cref="UpdatePropertiesOfPersistedObjectsAsync"/><br/>
        /// <b>CALL</b><br/>
        /// <see cref="DataAccessLayerExtensions.UpdateCreatedBy"/>
        /// and/or
        /// <see cref="DataAccessLayerExtensions.UpdateModifiedBy"/>
        /// <b>CALL</b><br/>
        /// <see cref="DataAccessLayerExtensions.UpdateWorldBoundingBoxCenter"/>.
        /// </param>
        void Store(
            IEnumerable<AssembleObject> inventory,
            ModelVersion modelVersion,
            IEnumerable<SqlColumnInformation> assembleProperties,
            bool conserveMemory = false);
    }
}
