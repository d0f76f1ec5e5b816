/*
 * Builds the SQL Server command text for inserting, updating and deleting one object whose columns
 * are split between a data table and a quantity table that share the same PK. Each public builder
 * first sorts the caller's properties with AnalyzeProperties, which also picks out the SourceId,
 * SourceDocumentId, IsType and TypeId columns. It then maps each column to a unique parameter name
 * and assembles a T-SQL batch from fragments produced by a SqlServerFragmentBuilder. Update and
 * delete text keeps a literal {0} placeholder where the filter condition goes. The batches also
 * keep TypePK links between rows in step, pointing instance rows at the PK of the type row that
 * their TypeId names.
 */
#region References

using System;
using System.Collections.Generic;
using System.Linq;
using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;

#endregion

namespace Assemble.Data.SqlBuilder.SqlServer
{
    /// <summary>
    /// Overrides the insert, update and delete builders of ObjectModificationBuilder with T-SQL
    /// that writes the data row first and then mirrors its PK and its type link into the quantity
    /// table.
    /// </summary>
    internal class SqlServerObjectModificationBuilder : ObjectModificationBuilder
    {
        /// <summary>
        /// Shared by every builder here for table names, column and parameter lists and
        /// parameter-name choice. It is created once for each instance.
        /// </summary>
        private readonly SqlServerFragmentBuilder _fragmentBuilder = new SqlServerFragmentBuilder();

