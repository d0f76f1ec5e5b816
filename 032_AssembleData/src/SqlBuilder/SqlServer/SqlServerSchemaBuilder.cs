/*
 * Produces one T-SQL batch that empties and removes a schema. Foreign keys are dropped first, then
 * views, tables and sequences, and finally the schema itself if it still exists. Each step runs
 * only if objects of that kind exist. It concatenates one DROP statement per object, ordered by
 * name, into @SqlStatement and runs them together with sp_executesql.
 */
namespace Assemble.Data.SqlBuilder.SqlServer
{
    internal class SqlServerSchemaBuilder : SchemaBuilder
    {
        public override string DropSchema(string schema)
        {
            // {0} sits inside string literals and bracketed names in dynamic SQL, so its single
            // quotes are doubled. {1} sits only inside brackets in DROP SCHEMA, so its closing
            // brackets are doubled instead: a]b gives [a]]b].
            var escapedSchema = schema?.Replace("'", "''");
            return string.Format(@"
DECLARE @SqlStatement NVARCHAR(MAX) = ''
IF EXISTS (SELECT 1 FROM SYS.FOREIGN_KEYS WHERE SCHEMA_ID = SCHEMA_ID('{0}'))
BEGIN
    SET @SqlStatement = '';
    SELECT @SqlStatement = @SqlStatement + 'ALTER TABLE [{0}].[' + T.NAME + '] DROP CONSTRAINT [' + FK.NAME + '];' + CHAR(13)
    FROM SYS.FOREIGN_KEYS FK
    INNER JOIN SYS.TABLES T ON (FK.PARENT_OBJECT_ID = T.OBJECT_ID)
    WHERE FK.SCHEMA_ID = SCHEMA_ID('{0}')
    ORDER BY T.NAME, FK.NAME;
    EXEC sp_executesql @SqlStatement;
END


IF EXISTS (SELECT 1 FROM SYS.VIEWS WHERE SCHEMA_ID = SCHEMA_ID('{0}'))
BEGIN
    SET @SqlStatement = '';
    SELECT @SqlStatement = @SqlStatement + 'DROP VIEW [{0}].[' + NAME + '];' + CHAR(13)
    FROM SYS.VIEWS
    WHERE SCHEMA_ID = SCHEMA_ID('{0}')
    ORDER BY NAME;
    EXEC sp_executesql @SqlStatement;
END


IF EXISTS (SELECT 1 FROM SYS.TABLES WHERE SCHEMA_ID = SCHEMA_ID('{0}'))
BEGIN
    SET @SqlStatement = '';
    SELECT @SqlStatement = @SqlStatement + 'DROP TABLE [{0}].[' + NAME + '];' + CHAR(13)
    FROM SYS.TABLES
    WHERE SCHEMA_ID = SCHEMA_ID('{0}')
    ORDER BY NAME;
    EXEC sp_executesql @SqlStatement;
END


IF EXISTS (SELECT 1 FROM SYS.SEQUENCES WHERE SCHEMA_ID = SCHEMA_ID('{0}'))
BEGIN
    SET @SqlStatement = '';
    SELECT @SqlStatement = @SqlStatement + 'DROP SEQUENCE [{0}].[' + NAME + '];' + CHAR(13)
    FROM SYS.SEQUENCES
    WHERE SCHEMA_ID = SCHEMA_ID('{0}')
    ORDER BY NAME;
    EXEC sp_executesql @SqlStatement;
END


IF SCHEMA_ID('{0}') IS NOT NULL
BEGIN
    DROP SCHEMA [{1}]
END", escapedSchema, schema?.Replace("]", "]]"));
        }
    }
}
