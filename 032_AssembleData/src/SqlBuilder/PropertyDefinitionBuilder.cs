/*
 * Abstract base for the commands that manage a model version's column catalog and table columns:
 * select, insert, update and remove catalog entries, alter tables, change data types, and check
 * for columns and enum values. Create returns the SQL Server implementation and throws for any
 * other database type.
 */
using System;
using System.Collections.Generic;
using Assemble.Data.SqlBuilder.SqlServer;
using Assemble.Domain.Entities;

namespace Assemble.Data.SqlBuilder;

public abstract class PropertyDefinitionBuilder
{
	public abstract string BuildRemoveFromColumnCatalogCommand(ModelVersion modelVersion);

	public abstract string BuildInsertIntoColumnCatalogCommand(ModelVersion modelVersion, bool dataTypeDefinitionExists);

	public abstract string BuildUpdateColumnCatalogCommand(ModelVersion modelVersion, UpdatePropertyData updatePropertyData);

	/// <summary>
	/// Takes the added and the deleted properties together, and returns all the resulting
	/// alter-table commands as one string.
	/// </summary>
	public abstract string BuildAlterTableCommands(ModelVersion modelVersion, IEnumerable<PropertyMetadata> addedProperties, IEnumerable<PropertyMetadata> deletedProperties);

	/// <summary>
	/// Returns three separate command strings as a named tuple, so the caller can run the
	/// alter-table expression, the data type definition and the enum sequence generation
	/// separately.
	/// </summary>
	public abstract (string AlterTableExpression, string DataTypeDefinitionCommand, string EnumSequenceGenerationCommand) BuildUpdateDataTypeCommand(ModelVersion modelVersion, UpdatePropertyData updatePropertyData);

	public abstract string BuildSelectFromColumnCatalogCommand(ModelVersion modelVersion);

	public abstract string BuildCheckColumnExistsCommand(ModelVersion modelVersion, string columnName);

	public abstract string BuildHasEnumValueCommand(ModelVersion modelVersion, UpdatePropertyData updatePropertyData);

	public static PropertyDefinitionBuilder Create(DatabaseType type)
	{
		if (type == DatabaseType.SqlServer)
		{
			return new SqlServerPropertyDefinitionBuilder();
		}
		throw new NotSupportedException("PropertyDefinitionBuilder does not support " + Enum.GetName(typeof(DatabaseType), type) + ".");
	}
}