        /// <summary>
        /// Returns a single batch that inserts the data row and then the quantity row under the
        /// same PK. If the row is a type, the batch relinks instances to it. The batch ends with a
        /// select of the inserted SourceId. The out map gives, for each column name, the parameter
        /// name the caller must bind. When isSequencing is true, the data row also receives a
        /// BimOsSequenceNumber taken from the schema's ObjectChangeSequence.
        /// </summary>
        public override string BuildInsertCommand(ModelVersion modelVersion, IEnumerable<LightweightPropertyMetadata> properties,
            out Dictionary<string, string> propertyNameToParameterNameMap, bool isSequencing = false)
        {
            if(modelVersion == null)
            {
                throw new ArgumentNullException(nameof(modelVersion));
            }
            if(properties == null)
            {
                throw new ArgumentNullException(nameof(properties));
            }
            List<LightweightPropertyMetadata> dataProperties;
            List<LightweightPropertyMetadata> quantityProperties;
            LightweightPropertyMetadata sourceIdProperty;
            LightweightPropertyMetadata sourceDocumentIdProperty;
            LightweightPropertyMetadata isTypeProperty;
            LightweightPropertyMetadata typeIdProperty;
            // SourceId, IsType and TypeId come back in both lists, so their values are written to
            // both tables. SourceDocumentId comes back only in the data list.
            AnalyzeProperties(modelVersion, properties, out dataProperties, out quantityProperties, out sourceIdProperty, out sourceDocumentIdProperty,
                out isTypeProperty, out typeIdProperty);
            // If SourceId is null then generate it
            bool generateSourceId = (sourceIdProperty == null);
            // These names match the T-SQL variables that the batch declares itself (@insertedids,
            // @pk, @typepk, @insertedSourceId). Parameter names are chosen against this set so a
            // column named, for example, "pk" cannot collide with them.
            var existingParameterNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "insertedids",
                "pk",
                "typepk",
                "insertedSourceId"
            };
            // ToDictionary throws if two data properties share a ColumnName. Columns that appear
            // in both lists, such as SourceId, keep the name chosen here, and the loop below skips
            // them.
            var parameterMap = dataProperties.ToDictionary(x => x.ColumnName, x => _fragmentBuilder.ChooseDataParameterName(x.ColumnName, existingParameterNames));
            foreach(LightweightPropertyMetadata p in quantityProperties)
            {
                if(!parameterMap.ContainsKey(p.ColumnName))
                {
                    parameterMap.Add(p.ColumnName, _fragmentBuilder.ChooseDataParameterName(p.ColumnName, existingParameterNames));
                }
            }
            string dataTableName = _fragmentBuilder.BuildDataTableName(modelVersion);
            // Each list here comes from sorted properties, and the matching parameter list is
            // projected from the same list. As a result, the Nth column always lines up with the
            // Nth parameter.
            string dataColumns = _fragmentBuilder.BuildColumnNameList(dataProperties, ",", true);
            string dataParameters = _fragmentBuilder.BuildParameterNameList(dataProperties.Select(x => parameterMap[x.ColumnName]), ",", true);
            string quantityTableName = _fragmentBuilder.BuildQuantityTableName(modelVersion);
            string quantityColumns = _fragmentBuilder.BuildColumnNameList(quantityProperties, ",", true);
            string quantityParameters = _fragmentBuilder.BuildParameterNameList(quantityProperties.Select(x => parameterMap[x.ColumnName]), ",", true);
            // Each of these fragments starts with a comma, so it can be appended directly after
            // [TypePK] or @typepk. When its feature is off, it adds nothing.
            string generatedSourceIdColumn = (generateSourceId ? ",SourceId" : String.Empty);
            string generatedSourceIdValue = (generateSourceId ? ",NEXT VALUE FOR [" + modelVersion.SchemaName + "].SourceIdSequence" : String.Empty);
            string generatedSourceIdValue2 = (generateSourceId ? ",@insertedSourceId" : String.Empty);
            string isSequencingColumn = (isSequencing ? ",BimOsSequenceNumber" : String.Empty);
            string isSequencingValue = (isSequencing ? ",NEXT VALUE FOR [" + modelVersion.SchemaName + "].[ObjectChangeSequence]" : String.Empty);
            // @typepk is the PK of the type row whose SourceId equals the new row's TypeId. When
            // SourceDocumentId is supplied, the lookup is limited to that document. Without a
            // TypeId, the new row gets a null TypePK.
            string getTypePk;
            if(typeIdProperty == null)
            {
                getTypePk = "declare @typepk int=null";
            }
            else if(sourceDocumentIdProperty == null)
            {
                string typeIdParameterName = parameterMap[typeIdProperty.ColumnName];
                getTypePk = $"declare @typepk int=(select top(1) [PK] from {dataTableName} where [IsType]=1 and [SourceId]=@{typeIdParameterName})";
            }
            else
            {
                string typeIdParameterName = parameterMap[typeIdProperty.ColumnName];
                string sourceDocumentIdParameterName = parameterMap[sourceDocumentIdProperty.ColumnName];
                getTypePk = $"declare @typepk int=(select top(1) [PK] from {dataTableName} where [IsType]=1 and [SourceId]=@{typeIdParameterName} and [SourceDocumentId]=@{sourceDocumentIdParameterName})";
            }
            string insertStatement = $"insert into {dataTableName}";
            // The output clause records the new identity PK and the stored SourceId, including a
            // sequence-generated one, in @insertedids. The quantity insert and the final select
            // read them from there.
            string insertValuesStatement = $"([TypePK]{generatedSourceIdColumn}{dataColumns}{isSequencingColumn}) output inserted.[PK], inserted.[SourceId] into @insertedids ([PK], [SourceId]) values (@typepk{generatedSourceIdValue}{dataParameters}{isSequencingValue})";
            string sql;
            // When IsType is supplied, a row whose IsType parameter is 1 is inserted under an
            // exclusive table lock held for the transaction. Other rows use the plain insert.
            if(isTypeProperty == null)
            {
                sql = insertStatement + " " + insertValuesStatement + ";";
            }
            else
            {
                string isTypeParameterName = parameterMap[isTypeProperty.ColumnName];
                sql = $"if @{isTypeParameterName}=1 begin\r\n    {insertStatement} with (TABLOCKX HOLDLOCK) {insertValuesStatement};\r\nend else begin\r\n    {insertStatement} {insertValuesStatement};\r\nend";
            }
            // Only built when IsType is supplied. If the new row is a type, every data row whose
            // TypeId equals the new row's SourceId (within the same document, when given) gets its
            // TypePK set to the new @pk. The quantity rows with the same PKs are then updated to
            // match.
            string updateTModelAsModelVersion;
            if(isTypeProperty == null)
            {
                updateTModelAsModelVersion = String.Empty;
            }
            else
            {
                string isTypeParameterName = parameterMap[isTypeProperty.ColumnName];
                // This is the new row's own SourceId: the caller's parameter, or the sequence
                // value captured in @insertedSourceId. Instance rows are found through it.
                string typeIdParameterName = (sourceIdProperty == null ? "insertedSourceId" : parameterMap[sourceIdProperty.ColumnName]);
                string typeIdAdditionalCondition;
                if(sourceDocumentIdProperty == null)
                {
                    typeIdAdditionalCondition = String.Empty;
                }
                else
                {
                    string sourceDocumentIdParameterName = parameterMap[sourceDocumentIdProperty.ColumnName];
                    typeIdAdditionalCondition = " and [SourceDocumentId]=@" + sourceDocumentIdParameterName;
                }
                updateTModelAsModelVersion = $"\r\n    if @{isTypeParameterName}=1 begin\r\n        declare @updatedids table([PK] int);\r\n        update {dataTableName} set [TypePK]=@pk output inserted.[PK] into @updatedids where [TypeId]=@{typeIdParameterName}{typeIdAdditionalCondition};\r\n        update {quantityTableName} set [TypePK]=@pk where [PK] in (select [PK] from @updatedids);\r\n    end";
            }
            // The quantity row is inserted with an explicit [PK] equal to @pk, which is why
            // IDENTITY_INSERT is switched on around it. The inner catch switches it off again
            // before rethrowing, so a failed insert does not leave it on for the session. If the
            // data insert produced no row, @pk is null and the whole block is skipped. The batch
            // still selects @insertedSourceId, which is then null.
            string command = $"{getTypePk};\r\ndeclare @insertedids table([PK] int, [SourceId] bigint);\r\n{sql}\r\ndeclare @pk int=(select top(1) [PK] from @insertedids);\r\ndeclare @insertedSourceId bigint=(select top(1) [SourceId] from @insertedids);\r\nif not @pk is null begin\r\n    begin try\r\n        -- tell delta time trigger to not do anything (for this session only)\r\n        SET CONTEXT_INFO 0xdeadbeef;\r\n        begin try\r\n            set IDENTITY_INSERT {quantityTableName} ON;\r\n            insert into {quantityTableName} ([PK],[TypePK]{generatedSourceIdColumn}{quantityColumns}) values (@pk,@typepk{generatedSourceIdValue2}{quantityParameters});\r\n            set IDENTITY_INSERT {quantityTableName} OFF;\r\n        end try\r\n        begin catch\r\n            set IDENTITY_INSERT {quantityTableName} OFF;\r\n            throw;\r\n        end catch;\r\n        {updateTModelAsModelVersion}\r\n        -- re-enable delta time trigger\r\n        SET CONTEXT_INFO 0;\r\n    end try\r\n    begin catch\r\n        -- re-enable delta time trigger\r\n        SET CONTEXT_INFO 0;\r\n        throw;\r\n    end catch;\r\nend\r\nselect @insertedSourceId;\r\n";
            propertyNameToParameterNameMap = parameterMap;
            return command;
        }

