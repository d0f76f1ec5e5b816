/*
 * Abstract base for building insert, update and delete command text for a model version. Create
 * returns the SQL Server subclass and throws NotSupportedException for any other database type.
 */
using System;
using System.Collections.Generic;
using Assemble.Data.SqlBuilder.SqlServer;
using Assemble.Domain.Entities;

namespace Assemble.Data.SqlBuilder;

public abstract class ObjectModificationBuilder
{
	/// <summary>
	/// Returns the command text and fills the out map with property names paired with parameter
	/// names, built while the command is generated. The caller then reads the map back.
	/// </summary>
	public abstract string BuildInsertCommand(ModelVersion modelVersion, IEnumerable<LightweightPropertyMetadata> properties, out Dictionary<string, string> propertyNameToParameterNameMap, bool isSequencing = false);

	public abstract string BuildUpdateCommand(ModelVersion modelVersion, IEnumerable<LightweightPropertyMetadata> properties, bool returnUpdatedIds, bool isChangeSequencing, out Dictionary<string, string> propertyNameToParameterNameMap);

	/// <summary>
	/// The returnDeletedIds flag decides whether the generated command also returns the IDs it
	/// deleted.
	/// </summary>
	public abstract string BuildDeleteCommand(ModelVersion modelVersion, bool returnDeletedIds);

	public static ObjectModificationBuilder Create(DatabaseType type)
	{
		if (type == DatabaseType.SqlServer)
		{
			return new SqlServerObjectModificationBuilder();
		}
		throw new NotSupportedException("ObjectModificationBuilder does not support " + Enum.GetName(typeof(DatabaseType), type) + ".");
	}
}
