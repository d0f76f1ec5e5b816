/*
 * Builds SQL Server T-SQL command text that keeps a schema's column catalog table and its data
 * table in step with model property changes. Each method checks its arguments, appends fragments
 * to a StringBuilder, and returns text rather than running it. Table, column and parameter names
 * are written through the one shared SqlServerFragmentBuilder. Most commands carry named
 * parameters (@ColumnName, @PropertyNames, @DataTable, @Property, @Constraint, @RemovedEnumValues)
 * that the caller must bind when it executes them. BuildUpdateDataTypeCommand also returns the
 * data table name and constraint name beside its script.
 */
using Assemble.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Assemble.Data.SqlBuilder.SqlServer
{
    internal class SqlServerPropertyDefinitionBuilder : PropertyDefinitionBuilder
    {
        /// <summary>
        /// A single instance serves every method, so all name quoting and catalog or data table
        /// naming comes from it.
        /// </summary>
        private readonly SqlServerFragmentBuilder _fragmentBuilder = new SqlServerFragmentBuilder();

        /// <summary>
        /// BuildInsertIntoColumnCatalogCommand builds both the column list and the VALUES parameter
        /// list from this list, so the two always line up one to one. Reordering or adding an entry
        /// changes both together.
        /// </summary>
        private List<string> ColumnCatalogTableInsertColumns = new List<string> { "ColumnName", "TableName", "DataType", "Display", "PropertyName", "IsUnique" };
        /// <summary>
        /// This optional catalog column is added to an insert only when the caller reports that it
        /// exists.
        /// </summary>
        private static readonly string[] ColumnDataTypeDefinition = { "DataTypeDefinition" };
        private static readonly string updateColumnNotNull = " IF 1 = (SELECT is_nullable FROM sys.columns WHERE object_id = object_id(@DataTable) AND name = @Property AND NOT EXISTS (SELECT * FROM sys.indexes where name = @Constraint)) \r\n\t\t\t\t\tBEGIN \r\n\t\t\t\t\t\tdeclare @dataType nvarchar(50)\r\n\t\t\t\t\t\tdeclare @length int\r\n\t\t\t\t\t\tSELECT @dataType = TYPE_NAME(user_type_id), @length = max_length FROM sys.columns WHERE object_id = object_id(@DataTable)  AND name = @Property\r\n\t\t\t\t\t\tif CHARINDEX('varchar', @dataType) > 0   \r\n\t\t\t\t\t\t\tbegin\r\n\t\t\t\t\t\t\t\tdeclare @lengthValue nvarchar(50)\r\n\t\t\t\t\t\t\t\tIF @length < 0\r\n\t\t\t\t\t\t\t\tbegin\r\n\t\t\t\t\t\t\t\t\tSET @lengthValue = 'max'\r\n\t\t\t\t\t\t\t\tend\r\n\t\t\t\t\t\t\t\tELSE\r\n\t\t\t\t\t\t\t\t\tSET @lengthValue = CONVERT(varchar(50), @length/2)\r\n\t\t\t\t\t\t\t\tSET @dataType = @dataType + '(' + @lengthValue + ')'\r\n\t\t\t\t\t\t\tend \r\n\t\t\t\t\t\t\tif CHARINDEX('max', @dataType) = 0\r\n\t\t\t\t\t\t\tbegin\r\n\t\t\t\t\t\t\t\tdeclare @alterTable nvarchar(max)\r\n\t\t\t\t\t\t\t\tSET @alterTable = 'ALTER TABLE ' + @DataTable + ' ALTER COLUMN [' + @Property + '] ' + @dataType + ' not null'\r\n\t\t\t\t\t\t\t\tEXEC(@alterTable) \r\n\t\t\t\t\t\t\tend \r\n\t\t\t\t\tEND ";
        /// <summary>
        /// Rebuilds the column's type the same way as the not null script, then alters it to null
        /// unconditionally. There is no nullability or index check here, and no exclusion for max
        /// types.
        /// </summary>
        private static readonly string updateColumnNull = "\r\n\t\t\t\t\t\tdeclare @dataType nvarchar(50)\r\n\t\t\t\t\t\tdeclare @length int\r\n\t\t\t\t\t\tSELECT @dataType = TYPE_NAME(user_type_id), @length = max_length FROM sys.columns WHERE object_id = object_id(@DataTable)  AND name = @Property\r\n\t\t\t\t\t\tif CHARINDEX('varchar', @dataType) > 0   \r\n\t\t\t\t\t\t\tbegin\r\n\t\t\t\t\t\t\t\tdeclare @lengthValue nvarchar(50)\r\n\t\t\t\t\t\t\t\tIF @length < 0\r\n\t\t\t\t\t\t\t\tbegin\r\n\t\t\t\t\t\t\t\t\tSET @lengthValue = 'max'\r\n\t\t\t\t\t\t\t\tend\r\n\t\t\t\t\t\t\t\tELSE\r\n\t\t\t\t\t\t\t\t\tSET @lengthValue = CONVERT(varchar(50), @length/2)\r\n\t\t\t\t\t\t\t\tSET @dataType = @dataType + '(' + @lengthValue + ')'\r\n\t\t\t\t\t\t\tend \r\n\t\t\t\t\t\tbegin\r\n\t\t\t\t\t\t\tdeclare @alterTable nvarchar(max)\r\n\t\t\t\t\t\t\tSET @alterTable = 'ALTER TABLE ' + @DataTable + ' ALTER COLUMN [' + @Property + '] ' + @dataType + ' null'\r\n\t\t\t\t\t\t\tEXEC(@alterTable) \r\n\t\t\t\t\t\tend ";

        public override string BuildInsertIntoColumnCatalogCommand(ModelVersion modelVersion, bool dataTypeDefinitionExists)
        {
            if (modelVersion is null)
            {
                throw new ArgumentNullException(nameof(modelVersion));
            }

            var buffer = new StringBuilder();

            buffer.Append("INSERT INTO ");
            this._fragmentBuilder.AppendColumnCatalogTableName(modelVersion, buffer);

            buffer.Append(" (");
            var columns = this.ColumnCatalogTableInsertColumns;

            this._fragmentBuilder.AppendColumnNameList(columns, ",", false, buffer);

            // The extra column follows the fixed ones. The matching parameter is added under the
            // same condition, so column and value counts stay equal.
            if (dataTypeDefinitionExists)
            {
                this._fragmentBuilder.AppendColumnNameList(ColumnDataTypeDefinition, ",", true, buffer);
            }

            buffer.Append(") VALUES(");
            this._fragmentBuilder.AppendParameterNameList(this.ColumnCatalogTableInsertColumns, ",", false, buffer);
            if (dataTypeDefinitionExists)
            {
                this._fragmentBuilder.AppendParameterNameList(ColumnDataTypeDefinition, ",", true, buffer);
            }


            buffer.Append(")");

            return buffer.ToString();
        }

        public override string BuildUpdateColumnCatalogCommand(ModelVersion modelVersion, UpdatePropertyData updatePropertyData)
        {
            if (modelVersion is null)
            {
                throw new ArgumentNullException(nameof(modelVersion));
            }

            var buffer = new StringBuilder();

            buffer.Append("UPDATE ");
            this._fragmentBuilder.AppendColumnCatalogTableName(modelVersion, buffer);

            buffer.Append(" SET ");
            
            // Each flag set in ColumnsToUpdate becomes one column assignment in the SET list.
            var columns = updatePropertyData.ColumnsToUpdate.FlagsToList();
            this._fragmentBuilder.AppendColumnNameWithData(columns, ",", false, buffer);
            // OUTPUT inserted.* returns the updated catalog rows to the caller. In T-SQL it must
            // come between SET and WHERE.
            buffer.Append(@" OUTPUT inserted.* ");
            buffer.AppendFormat(@" WHERE [ColumnName] = @ColumnName ");

            return buffer.ToString();
        }


        public override string BuildRemoveFromColumnCatalogCommand(ModelVersion modelVersion)
        {
            if (modelVersion is null)
            {
                throw new ArgumentNullException(nameof(modelVersion));
            }

            var buffer = new StringBuilder();

            buffer.Append("DELETE FROM ");
            this._fragmentBuilder.AppendColumnCatalogTableName(modelVersion, buffer);

            // T-SQL does not accept a bare parameter after IN, so the data access layer that runs
            // this command must expand @PropertyNames into a list of values.
            buffer.AppendLine(" WHERE [PropertyName] IN @PropertyNames");
            buffer.AppendLine();

            return buffer.ToString();
        }



        public override string BuildAlterTableCommands(ModelVersion modelVersion, IEnumerable<PropertyMetadata> addedProperties, IEnumerable<PropertyMetadata> removedProperties)
        {
            if (modelVersion is null)
            {
                throw new ArgumentNullException(nameof(modelVersion));
            }

            if (addedProperties is null)
            {
                throw new ArgumentNullException(nameof(addedProperties));
            }

            if (removedProperties is null)
            {
                throw new ArgumentNullException(nameof(removedProperties));
            }

            // The inputs are turned into lists because each one is enumerated several times below,
            // through Any and the loops.
            var added = addedProperties.ToList();
            var removed = removedProperties.ToList();

            var buffer = new StringBuilder();

            if (removed.Any())
            {
                // Before the columns are dropped, this loop removes every unique constraint on
                // them in the schema's Data table. Each pass finds one constraint and drops it,
                // and the loop stops when a pass finds none. Single quotes in the schema and
                // column names are doubled so they stay inside their string literals.
                buffer.Append($@"
DECLARE @sql nvarchar(max)
WHILE 1=1
BEGIN
	SELECT TOP 1 @sql=N'ALTER TABLE ['+sch.name+N'].['+tbl.name+N'] DROP CONSTRAINT ['+idx.name+N']'
	FROM sys.indexes idx
		INNER JOIN sys.tables tbl ON idx.object_id = tbl.object_id
		INNER JOIN sys.schemas sch ON tbl.schema_id = sch.schema_id 
		INNER JOIN sys.index_columns idxCol ON idx.index_id = idxCol.index_id and idxCol.object_id = tbl.object_id
		INNER JOIN sys.columns col ON idxCol.column_id = col.column_id and col.object_id = tbl.object_id
	WHERE idx.type <> 0
	  AND idx.is_unique_constraint = 1
	  AND sch.name = '{modelVersion.SchemaName?.Replace("'", "''")}' 
	  AND tbl.name = 'Data'
	  AND col.name IN ({string.Join(",", removed.Select(p => "'" + p.ColumnName?.Replace("'", "''") + "'"))})
	IF @@ROWCOUNT = 0 BREAK
	EXEC(@sql)
END");
                buffer.AppendLine();
                // GO is a batch separator understood by client tools, not a T-SQL statement. The
                // caller must split on it before executing.
                buffer.AppendLine("GO");
            }

            buffer.Append("ALTER TABLE ");
            this._fragmentBuilder.AppendDataTableName(modelVersion, buffer);

            if (added.Any())
            {
                // Despite its name, this flag is false only before the first column, so a comma is
                // written from the second column onward. For columns A and B the output is "ADD
                // [A] type NULL,[B] type NULL".
                var first = false;
                buffer.Append(" ADD ");
                foreach (var property in added)
                {
                    if (first)
                    {
                        buffer.Append(',');
                    }

                    first = true;

                    this._fragmentBuilder.AppendColumnName(property.ColumnName, buffer);
                    // Unique columns are declared NOT NULL; all others are declared NULL.
                    buffer.Append($" {property.DataType}{(property.IsUnique ? " NOT" : string.Empty)} NULL");
                }

                // A second pass appends a separate ALTER TABLE for each unique column. The
                // constraint name is SchemaName_TableName_ColumnName, so schema S, table T and
                // column C give "ADD CONSTRAINT S_T_C UNIQUE(C)".
                foreach (var property in added)
                {
                    if (property.IsUnique)
                    {
                        buffer.Append(" ALTER TABLE ");
                        this._fragmentBuilder.AppendDataTableName(modelVersion, buffer);
                        buffer.AppendFormat(" ADD CONSTRAINT {0}", modelVersion.SchemaName);
                        buffer.AppendFormat("_{0}_", property.TableName);
                        buffer.AppendFormat("{0} UNIQUE({0}) ", property.ColumnName);
                    }
                }
            }

            if (removed.Any())
            {
                // If ADD already used the opening ALTER TABLE, a new ALTER TABLE statement is
                // started. Otherwise DROP COLUMN continues the statement begun above.
                if (added.Any())
                {
                    buffer.Append(" ALTER TABLE ");
                    this._fragmentBuilder.AppendDataTableName(modelVersion, buffer);
                }

                buffer.Append(" DROP COLUMN ");
                this._fragmentBuilder.AppendColumnNameList(removed, ",", false, buffer);
            }

            buffer.AppendLine();

            return buffer.ToString();
        }

        public override (string AlterTableExpression, string DataTypeDefinitionCommand, string EnumSequenceGenerationCommand) BuildUpdateDataTypeCommand(ModelVersion modelVersion, UpdatePropertyData propertyData)
        {
            if (propertyData is null)
            {
                throw new ArgumentNullException(nameof(propertyData));
            }

            var buffer = new StringBuilder();

            // The type change uses ALTER COLUMN with only the new type and no nullability clause.
            if (propertyData.ColumnsToUpdate.HasFlagFast(BucketObjectUpdateableColumns.DataType))
            {
                buffer.Append(" ALTER TABLE ");
                this._fragmentBuilder.AppendDataTableName(modelVersion, buffer);

                buffer.Append(" ALTER COLUMN ");
                this._fragmentBuilder.AppendColumnName(propertyData.Metadata.ColumnName, buffer);
                buffer.Append($" {propertyData.Metadata.DataType} ");
                buffer.AppendLine();
            }
            // The constraint name is SchemaName_Data_ColumnName, so schema S and column C give
            // S_Data_C. It is also returned as the third tuple value.
            var constraint = modelVersion.SchemaName + "_Data_" + propertyData.Metadata.ColumnName;
            if (propertyData.ColumnsToUpdate.HasFlagFast(BucketObjectUpdateableColumns.IsUnique))
            {
                // When a column becomes unique, the column is first made not null through the
                // script above. The unique constraint is then added only if no index with that
                // name exists yet.
                if (propertyData.Metadata.IsUnique)
                {
                    buffer.Append(updateColumnNotNull);
                    buffer.Append(" IF NOT EXISTS(SELECT * FROM sys.indexes where name = @Constraint)");
                    buffer.Append(" BEGIN ALTER TABLE ");
                    this._fragmentBuilder.AppendDataTableName(modelVersion, buffer);
                    buffer.Append($" ADD CONSTRAINT {constraint} UNIQUE({propertyData.Metadata.ColumnName}) END ");
                }
                else
                {
                    // When a column stops being unique, the constraint is removed first if it
                    // exists, and only then is the column altered back to null.
                    buffer.Append(" IF EXISTS(SELECT * FROM sys.indexes where name = @Constraint)");
                    buffer.Append(" BEGIN ALTER TABLE ");
                    this._fragmentBuilder.AppendDataTableName(modelVersion, buffer);
                    buffer.Append($" DROP {constraint} END ");
                    buffer.Append(updateColumnNull);
                }
                
            }
       
            // The second value is the bracketed data table name "[Schema].[Data]", built directly
            // rather than through the fragment builder.
            return (buffer.ToString(), "[" + modelVersion.SchemaName + "].[Data]", constraint);
        }

        public override string BuildSelectFromColumnCatalogCommand(ModelVersion modelVersion)
        {
            if (modelVersion is null)
            {
                throw new ArgumentNullException(nameof(modelVersion));
            }

            var buffer = new StringBuilder();

            buffer.Append("SELECT * FROM ");
            this._fragmentBuilder.AppendColumnCatalogTableName(modelVersion, buffer);

            // @PropertyNames needs the same list expansion as in the delete command.
            buffer.AppendLine(" WHERE [PropertyName] IN @PropertyNames");
            return buffer.ToString();
        }

        public override string BuildCheckColumnExistsCommand(ModelVersion modelVersion, string columnName)
        {
            if (modelVersion is null)
            {
                throw new ArgumentNullException(nameof(modelVersion));
            }

            // Returns 1 if the schema's ColumnCatalog table has a column with the given name,
            // otherwise 0. Single quotes in both values are doubled.
            var sql = $@"SELECT CASE WHEN EXISTS (
              SELECT 1
              FROM SYS.COLUMNS
              WHERE OBJECT_ID = OBJECT_ID('[{modelVersion.SchemaName?.Replace("'", "''")}].[ColumnCatalog]') AND NAME = '{columnName?.Replace("'", "''")}'
            ) THEN 1 ELSE 0 END";

            return sql;
        }

        public override string BuildHasEnumValueCommand(ModelVersion modelVersion, UpdatePropertyData updatePropertyData)
        {
            if (modelVersion is null)
            {
                throw new ArgumentNullException(nameof(modelVersion));
            }

            var buffer = new StringBuilder();

            buffer.Append("SELECT CASE WHEN EXISTS (SELECT 1 FROM ");
            this._fragmentBuilder.AppendDataTableName(modelVersion, buffer);
            // Returns 1 as soon as any data row still holds one of the values in
            // @RemovedEnumValues. The caller binds that parameter as a list.
            buffer.AppendLine($" WHERE [{updatePropertyData.Metadata.ColumnName}] IN @RemovedEnumValues) THEN 1 ELSE 0 END");
            return buffer.ToString();
        }
    }
}