        /// <summary>
        /// Returns null when there is nothing to update. Otherwise it returns update text with a
        /// {0} filter placeholder. returnUpdatedIds appends a two-column select of the updated
        /// rows' SourceId and SourceDocumentId. isChangeSequencing sets a new BimOsSequenceNumber
        /// on each updated data row.
        /// </summary>
        public override string BuildUpdateCommand(ModelVersion modelVersion, IEnumerable<LightweightPropertyMetadata> properties, bool returnUpdatedIds, bool isChangeSequencing,
            out Dictionary<string, string> propertyNameToParameterNameMap)
        {
            if(modelVersion == null)
            {
                throw new ArgumentNullException(nameof(modelVersion));
            }
            if(properties == null)
            {
                throw new ArgumentNullException(nameof(properties));
            }
            List<LightweightPropertyMetadata> dataProperties;
            List<LightweightPropertyMetadata> quantityProperties;
            LightweightPropertyMetadata sourceIdProperty;
            LightweightPropertyMetadata sourceDocumentIdProperty;
            LightweightPropertyMetadata isTypeProperty;
            LightweightPropertyMetadata typeIdProperty;
            AnalyzeProperties(modelVersion, properties, out dataProperties, out quantityProperties, out sourceIdProperty,
                out sourceDocumentIdProperty, out isTypeProperty, out typeIdProperty);
            // Rows are identified by these keys, and the type lookups and relinking below match on
            // them. For that reason, supplying either key throws instead of generating an update.
            if(sourceIdProperty != null || sourceDocumentIdProperty != null)
            {
                throw new InvalidOperationException("SourceId and SourceDocumentId cannot be updated.");
            }
            // "updatedids" is reserved because the generated batch declares @updatedids.
            var existingParameterNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            existingParameterNames.Add("updatedids");
            var parameterMap = dataProperties.ToDictionary(x => x.ColumnName, x => _fragmentBuilder.ChooseDataParameterName(x.ColumnName, existingParameterNames));
            foreach(LightweightPropertyMetadata p in quantityProperties)
            {
                if(!parameterMap.ContainsKey(p.ColumnName))
                {
                    parameterMap.Add(p.ColumnName, _fragmentBuilder.ChooseDataParameterName(p.ColumnName, existingParameterNames));
                }
            }
            bool updateData = (dataProperties.Count > 0);
            bool updateQuantity = (quantityProperties.Count > 0);
            // The out map is still assigned here, because out parameters must be set on every
            // return path, including the null one.
            if(!updateData && !updateQuantity)
            {
                propertyNameToParameterNameMap = parameterMap;
                return null; //Since both, the data/quantity tables, have not be changed, skip the update
            }
            // The table shape is taken from the model's column catalog, not from the supplied
            // properties. This is because the SourceDocumentId column can exist even though its
            // property is never passed for an update.
            ILightweightModelVersionColumnCatalog columnCatalog = GetColumnCatalog(modelVersion);
            bool hasSourceDocumentIdColumn = columnCatalog.Metadata.Any(x => x.ColumnName == "SourceDocumentId");
            string dataTableName = _fragmentBuilder.BuildDataTableName(modelVersion);
            string quantityTableName = updateQuantity ? _fragmentBuilder.BuildQuantityTableName(modelVersion) : null;
            string updateTypePk;
            string typeIdUpdateSetAssignment;
            // TypeId is both a data and a quantity property, so when it is present both tables are
            // updated. The data row's TypePK is recomputed from the new TypeId, restricted to the
            // updated row's own document when that column exists. The quantity row then copies
            // TypePK from the data row with the same PK, which relies on the data update running
            // first in the batch.
            if(typeIdProperty is not null)
            {
                string typeIdValue = _fragmentBuilder.BuildParameterName(parameterMap[typeIdProperty.ColumnName]);
                if(hasSourceDocumentIdColumn)
                {
                    updateTypePk = $",[TypePK]=(select [PK] from {dataTableName} t where t.[SourceId]={typeIdValue} and t.[SourceDocumentId]={dataTableName}.[SourceDocumentId])";
                }
                else
                {
                    updateTypePk = $",[TypePK]=(select [PK] from {dataTableName} t where t.[SourceId]={typeIdValue})";
                }
                typeIdUpdateSetAssignment = $",[TypePK]=(select [TypePK] from {dataTableName} t where t.[PK]={quantityTableName}.[PK])";
            }
            else
            {
                updateTypePk = string.Empty;
                typeIdUpdateSetAssignment = string.Empty;
            }
            string changeSequence = (isChangeSequencing ? ", [BimOsSequenceNumber] = NEXT VALUE FOR [" + modelVersion.SchemaName + "].[ObjectChangeSequence]" : String.Empty);
            string updateDataProperties;
            if(updateData)
            {
                // This produces "[Col]=@param" pairs joined by commas. The TypePK and sequence
                // assignments are appended after them, and those already begin with a comma.
                updateDataProperties = FragmentBuilder.BuildList(dataProperties, (p, sb) =>
                {
                    _fragmentBuilder.AppendColumnName(p, sb);
                    sb.Append('=');
                    _fragmentBuilder.AppendParameterName(parameterMap[p.ColumnName], sb);
                }, ",", false) + updateTypePk + changeSequence;
            }
            else
            {
                updateDataProperties = null;
            }
            string updateQuantityProperties = updateQuantity ? (FragmentBuilder.BuildList(quantityProperties, (p, sb) =>
            {
                _fragmentBuilder.AppendColumnName(p, sb);
                sb.Append('=');
                _fragmentBuilder.AppendParameterName(parameterMap[p.ColumnName], sb);
            }, ",", false) + typeIdUpdateSetAssignment) : null;
            // IsType is also in both lists, so whenever this is true, both updateData and
            // updateQuantity are true.
            bool isTypeParameterRequired = (isTypeProperty != null);
            string command;
            // A table of updated ids is needed when the caller wants the ids back, or when a
            // change to IsType must relink the rows that reference the updated rows.
            if(returnUpdatedIds || isTypeParameterRequired)
            {
                command = BuildUpdateStatementWithTemporaryTable(updateData, updateQuantity, hasSourceDocumentIdColumn, dataTableName, updateDataProperties,
                    quantityTableName, updateQuantityProperties, isTypeParameterRequired);
                if(isTypeParameterRequired)
                {
                    string isTypeParameterName = parameterMap[isTypeProperty.ColumnName];
                    // The name of the extra table variable goes through the same name choice as
                    // the parameters, so it cannot clash with any column's parameter name.
                    string additionalTempTableName = _fragmentBuilder.ChooseDataParameterName("typepktable", existingParameterNames);
                    command += BuildUpdateTypePkAfterUpdateIsTypeStatement(hasSourceDocumentIdColumn, dataTableName, quantityTableName, isTypeParameterName,
                        additionalTempTableName);
                }
                if(returnUpdatedIds)
                {
                    // Without a SourceDocumentId column, a null second column is selected so the
                    // result always has two columns.
                    command += hasSourceDocumentIdColumn ? "\r\nselect [SourceId],[SourceDocumentId] from @updatedids;" : "\r\nselect [SourceId],null from @updatedids;";
                }
            }
            else
            {
                command = BuildSimpleUpdateStatement(updateData, updateQuantity, dataTableName, updateDataProperties, quantityTableName,
                    updateQuantityProperties);
            }
            propertyNameToParameterNameMap = parameterMap;
            return command;
        }

