/*
 * Abstract base for schema-level SQL, currently the text to drop a schema, with a factory for SQL
 * Server.
 */
using System;
using Assemble.Data.SqlBuilder.SqlServer;

namespace Assemble.Data.SqlBuilder;

public abstract class SchemaBuilder
{
	public abstract string DropSchema(string schema);

	public static SchemaBuilder Create(DatabaseType type)
	{
		if (type == DatabaseType.SqlServer)
		{
			return new SqlServerSchemaBuilder();
		}
		throw new NotSupportedException("SchemaBuilder does not support " + Enum.GetName(typeof(DatabaseType), type) + ".");
	}
}
