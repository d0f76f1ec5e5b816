/*
 * Builds SQL text into the shared _stringBuilder for reads and writes of model-version data. The
 * update-bean pair first lists which properties of a chunk of elements are writable, then returns
 * their current values with any mapped enumeration integer. The edit-panel and property queries
 * wrap denormalized rows in a subquery aliased D, keep instances only (IsType = 0) and layer
 * ghost, caller and category filters over it. The transfer methods write UPDATE ... FROM
 * statements that copy column values from the primary schema (alias P) into the secondary schema
 * (alias S). Most Visit methods bracket their output with EnterComment/ExitComment and return the
 * query they were given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Assemble.Domain;
using Assemble.Common.Extensions;
using Assemble.Domain.Interfaces;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Exceptions;

namespace Assemble.Data.Readers
{
    public partial class SqlQueryVisitor
    {              
        #region Queries

        /// <summary>
        /// Classifies each property of the selected elements as read-only or not and returns the
        /// distinct writable names. The format arguments are {0} the chunk filter, {1} the optional
        /// name scope on Name, and {2} the schema that holds ColumnCatalog. In the CASE, the first
        /// matching WHEN wins, so the order of the rows matters. For example, a type property
        /// 'Roughness' of type Number hits the earlier IsType = 1 row and is read-only, before the
        /// Number row could mark it writable.
        /// </summary>
        protected virtual Query VisitPropertyUpdateBeanParameters(SyncQuery query)
        {
            // The text appended below starts with a comma and reads from propsEx, so it relies on
            // the CTEs written by these two calls coming first.
            VisitSourceIdsCte(query);
            VisitPropsCte(query, false, "propsTemp", false);
            this._stringBuilder.AppendFormat(@"               
               ,propCounts as
                (
                SELECT 
                    CategoryId
                    ,ElementId
                    ,ROW_NUMBER()  OVER( PARTITION BY CategoryId ORDER BY ElementId) as RowNum
                FROM propsEx
                WHERE ElementId is not null
                GROUP BY CategoryId, ElementId	
                )
                ,filteredElements
                AS
				(
					SELECT p.*
					FROM propCounts as p 					
					WHERE ( {0} ) 
				)
                ,filteredElementsProps
                AS
                (
                    SELECT 
					f.ElementId
					,pp.Name
					,pp.InheritedFromType as IsType
					,f.CategoryId						
					,c.Display
					,c.SourceParameterType
					,c.SourceStorageType
					,c.SourceParameterGroup
					,c.PropertyName
					,c.ReferencedCategory
					FROM filteredElements as f
					INNER JOIN propsEx pp on f.ElementId = pp.ElementId					
					INNER JOIN [{2}].ColumnCatalog c on c.ColumnName = pp.Name	
                )                             
                ,parameters as 
				(		
				SELECT 
				D.Name		        
		        ,CASE
                    WHEN D.Display like '%Lookup%' OR D.PropertyName in ( 'Location Line') THEN 1
                    WHEN D.Display in ('Desired Number of Risers') AND D.IsType = 0 THEN 1
                    WHEN D.Display in ('Roughness', 'Absorptance', 'Begin with Riser', 'End with Riser', 'Chairs', 'Middle Stringers') AND D.IsType = 1 THEN 1
                    WHEN D.Display in ('Automatically Embed', 'Structural', 'Monolithic Stairs') AND D.SourceParameterType = 'YesNo' THEN 1 
			        WHEN D.SourceParameterType in ('Text', 'Integer', 'Number', 'URL', 'YesNo', 'Currency') THEN 0  --Revit Parameter
			        WHEN D.SourceParameterType in ('Invalid', 'Text') AND D.SourceStorageType = 'Integer' AND E.Id IS NOT NULL  THEN 0   --enumeration with mapping in assemble		    
			        WHEN D.ReferencedCategory IS NOT NULL AND D.ReferencedCategory <> 'Levels' AND D.SourceStorageType = 'ElementId' THEN 0
			        WHEN D.SourceParameterType IS NULL AND M.Name IS NOT NULL AND M.RevitUpdateType > 0 THEN 0	--ours like AssembleTotalCost, ColorOverrides
			        ELSE 1 END as IsReadOnly			   		
			    FROM filteredElementsProps D
			    INNER JOIN dbo.Category as C on C.Id = D.CategoryId
		        LEFT OUTER JOIN dbo.MutableTakeoffProperty as M on M.Name = D.Name
			    LEFT OUTER JOIN dbo.EnumerationMap as E on E.PropertyName = D.PropertyName AND (E.CategoryName IS NULL OR E.CategoryName like '%' +  C.Name + '%')	
				)

				SELECT distinct Name FROM parameters
				WHERE IsReadonly = 0                
                {1} ", GetUpdateBeanChunkWhereClause(query), GetUpdateBeanParameterScope(query, "Name"), _primaryModelVersionColumnCatalog.Schema);

            // The same query object is returned; the result is the SQL left in _stringBuilder.
            return query;
        }

        /// <summary>
        /// Returns one row per selected element and requested property, with the value as text and,
        /// where EnumerationMap has a matching TextValue, its IntValue. The CASE built here gives
        /// one WHEN per requested name, chosen by f.Name. For example, a numeric 'Width' gives
        /// "CASE WHEN f.Name = N'Width' THEN CAST(d.[Width] as nvarchar(255)) ELSE NULL END as
        /// Value". Numeric and reference values are cast to nvarchar(255) so that every branch
        /// yields the same type.
        /// </summary>
        protected virtual Query VisitPropertyUpdateBean(SyncQuery query)
        {
            // When the data has a SourceDocumentId column, the reference lookup below also matches
            // on it. This keeps a Name from another source document from being picked.
            bool hasSourceDocumentId = _primaryModelVersionColumnCatalog.DataMetadata.ContainsKey("SourceDocumentId");

            string caseStatement = "CASE WHEN " +
                                   string.Join(" WHEN ", query.PropertyNames.Select(x =>
                                   {
                                       // MetadataDictionary is indexed by every requested name, so
                                       // each name in PropertyNames has to be present there.
                                       if (_primaryModelVersionColumnCatalog.MetadataDictionary[x].IsReference)
                                       {
                                           // A reference value yields a Name only if a Data row in
                                           // the referenced category (r.Id) has that Name;
                                           // otherwise the subquery gives NULL. Single quotes are
                                           // doubled for the N'' literal, and ] is doubled for the
                                           // bracketed column.
                                           return $"f.Name = N'{x.Replace("'", "''")}' THEN CAST((SELECT Name FROM [{_primaryModelVersionColumnCatalog.Schema}].Data Where CategoryId = r.Id AND Name = d.[{EscapeBracketedName(x)}]{(hasSourceDocumentId ? " AND SourceDocumentId = d.SourceDocumentId" : string.Empty)}) as nvarchar(255)){Environment.NewLine} ";
                                       }

                                       if (_primaryModelVersionColumnCatalog.MetadataDictionary[x].IsNumeric)
                                       {
                                           return $"f.Name = N'{x.Replace("'", "''")}' THEN CAST({"d"}.[{EscapeBracketedName(x)}] as nvarchar(255)){Environment.NewLine}";
                                       }

                                       return $"f.Name = N'{x.Replace("'", "''")}' THEN d.[{EscapeBracketedName(x)}]{Environment.NewLine}";
                                   }))
                                   + " ELSE NULL END as Value";

            // The props CTE is requested with a final argument of true here, whereas the
            // parameters query passes false.
            VisitSourceIdsCte(query);
            this._stringBuilder.AppendLine();
            VisitPropsCte(query, false, "propsTemp", true);
            // Here filteredElements keeps every propsEx row (pp.*) of the elements in the chunk,
            // not just one row per element. Argument {3} emits d.UniqueId when the column exists,
            // and NULL as UniqueId when it does not, so the result always has that column. The
            // final LEFT JOIN matches on label, a substring match of the category name, and
            // TextValue = Value, which leaves IntValue NULL for unmapped text.
            this._stringBuilder.AppendFormat(@"                                
                ,propCounts as
                (
                SELECT 
                    CategoryId
                    ,ElementId
                    ,ROW_NUMBER()  OVER( PARTITION BY CategoryId ORDER BY ElementId) as RowNum
                FROM propsEx
                WHERE ElementId is not null
                GROUP BY CategoryId, ElementId	
                )	     
                ,filteredElements as
				(
					SELECT pp.*
					FROM propCounts as p 
					INNER JOIN propsEx pp on p.ElementId = pp.ElementId
					WHERE ( {0} ) 
				)
	            ,filteredValues  as
				(
				  SELECT 
                    d.SourceId
                    {3}
                    ,f.Name as Property
                    ,f.Display as Label
                    ,f.SourceParameterType
                    ,C.Name as CategoryName
				    ,f.CategoryId
				    ,d.IsType
				    ,c.RevitCategoryName
                    ,r.RevitCategoryName as ReferencedCategoryName
                    ,r.RevitCategoryId as ReferencedCategoryId
                    ,f.IsCustom
                  ,{1}  
				  FROM [{2}].Data d
				  INNER JOIN filteredElements f on d.Categoryid = f.CategoryId and d.SourceId = f.ElementId
                  INNER JOIN dbo.Category c on f.CategoryId = C.Id
                  LEFT OUTER JOIN dbo.Category as r on r.Name = f.ReferencedCategory
				)

            SELECT 
                f.*
                ,e.IntValue 
            FROM filteredValues f
			LEFT OUTER JOIN dbo.EnumerationMap as e on e.PropertyName = f.Label AND (e.CategoryName IS NULL OR e.CategoryName like '%' +  f.CategoryName + '%')	and e.TextValue = f.Value
            ", GetUpdateBeanChunkWhereClause(query), caseStatement, _primaryModelVersionColumnCatalog.Schema, _primaryModelVersionColumnCatalog.DataMetadata.ContainsKey("UniqueId") ? ",d.UniqueId" : ",NULL as UniqueId");

            AppendNewLine(Indentation.Same);
            return query;
        }

        /// <summary>
        /// Returns an empty string when PropertyNames is null or empty, so no name filter is added.
        /// Otherwise it returns an IN list of quoted names. For example, ["O'Hara", "Width"] with
        /// fieldName "Name" gives "AND Name in ('O''Hara', 'Width')".
        /// </summary>
        private static string GetUpdateBeanParameterScope(SyncQuery query, string fieldName = "p.ColumnName")
        {
            var result = string.Empty;
            if (query.PropertyNames != null && query.PropertyNames.Any())
            {
                result = $"AND {fieldName} in ({string.Join(", ", query.PropertyNames.Select(x => "'" + x.Replace("'", "''") + "'"))})";
            }

            return result;
        }

        /// <summary>
        /// ORs one predicate per category in CategoryInfos. A split category is further limited to
        /// a RowNum window taken from propCounts, which numbers elements 1..n per category by
        /// ElementId. For example, Id 5 with Skip 100 and Take 50 gives "(p.CategoryId = 5 AND
        /// p.RowNum BETWEEN 100 AND 150)". An unsplit category gives "(p.CategoryId = 5)".
        /// </summary>
        private static string GetUpdateBeanChunkWhereClause(SyncQuery query)
        {
            return string.Join(" OR ", query.CategoryInfos.Select(x =>
            {
                var isSplit = x.CategorySplit;
                return string.Format("(p.CategoryId = {0}{1})",
                    x.Id,
                    isSplit ? string.Format(" AND p.RowNum BETWEEN {0} AND {1}", x.Skip, x.Skip + x.Take) : string.Empty);
            }));
        }

        /// <summary>
        /// Doubles ] so that a name can sit inside [ ] in T-SQL; for example, "A]B" becomes "A]]B".
        /// A null name returns null.
        /// </summary>
        private static string EscapeBracketedName(string name)
        {
            return name?.Replace("]", "]]");
        }

        //Query for edit panel mixed value selection check/uncheck
        protected virtual Query VisitMixedEditAvailableProperties(EditQuery query)
        {
            // Produces SELECT Count(*) plus the per-column select, over "( denormalized objects
            // WHERE D.IsType = 0 + ghost filters + caller clause ) as D". An optional outer WHERE
            // follows.
            EnterComment();
            // AdditionalColumns is set to every DataMetadata key before the visits below, which
            // receive the query.
            query.AdditionalColumns = _primaryModelVersionColumnCatalog.DataMetadata.Keys;
            _stringBuilder.Append("SELECT Count(*) AS Count");
            VisitAllColumnsCountNotNullSelect(query, _primaryModelVersionColumnCatalog);
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("FROM");
            _stringBuilder.Append("(");
            AppendNewLine(Indentation.Inner);
            VisitDenormalizedObjects(query, _primaryModelVersionColumnCatalog);
            _stringBuilder.Append("WHERE D.IsType = 0");
            VisitGhostFilters(_primaryModelVersionColumnCatalog, query.TurnOffCurtainWallGhostFilter);
            AppendNewLine(Indentation.Same);
            // query.WhereClause is inserted as-is, and an empty value is skipped so no
            // dangling AND is produced.
            if (!string.IsNullOrWhiteSpace(query.WhereClause))
                _stringBuilder.AppendFormat(" AND {0}", query.WhereClause);  //Note that we've used D as alias on our inner where string, the caller is responsible for replacing them with valid query sql
            AppendNewLine(Indentation.Outer);
            _stringBuilder.Append(") as D");
            AppendNewLine(Indentation.Outer);
            // The outer filter is CategorySystemsFilter, joined with AND to the category clause
            // when that clause is present. When both are blank, no WHERE is written.
            var whereClauseGenerator = query.GetWhereClauseGenerator(_primaryModelVersionColumnCatalog);
            var categoryFilter = whereClauseGenerator.WhereClauseWithAlias;
            var combinedFilter = !String.IsNullOrWhiteSpace(categoryFilter) ? string.Join(" AND ", CategorySystemsFilter, categoryFilter) : CategorySystemsFilter;
            if (!String.IsNullOrWhiteSpace(combinedFilter)) { _stringBuilder.AppendFormat("WHERE {0}", combinedFilter); }
            ExitComment();
            return query;
        }

        //Query for edit panel mixed value selection check/uncheck
        protected virtual Query VisitMixedEditTakeoffQuantity(EditQuery query)
        {
            // Has the same shape as the available-properties query, but selects details and
            // aggregated total costs. The inner rows come from the Original catalog rather than
            // the primary catalog itself.
            EnterComment();
            VisitDetailsSelect(query);
            VisitAllTotalCostsAggregated(query, _primaryModelVersionColumnCatalog);
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("FROM");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("(");
            AppendNewLine(Indentation.Inner);
            VisitDenormalizedObjects(query, _primaryModelVersionColumnCatalog.Original);
            _stringBuilder.Append("WHERE D.IsType = 0");
            VisitGhostFilters(_primaryModelVersionColumnCatalog, query.TurnOffCurtainWallGhostFilter);
            // As in the available-properties query, an empty WhereClause is skipped here, so no
            // dangling AND is produced.
            if (!string.IsNullOrWhiteSpace(query.WhereClause))
            {
                _stringBuilder.AppendFormat(" AND {0}", query.WhereClause); //Note that we've used D as alias on our inner where string, the caller is responsible for replacing them with valid query sql
                // The outer-indentation newline is only written when a caller clause was appended.
                // Otherwise ") as D" follows the ghost filters directly.
                AppendNewLine(Indentation.Outer);
            }
            _stringBuilder.Append(") as D");
            AppendNewLine(Indentation.Outer);            
            var whereClauseGenerator = query.GetWhereClauseGenerator(_primaryModelVersionColumnCatalog);
            var categoryFilter = whereClauseGenerator.WhereClauseWithAlias;
            // This is the same combination as in the available-properties query, with the test
            // inverted. A blank category clause leaves CategorySystemsFilter alone.
            var combinedFilter = String.IsNullOrWhiteSpace(categoryFilter) ? CategorySystemsFilter : string.Join(" AND ", CategorySystemsFilter, categoryFilter);
            if (!String.IsNullOrWhiteSpace(combinedFilter)) { _stringBuilder.AppendFormat("WHERE {0}", combinedFilter); }
            ExitComment();
            return query;
        }

        //Query for edit panel mixed value selection check/uncheck
        protected virtual Query VisitMixedEditProperties(EditQuery query)
        {
            // Aggregates the edited selection into one row: the count, the highest SourceId as
            // InstanceId, a collapsed SourceDocumentId, cost and quantity aggregates, and the
            // extra columns. The data-tree CTE is written before the SELECT that uses it.
            EnterComment();
            VisitDataTreeCte(query, _federatedColumnCatalogs);
            _stringBuilder.Append("SELECT");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("Count(*) as Count, Max(D.SourceId) as InstanceId,");
            AppendNewLine(Indentation.Same);
            if (_primaryModelVersionColumnCatalog.DataMetadata.ContainsKey("SourceDocumentId"))
            {
                // When every row has the same SourceDocumentId (NULL counted as 0), that value is
                // returned; otherwise int.MinValue is. For example, documents 3 and 3 give 3,
                // while 3 and 4 give -2147483648.
                _stringBuilder.AppendFormat("CASE WHEN Max(ISNULL(D.[SourceDocumentId],0)) = Min(ISNULL(D.[SourceDocumentId],0)) THEN Max(D.[SourceDocumentId]) ELSE {0} END as [SourceDocumentId],", int.MinValue);
                AppendNewLine(Indentation.Same);
            }
            VisitUnitCostAggregated(query, true, "D.");
            VisitTotalCostAggregated(query);
            // The names produced by the dedicated unit-cost, total-cost, count and
            // takeoff-quantity visits are passed in lower case as the exclusion list.
            VisitAdditionalColumns(query, _primaryModelVersionColumnCatalog, new[] { "count", "unitcost", "takeoffquantity", Domain.Constants.TotalCostPropertyName.ToLowerInvariant() }, true);
            AppendNewLine(Indentation.Same);
            VisitTakeoffQuantity(query, null, true, "D.");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("FROM");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("(");
            AppendNewLine(Indentation.Inner);
            VisitDenormalizedObjects(query, _primaryModelVersionColumnCatalog.Original);
            _stringBuilder.Append("WHERE D.IsType = 0");
            VisitGhostFilters(_primaryModelVersionColumnCatalog, query.TurnOffCurtainWallGhostFilter);
            AppendNewLine(Indentation.Same);
            // Unlike the two queries above, the inner clause comes from GetWhereClauseForEdit and
            // is appended without a blank check. No outer WHERE is added here.
            var whereClauseForEdit = GetWhereClauseForEdit(query, _primaryModelVersionColumnCatalog);
            _stringBuilder.AppendFormat(" AND {0}", whereClauseForEdit); //Note that we've used D as alias on our inner where string, the caller is responsible for replacing them with valid query sql
            AppendNewLine(Indentation.Outer);
            _stringBuilder.Append(") as D");
            AppendNewLine(Indentation.Outer);           
            ExitComment();
            return query;
        }

        /// <summary>
        /// Returns the distinct combinations of the requested columns over the filtered instances.
        /// For example, ["Level", "Mark"] gives "SELECT Distinct D.[Level] ,D.[Mark]".
        /// </summary>
        protected virtual Query VisitDistinctPropertyValues(Query query)
        {
            EnterComment();
            VisitDataTreeCte(query, _federatedColumnCatalogs);
            query.AdditionalColumns = query.PropertyNames;
            _stringBuilder.AppendFormat("SELECT Distinct {0}", string.Join(" ,", query.PropertyNames.Select(x => "D.[" + EscapeBracketedName(x) + "]")));
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("FROM");
            AppendNewLine(Indentation.Same);
            VisitDenormalizedInstances(query, _primaryModelVersionColumnCatalog);
            AppendNewLine(Indentation.Outer);
            VisitWhereClause(query, _primaryModelVersionColumnCatalog);
            AppendNewLine(Indentation.Same);
            ExitComment();
            return query;
        }

        /// <summary>
        /// Returns InstanceId, SourceId and the requested columns for each filtered instance. The
        /// rows are ordered by the first requested column and then by InstanceId. With no property
        /// names, the ORDER BY is on [InstanceId] alone.
        /// </summary>
        protected virtual Query VisitInstancePropertyValues(Query query)
        {
            EnterComment();
            query.AdditionalColumns = query.PropertyNames;
            VisitDataTreeCte(query, _federatedColumnCatalogs);
            _stringBuilder.AppendFormat("SELECT D.AssembleId AS [InstanceId], D.SourceId, {0}", string.Join(" ,", query.PropertyNames.Select(x => "D.[" + EscapeBracketedName(x) + "]")));
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("FROM");
            AppendNewLine(Indentation.Same);
            VisitDenormalizedInstances(query, _primaryModelVersionColumnCatalog);
            AppendNewLine(Indentation.Outer);
            VisitWhereClause(query, _primaryModelVersionColumnCatalog);
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("ORDER BY ");
            if(query.PropertyNames.Any())
            {
                _stringBuilder.Append($"D.[{EscapeBracketedName(query.PropertyNames.First())}], ");
            }
            _stringBuilder.Append("[InstanceId]");
            ExitComment();
            return query;
        }

        /// <summary>
        /// Counts the filtered instances together with the per-column select, using
        /// VisitWhereClause rather than the edit-panel filters. AdditionalColumns is set to every
        /// DataMetadata key first.
        /// </summary>
        protected virtual Query VisitAvailableProperties(Query query)
        {
            EnterComment();
            query.AdditionalColumns = _primaryModelVersionColumnCatalog.DataMetadata.Keys;
            _stringBuilder.Append("SELECT Count(*) AS Count");
            VisitAnyColumnNotNullSelect(query, _primaryModelVersionColumnCatalog);
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("FROM");
            AppendNewLine(Indentation.Same);
            VisitDenormalizedInstances(query, _primaryModelVersionColumnCatalog);
            AppendNewLine(Indentation.Outer);
            VisitWhereClause(query, _primaryModelVersionColumnCatalog);
            AppendNewLine(Indentation.Same);
            ExitComment();
            return query;
        }

        /// <summary>
        /// Lists the enumeration values of one property of one element. The IF EXISTS check runs
        /// the SELECT only when the schema has an EnumData table, so a schema without one returns
        /// no result set rather than an error. First() throws InvalidOperationException when
        /// PropertyNames is empty.
        /// </summary>
        protected virtual Query VisitEnumPropertyValues(Query query)
        {
            EnterComment();
            _stringBuilder.AppendFormat("IF (EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = '{0}' AND TABLE_NAME = 'EnumData'))", _primaryModelVersionColumnCatalog.Schema);
            AppendNewLine(Indentation.Inner);
            _stringBuilder.AppendFormat("SELECT ec.Value FROM [{0}].EnumData ed INNER JOIN [{0}].EnumCatalog ec ON ec.EnumId = ed.EnumId ", _primaryModelVersionColumnCatalog.Schema);
            _stringBuilder.AppendFormat("WHERE ed.SourceId = {0} AND ed.ColumnName = N'{1}'", query.Id, query.PropertyNames.First().Replace("'", "''"));
            AppendNewLine(Indentation.Outer);
            ExitComment();
            return query;
        }

        /// <summary>
        /// Writes the denormalized object select with every DataMetadata key as an additional
        /// column, and adds nothing else.
        /// </summary>
        protected virtual Query VisitAssembleObjects(Query query)
        {
            EnterComment();
            query.AdditionalColumns = _primaryModelVersionColumnCatalog.DataMetadata.Keys;
            VisitDenormalizedObjects(query, _primaryModelVersionColumnCatalog);
            ExitComment();
            return query;
        }

        #endregion Queries

        #region Updates
        /// <summary>
        /// Two transfers are written in order: first the takeoff-quantity column remapping on Data,
        /// then Quantity.UnitCost copied from primary to secondary.
        /// </summary>
        protected virtual Query VisitTransferAssemblyProperties(Query query)
        {
            EnterComment();
            VisitTakeoffQuantityTransfer(query);
            AppendNewLine(Indentation.Same);
            VisitTransfer(query, "Quantity", "UnitCost");
            AppendNewLine(Indentation.Same);
            ExitComment();
            return query;
        }

        protected virtual Query VisitTakeoffQuantityTransfer(Query query)
        {
            // The map CTE pairs each primary column that is used as a TakeoffQuantity with the
            // secondary column that has the same PropertyName (compared case-sensitively) and
            // DataType. The project's Assemble property columns and a literal 'Count' are mapped
            // to themselves. The leading semicolon ends any previous statement, which T-SQL
            // requires before WITH.
            _stringBuilder.Append($@"; with map as (
   select c1.ColumnName as PrimaryColumn, c2.ColumnName as SecondaryColumn from [{_primaryModelVersionColumnCatalog.Schema}].ColumnCatalog c1
   inner join [{_secondaryModelVersionColumnCatalog.Schema}].ColumnCatalog c2 on c1.PropertyName = c2.PropertyName Collate SQL_Latin1_General_CP1_CS_AS 
      and c1.DataType = c2.DataType  --any column that's used a TQ
   where c1.ColumnName in (select distinct TakeoffQuantity from [{_primaryModelVersionColumnCatalog.Schema}].Data)
   -- union assemble properties
   union select ColumnName, ColumnName from AssemblePropertyColumnCatalog where ProjectId = {_primaryModelVersionColumnCatalog.ProjectId}
    -- manually add fake 'Count' column to the map
   union Select 'Count' as PrimaryColumn, 'Count' as SecondaryColumn)");
            AppendNewLine(Indentation.Same);
            AppendNewLine(Indentation.Same);

            // The secondary TakeoffQuantity is set to the secondary column name that M maps the
            // primary value to. The inner join on map appended after the transfer leaves rows
            // without a mapping unchanged.
            var updateStatement = string.Format("UPDATE [{0}].Data SET [TakeoffQuantity] = M.SecondaryColumn", _secondaryModelVersionColumnCatalog.Schema);
            VisitTransfer(query, "Data", "TakeoffQuantity", updateStatement);
            _stringBuilder.Append("INNER JOIN map M on M.PrimaryColumn = P.[TakeoffQuantity]");
            AppendNewLine(Indentation.Same);
            return query;
        }

        /// <summary>
        /// Copies every listed column from P into the target table. For example, ["A", "B"] gives
        /// "SET [A] = P.[A],\n [B] = P.[B]". The statement then gets the same FROM clause as the
        /// other transfers.
        /// </summary>
        public static string GetPublishForwardSql(string toSchema, string fromschema, IEnumerable<string> columns, string tableName, bool includeSourceDocId)
        {
            var update = string.Join(",\n ", columns.Select(c => $"[{EscapeBracketedName(c)}] = P.[{EscapeBracketedName(c)}]"));
            var updateStatement = $"UPDATE [{toSchema}].{tableName} \n SET \n {update} \n";
            return GetTransferSql(toSchema, fromschema, tableName, updateStatement, includeSourceDocId);
        }

        /// <summary>
        /// The copy runs from the primary schema (P) to the secondary schema (S). Rows are also
        /// matched on SourceDocumentId, but only when both catalogs are merged models. When
        /// updateOverride is given, it replaces the default single-column SET.
        /// </summary>
        protected virtual Query VisitTransfer(Query query, string tableName, string propertyName, string updateOverride = null)
        {
            EnterComment();
            var includeSourceDocId = _primaryModelVersionColumnCatalog.IsMergedModel && _secondaryModelVersionColumnCatalog.IsMergedModel;
            var updateStatement = updateOverride ?? string.Format("UPDATE [{0}].{1} SET [{2}] = P.[{2}]", _secondaryModelVersionColumnCatalog.Schema, tableName, propertyName);
            _stringBuilder.AppendLine(GetTransferSql(_secondaryModelVersionColumnCatalog.Schema, _primaryModelVersionColumnCatalog.Schema, tableName, updateStatement, includeSourceDocId));
            return query;
        }

        /// <summary>
        /// For a quantity table, compared case-insensitively, the rows are linked through Data:
        /// S.PK to D.PK in the target, D.SourceId to D2.SourceId across the schemas, and D2.PK to
        /// P.PK in the source. Any other table joins S to P directly on SourceId. For example,
        /// ("v2", "v1", "Data", false) gives "FROM [v2].Data as S INNER JOIN [v1].Data as P on
        /// S.SourceId = P.SourceId".
        /// </summary>
        public static string GetTransferSql(string toSchema, string fromSchema, string tableName, string updateStatement, bool includeSourceDocId)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(updateStatement).AppendLine();

            if (tableName.Equals("quantity", StringComparison.CurrentCultureIgnoreCase))
            {
                stringBuilder.AppendFormat("FROM [{0}].{2} as S INNER JOIN [{0}].Data as D on S.PK = D.PK INNER JOIN [{1}].Data as D2 on D.SourceId = D2.SourceId{3} INNER JOIN [{1}].{2} as P on D2.PK = P.PK",
                                       toSchema,
                                       fromSchema,
                                       tableName,
                                       includeSourceDocId ? " AND D.SourceDocumentId = D2.SourceDocumentId " : string.Empty);
            }
            else
            {
                stringBuilder.AppendFormat("FROM [{0}].{2} as S INNER JOIN [{1}].{2} as P on S.SourceId = P.SourceId{3}",
                                           toSchema,
                                           fromSchema,
                                           tableName,
                                           includeSourceDocId ? " AND S.SourceDocumentId = P.SourceDocumentId " : string.Empty);
            }

            stringBuilder.AppendLine();
            return stringBuilder.ToString();
        }

        protected virtual Query VisitUpdate(EditQuery query)
        {
            EnterComment();
            _stringBuilder.Append(@"
                DECLARE @updated table(
                Id bigint
                ,TypeId bigint
                ,ModifiedDate datetime);");
            AppendNewLine(Indentation.Same);
            AppendNewLine(Indentation.Same);
            VisitContainedObjects(query, _primaryModelVersionColumnCatalog);
            AppendNewLine(Indentation.Same);
            foreach (var context in _updateProperties.GroupBy(x => x.Context))
                VisitContextualUpdate(query, context, context.Key);
            AppendNewLine(Indentation.Same);
            AppendNewLine(Indentation.Same);
            _stringBuilder.AppendFormat("Select * from @updated");
            ExitComment();
            return query;
        }
        #endregion Updates
    }
}