        private static string BuildUpdateStatementWithTemporaryTable(bool updateData, bool updateQuantity, bool hasSourceDocumentIdColumn, string dataTableName, string updateDataProperties, string quantityTableName, string updateQuantityProperties,
            bool requirePk)
        {
            string insertedIdsTableDefinition;
            string insertedIdsTableValue;
            if(requirePk)
            {
                insertedIdsTableDefinition = "[PK] int,";
                insertedIdsTableValue = "inserted.[PK],";
            }
            else
            {
                insertedIdsTableDefinition = string.Empty;
                insertedIdsTableValue = string.Empty;
            }
            if(updateData)
            {
                string sourceDocumentIdDefinition;
                string sourceDocumentIdValue;
                if(hasSourceDocumentIdColumn)
                {
                    sourceDocumentIdDefinition = ",[SourceDocumentId] bigint";
                    sourceDocumentIdValue = ",inserted.[SourceDocumentId]";
                }
                else
                {
                    sourceDocumentIdDefinition = string.Empty;
                    sourceDocumentIdValue = string.Empty;
                }

                // When both tables change, the data update's output supplies the PKs, and the
                // quantity update is limited to those same rows.
                if(updateQuantity)
                {
                    return
                        $"declare @updatedids table([PK] int,[SourceId] bigint{sourceDocumentIdDefinition});\r\nupdate {dataTableName} set {updateDataProperties} output inserted.[PK],inserted.[SourceId]{sourceDocumentIdValue} into @updatedids where {{0}};\r\nupdate {quantityTableName} set {updateQuantityProperties} where [PK] in (select [PK] from @updatedids);";
                }
                return
                    $"declare @updatedids table({insertedIdsTableDefinition}[SourceId] bigint{sourceDocumentIdDefinition});\r\nupdate {dataTableName} set {updateDataProperties} output {insertedIdsTableValue}inserted.[SourceId]{sourceDocumentIdValue} into @updatedids where {{0}};";
            }
            // When only quantity columns change and SourceDocumentId exists, the matching rows'
            // ids are read from the data table first. The quantity update then targets those rows.
            if(hasSourceDocumentIdColumn)
            {
                return
                    $"declare @updatedids table([PK] int,[SourceId] bigint,[SourceDocumentId] bigint);\r\ninsert into @updatedids ([PK],[SourceId],[SourceDocumentId]) select [PK],[SourceId],[SourceDocumentId] from {dataTableName} where {{0}};\r\nupdate {quantityTableName} set {updateQuantityProperties} where [PK] in (select [PK] from @updatedids);";
            }
            // Without SourceDocumentId, the quantity update filters by data-table PKs. It captures
            // SourceId from the quantity rows through its own output clause.
            return
                $"declare @updatedids table({insertedIdsTableDefinition}[SourceId] bigint);\r\nupdate {quantityTableName} set {updateQuantityProperties} output {insertedIdsTableValue}inserted.[SourceId] into @updatedids where [PK] in (select [PK] from {dataTableName} where {{0}});";
        }

        private static string BuildUpdateTypePkAfterUpdateIsTypeStatement(bool hasSourceDocumentIdColumn, string dataTableName, string quantityTableName, string isTypeParameterName, string additionalTempTableName)
        {
            string additionalCondition;
            if(hasSourceDocumentIdColumn)
            {
                additionalCondition = " and " + dataTableName + ".[SourceDocumentId]=t.[SourceDocumentId]";
            }
            else
            {
                additionalCondition = string.Empty;
            }
            // The subquery refers to the outer data-table row by its table name. Each instance row
            // therefore finds the updated type whose SourceId equals its own TypeId. The where
            // exists repeat leaves non-matching rows untouched instead of nulling them.
            string pkSubQuery = "select [PK] from @updatedids t where " + dataTableName + ".[TypeId]=t.[SourceId]" + additionalCondition;
            string typePkSubQuery = $"select [TypePK] from @{additionalTempTableName} t where {quantityTableName}.[PK]=t.[PK]";
            return
                $"\r\nif @{isTypeParameterName}=1 begin\r\n  declare @{additionalTempTableName} table(PK int, TypePK int);\r\n  update {dataTableName} set [TypePK]=({pkSubQuery}) output inserted.[PK], inserted.[TypePK] into @{additionalTempTableName} where exists ({pkSubQuery});\r\n  update {quantityTableName} set [TypePK]=({typePkSubQuery}) where exists ({typePkSubQuery});\r\nend else begin\r\n  update {dataTableName} set [TypePk]=null where [TypePK] in (select [PK] from @updatedids);\r\n  update {quantityTableName} set [TypePk]=null where [TypePK] in (select [PK] from @updatedids);\r\nend";
        }

        /// <summary>
        /// Used when neither returned ids nor IsType handling is needed. A table variable is
        /// declared only when both tables change, because the quantity update needs the PKs of the
        /// rows the data update touched.
        /// </summary>
        private static string BuildSimpleUpdateStatement(bool updateData, bool updateQuantity, string dataTableName, string updateDataProperties, string quantityTableName,
            string updateQuantityProperties)
        {
            if(updateData && updateQuantity)
            {
                return
                    $"declare @updatedids table([PK] int);\r\nupdate {dataTableName} set {updateDataProperties} output inserted.[PK] into @updatedids where {{0}};\r\nupdate {quantityTableName} set {updateQuantityProperties} where [PK] in (select [PK] from @updatedids);";
            }
            if(updateData)
            {
                return $"update {dataTableName} set {updateDataProperties} where {{0}};";
            }
            // When only quantity columns change, the filter is still evaluated against the data
            // table, and the rows are matched through the shared PK.
            return $"update {quantityTableName} set {updateQuantityProperties} where [PK] in (select [PK] from {dataTableName} where {{0}});";
        }

        /// <summary>
        /// Returns delete text with a {0} filter placeholder on the data table. The quantity rows
        /// with the deleted PKs are removed next. TypePK links pointing at any deleted type row are
        /// then cleared in both tables, so no row keeps a PK that no longer exists. With
        /// returnDeletedIds, the deleted rows' SourceId and SourceDocumentId (or null) are selected
        /// at the end.
        /// </summary>
        public override string BuildDeleteCommand(ModelVersion modelVersion, bool returnDeletedIds)
        {
            if(modelVersion == null)
            {
                throw new ArgumentNullException(nameof(modelVersion));
            }
            ILightweightModelVersionColumnCatalog columnCatalog = GetColumnCatalog(modelVersion);
            bool hasSourceDocumentIdColumn = columnCatalog.Metadata.Any(x => x.ColumnName == "SourceDocumentId");
            string dataTableName = _fragmentBuilder.BuildDataTableName(modelVersion);
            string quantityTableName = _fragmentBuilder.BuildQuantityTableName(modelVersion);
            string dataKeysDefinition;
            string outputSourceIdColumn;
            string updatedIdsSelect;
            if(returnDeletedIds)
            {
                // With returnDeletedIds, each fragment ends in a comma so it fits before [IsType]
                // in the column list. Without it, the fragments are empty and @deletedids holds
                // only [PK] and [IsType].
                if(hasSourceDocumentIdColumn)
                {
                    dataKeysDefinition = "[SourceId] bigint,[SourceDocumentId] bigint,";
                    outputSourceIdColumn = "deleted.[SourceId],deleted.[SourceDocumentId],";
                    updatedIdsSelect = "\r\nselect [SourceId],[SourceDocumentId] from @deletedids;";
                }
                else
                {
                    dataKeysDefinition = "[SourceId] bigint,";
                    outputSourceIdColumn = "deleted.[SourceId],";
                    updatedIdsSelect = "\r\nselect [SourceId],null from @deletedids";
                }
            }
            else
            {
                dataKeysDefinition = string.Empty;
                outputSourceIdColumn = string.Empty;
                updatedIdsSelect = string.Empty;
            }
            string command =
                $"declare @deletedids table([PK] int,{dataKeysDefinition}[IsType] bit);\r\ndelete from {dataTableName} output deleted.[PK],{outputSourceIdColumn}deleted.[IsType] into @deletedids where {{0}};\r\ndelete from {quantityTableName} where [PK] in (select [PK] from @deletedids);\r\nif exists(select [PK] from @deletedids where [IsType]=1) begin\r\n  update {dataTableName} set [TypePK]=null where TypePK in (select [PK] from @deletedids where [IsType]=1);\r\n  update {quantityTableName} set [TypePK]=null where TypePK in (select [PK] from @deletedids where [IsType]=1);\r\nend{updatedIdsSelect}";
            return command;
        }

        /// <summary>
        /// Splits the properties into the column list for each table and returns the special key
        /// columns. A property with IsQuantity goes only to the quantity list. SourceId, IsType and
        /// TypeId go to both lists. SourceDocumentId and other data columns go only to the data
        /// list. An empty input gives two empty lists and null key properties. If a special column
        /// name appears twice, the later property is the one returned.
        /// </summary>
        private static void AnalyzeProperties(ModelVersion modelVersion, IEnumerable<LightweightPropertyMetadata> properties, out List<LightweightPropertyMetadata> dataProperties,
            out List<LightweightPropertyMetadata> quantityProperties, out LightweightPropertyMetadata sourceIdProperty,
            out LightweightPropertyMetadata sourceDocumentIdProperty, out LightweightPropertyMetadata isTypeProperty,
            out LightweightPropertyMetadata typeIdProperty)
        {
            dataProperties = new List<LightweightPropertyMetadata>();
            quantityProperties = new List<LightweightPropertyMetadata>();
            sourceIdProperty = null;
            sourceDocumentIdProperty = null;
            isTypeProperty = null;
            typeIdProperty = null;
            foreach(LightweightPropertyMetadata p in properties)
            {
                if(p.IsQuantity)
                {
                    quantityProperties.Add(p);
                }
                else
                {
                    dataProperties.Add(p);
                    if(p.ColumnName == "SourceId")
                    {
                        quantityProperties.Add(p);
                        sourceIdProperty = p;
                    }
                    else if(p.ColumnName == "SourceDocumentId")
                    {
                        sourceDocumentIdProperty = p;
                    }
                    else if(p.ColumnName == "IsType")
                    {
                        quantityProperties.Add(p);
                        isTypeProperty = p;
                    }
                    else if(p.ColumnName == "TypeId")
                    {
                        quantityProperties.Add(p);
                        typeIdProperty = p;
                    }
                }
            }
            // Sort properties by Id
            dataProperties.Sort(((x, y) => x.Id - y.Id));
            // Both lists are sorted by Id. This gives the column and parameter lists a fixed order
            // that does not depend on the order the caller supplied.
            quantityProperties.Sort(((x, y) => x.Id - y.Id));
        }

        /// <summary>
        /// Uses the lightweight catalog when its metadata is loaded, and otherwise falls back to
        /// the full ColumnCatalog. If neither is loaded, it throws ArgumentException, because the
        /// SourceDocumentId check needs the column list.
        /// </summary>
        private static ILightweightModelVersionColumnCatalog GetColumnCatalog(ModelVersion modelVersion)
        {
            ILightweightModelVersionColumnCatalog columnCatalog = modelVersion.LightweightColumnCatalog;
            if(columnCatalog == null || !columnCatalog.IsMetadataLoaded)
            {
                columnCatalog = modelVersion.ColumnCatalog;
                if(columnCatalog == null || !columnCatalog.IsMetadataLoaded)
                {
                    throw new ArgumentException("The column catalog is not loaded.", nameof(modelVersion));
                }
            }
            return columnCatalog;
        }
    }
}
