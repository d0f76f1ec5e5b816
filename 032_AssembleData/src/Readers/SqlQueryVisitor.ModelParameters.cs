/*
 * Builds T-SQL text that lists which model properties can be edited or imported for a set of
 * source elements. The builders only assemble strings, and callers run them. Every builder except
 * BuildImportableInfoSqlOnce expects a #SourceIds temp table already filled in the same session;
 * that method defines SourceIds as a CTE from its query argument instead. The lookup builder fills
 * an intermediate #ModelParameters table, then selects rule-based read-only flags and unions in
 * MutableTakeoffProperty rows from GetUnionMutableTakoffPropertyToColumnCatalog. The default
 * builder uses MutableTakeoffProperty alone. Static settings are read from app configuration once,
 * when the type is initialized, and feed the category filters.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using Assemble.Common.Core.Utility;
using Assemble.Common.Extensions;
using Assemble.Domain;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Public.Logging;
using Microsoft.Extensions.Logging;
using NewRelic.Api.Agent;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using Constants = Assemble.Domain.Constants;

// ReSharper disable AssignNullToNotNullAttribute

namespace Assemble.Data.Readers
{
    public partial class SqlQueryVisitor
    {
        protected enum Indentation
        {
            Same,
            Inner,
            Outer
        }

        private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

        /// <summary>
        /// Read once at type initialization. A missing setting means false. Any value other than
        /// "true" or "false" (case-insensitive) makes bool.Parse throw, which surfaces as a
        /// TypeInitializationException the first time the class is used.
        /// </summary>
        private static readonly bool IsHardcoreSqlLogging =
            bool.Parse(ConfigurationManagerWrapper.GetAppSetting("HardcoreSqlLogging") ?? "false");

        /// <summary>
        /// A comma-separated list of category names, defaulting to the single name "Duct Systems".
        /// Both category filters below are built from it.
        /// </summary>
        private static readonly string CategorySystemsToFilter =
            ConfigurationManagerWrapper.GetAppSetting("CategorySystemsFilter") ?? "Duct Systems";

        private static readonly Unit _cubicMetersPerMinute = new Unit {Scale = 0.0037854178};

        /// <summary>
        /// Kept as the raw setting text, default ".01"; it is not parsed here.
        /// </summary>
        private static readonly string VarianceTolerance =
            ConfigurationManagerWrapper.GetAppSetting("VarianceTolerance") ?? ".01";

        public static readonly string[] CurtainWallGhostChecks = {"Height", "Width", "SillHeight", "HeadHeight"};
        public static readonly string[] StructuralTrussesGhostChecks = { "Length", "Span" };

        /// <summary>
        /// A WHERE fragment for queries that expose a CategoryName column. With the setting "Duct
        /// Systems, Pipe Systems", each name is trimmed and quoted, giving CategoryName not in
        /// ('Duct Systems','Pipe Systems'). That is followed by the exclusion of every dbo.Category
        /// name flagged IsReferenced = 1.
        /// </summary>
        private static readonly string CategorySystemsFilter =
            $"CategoryName not in ({string.Join(",", CategorySystemsToFilter.Split(',').Select(x => $"'{x.Trim()}'"))}) AND CategoryName not in (SELECT Name FROM dbo.Category WHERE IsReferenced = 1)";

        /// <summary>
        /// Excludes the same names, but for queries that join dbo.Category under alias C. It tests
        /// C.Name and the row's own IsReferenced flag instead of a subquery. A NULL IsReferenced
        /// makes != 1 unknown, so such rows are dropped as well.
        /// </summary>
        private static readonly string CategorySystemsEditFilter =
            $"C.Name not in ({string.Join(",", CategorySystemsToFilter.Split(',').Select(x => $"'{x.Trim()}'"))}) AND C.IsReferenced != 1";

        /// <summary>
        /// Every entry is lower case. The two values taken from Constants are lowered with the
        /// invariant culture, so the list does not change with the current locale.
        /// </summary>
        private static readonly string[] BaseColumns =
        [
            "takeoffquantity",
            "typeid",
            "categoryname",
            "typename",
            "sourceid",
            "modelversionid",
            "modelversiondatasource",
            "externalid",
            "familyname",
            "count",
            "unitcost",
            Constants.TotalCostPropertyName.ToLowerInvariant(),
            Constants.AssembleModelNameProperty.ToLowerInvariant()
        ];

        /// <summary>
        /// Produces one script. It recreates #ModelParameters and fills it with the writable
        /// columns from SourceColumnCatalogLookup for the ids in #SourceIds. It then selects the
        /// requested labels with a read-only flag and unions in MutableTakeoffProperty rows. A
        /// column inherited from the type is stored under the row's TypeId instead of its own
        /// SourceId. The CASE takes the first matching WHEN: Display 'Roughness' with
        /// InheritedFromType 1 gives 1 even for a 'Number' parameter. With InheritedFromType 0, the
        /// 'Number' branch returns the stored IsReadOnly, which the INSERT already limited to 0.
        /// </summary>
        private static string BuildModelParametersSqlSelectUsingLookup(string modelSchema,
            string versionSchema, IEnumerable<string> modelColumns, bool isMerged)
        {
            // With no merge, both strings stay empty. string.Format on an empty template returns
            // an empty string, so no join below gets an extra predicate.
            string sourceDocumentMatch = string.Empty;
            // Left empty, the props CTE has no SourceDocumentId column; only the merged path adds
            // one.
            string joinSourceDocToData = string.Empty;
            // Non-merged queries emit a constant 0 so that both branches of the final UNION still
            // have the same column count and order.
            string zeroOrActualSourceDocCommaPrefix = ",0 as SourceDocumentId";
            // Merged models hold rows from several source documents, so every join on SourceId
            // must also match SourceDocumentId; otherwise ids shared across documents would
            // cross-match.
            if (isMerged)
            {
                // Format template: {0} and {1} are the two table aliases filled in at each join
                // site, for example "S" and "M" for #SourceIds against the lookup.
                sourceDocumentMatch = "and {0}.SourceDocumentId = {1}.SourceDocumentId";
                // The leading space and trailing comma let it sit between "M.SourceId," and
                // "ColumnName", giving "SELECT M.SourceId, M.SourceDocumentId, ColumnName".
                joinSourceDocToData = " M.SourceDocumentId,";
                // This same fragment goes into the INSERT, the DISTINCT select and the unioned
                // MutableTakeoffProperty select. In each one the document id lands second,
                // matching the second column of #ModelParameters and keeping the UNION branches
                // aligned.
                zeroOrActualSourceDocCommaPrefix = ",d.SourceDocumentId";
            }

            // Each column label becomes an N'...' literal with single quotes doubled so it can sit
            // inside the IN list; a null entry yields N''. An empty sequence yields "IN ()", which
            // SQL Server rejects.
            string modelColumnsValues = modelColumns.Select(x => $"N'{x?.Replace("'", "''")}'").StringJoin(",");

            // The script expects a #SourceIds table to exist already in the same session; it is
            // joined but never created here.
            return $@"
                {GetCreateModelParametersTempTable()}

                ;WITH props
                AS
                (
					SELECT M.SourceId,{joinSourceDocToData} ColumnName, IsReadOnly, InheritedFromType
					FROM [{versionSchema}].SourceColumnCatalogLookup M
					INNER JOIN [{modelSchema}].SourceColumnCatalog SCC on M.SCC_PK = SCC.PK
					INNER JOIN #SourceIds S on S.SourceId = M.SourceId {string.Format(sourceDocumentMatch, "S", "M")}
                )
        
                INSERT INTO #ModelParameters
                SELECT
                     case when p.InheritedFromType = 1 then d.TypeId else p.SourceId end as SourceId
                    {zeroOrActualSourceDocCommaPrefix}
	                ,p.ColumnName
                    ,0 as SourceColumnCatalogId
	                ,p.InheritedFromType
	                ,p.IsReadOnly
                    ,d.IsType
                    ,d.TypeId
	                ,d.CategoryId	
	                ,CC.DataType
	                ,CC.Display
	                ,CC.SourceParameterType
	                ,CC.ReferencedCategory
	                ,CC.SourceStorageType
	                ,CC.IsAssemble
	                ,CC.SourceParameterGroup
	                ,CC.PropertyName
                    FROM props as p
                    INNER JOIN [{versionSchema}].Data as d
	                on p.SourceId = d.SourceId {string.Format(sourceDocumentMatch, "p", "d")}
                    INNER JOIN [{versionSchema}].ColumnCatalog as CC 
	                on p.ColumnName = CC.ColumnName  
                    WHERE p.IsReadOnly = 0

			        SELECT DISTINCT
				        D.SourceId
                        {zeroOrActualSourceDocCommaPrefix}
				        ,CC.DataType
				        ,CC.SourceParameterType
                        ,D.InheritedFromType IsType
				        ,COALESCE(D.ColumnName, M.Name) as Name
				        ,COALESCE(M.Label, D.Display) as Label 	
				        ,CASE
					        WHEN D.Display like '%Lookup%' THEN 1
					        WHEN D.Display in ('Desired Number of Risers') AND D.InheritedFromType = 0 THEN 1
					        WHEN D.Display in ('Roughness', 'Absorptance', 'Begin with Riser', 'End with Riser', 'Chairs', 'Middle Stringers') AND D.InheritedFromType = 1 THEN 1
					        WHEN D.Display in ('Automatically Embed', 'Structural', 'Monolithic Stairs') AND D.SourceParameterType = 'YesNo' THEN 1  
					        WHEN D.SourceParameterType in ('Text', 'Integer', 'Number', 'URL', 'YesNo', 'Currency') THEN D.IsReadOnly  --Revit Parameter
					        WHEN D.SourceParameterType in ('Invalid', 'Text') AND D.SourceStorageType = 'Integer' AND E.Id IS NOT NULL  THEN D.IsReadOnly   --enumeration with mapping in assemble		    
					        WHEN D.ReferencedCategory IS NOT NULL AND D.ReferencedCategory <> 'Levels' AND D.SourceStorageType = 'ElementId' THEN D.IsReadOnly
					        WHEN D.SourceParameterType is NULL AND M.Name IS NOT NULL THEN 0	--ours like AssembleTotalCost, ColorOverrides
					        ELSE 1 END 
                        as IsReadOnly
				    FROM #ModelParameters as D  
				    INNER JOIN dbo.Category as C 
					    on C.Id = D.CategoryId
				    INNER JOIN [{versionSchema}].ColumnCatalog CC
					    ON D.ColumnName = CC.ColumnName
					    and (cc.TableName = 'Data' OR cc.ColumnName = 'UnitCost')
				    LEFT OUTER JOIN dbo.MutableTakeoffProperty as M 
					    on M.Name = D.ColumnName
				    LEFT OUTER JOIN dbo.EnumerationMap as E 
					    on E.PropertyName = D.PropertyName AND (E.CategoryName IS NULL OR E.CategoryName like '%' +  C.Name + '%')	
				    where D.SourceId is not null and COALESCE(M.Label, D.Display) in ({modelColumnsValues}) 

                    union
                
                    {GetUnionMutableTakoffPropertyToColumnCatalog(versionSchema, zeroOrActualSourceDocCommaPrefix,
                string.Format(sourceDocumentMatch, "s", "d"), modelColumnsValues)}
            ";
        }

        /// <summary>
        /// The INSERT in BuildModelParametersSqlSelectUsingLookup has no column list, so this
        /// column order must match its SELECT exactly: SourceDocumentId second, then ColumnName,
        /// SourceColumnCatalogId and the rest. Every column is nullable, so the non-merged constant
        /// 0 and merged real ids fit the same layout.
        /// </summary>
        private static string GetCreateModelParametersTempTable()
        {
            // The temp table is dropped first so the script can run again on the same connection
            // without failing on CREATE.
            return @"			    
                IF OBJECT_ID('tempdb..#ModelParameters') IS NOT NULL
					DROP TABLE #ModelParameters

			    CREATE TABLE #ModelParameters
			    (
					[SourceId] [bigint] NULL,
                    [SourceDocumentId] [bigint] NULL,
					[ColumnName] [nvarchar](128) NULL,
					[SourceColumnCatalogId] [int] NULL,
					[InheritedFromType] [bit] NULL,
					[IsReadOnly] [bit] NULL,
					[IsType] [bit] NULL,
					[TypeId] [bigint] NULL,
					[CategoryId] [int] NULL,
					[DataType] [nvarchar](50) NULL,
					[Display] [nvarchar](255) NULL,
					[SourceParameterType] [nvarchar](255) NULL,
					[ReferencedCategory] [nvarchar](255) NULL,
					[SourceStorageType] [nvarchar](255) NULL,
					[IsAssemble] [bit] NULL,
					[SourceParameterGroup] [nvarchar](255) NULL,
					[PropertyName] [nvarchar](255) NULL
			    )
            ";
        }

        /// <summary>
        /// Adds instance-level MutableTakeoffProperty rows (IsType = 0) with update types 0, 1 or
        /// 3, always marked writable. TakeoffQuantity is always excluded.
        /// </summary>
        private static string GetUnionMutableTakoffPropertyToColumnCatalog(string versionSchema,
            string zeroOrActualSourceDocCommaPrefix, string joinSourceDocToData, string whereModelColumnsIn)
        {
            // The column list (SourceId, optional SourceDocumentId, DataType, SourceParameterType,
            // IsType, Name, Label, read-only flag) must line up one for one with the DISTINCT
            // select it is unioned to. joinSourceDocToData arrives already formatted: "and
            // s.SourceDocumentId = d.SourceDocumentId" when merged, empty otherwise. The
            // MutableTakeoffProperty join has no key, so every instance row pairs with every
            // qualifying property. The ColumnCatalog join then keeps only properties that exist as
            // columns in this version.
            return
                $@"
                    select 
	                    d.SourceId 
                        {zeroOrActualSourceDocCommaPrefix}
	                    ,cc.DataType
	                    ,null SourceParameterType
	                    ,d.IsType 
	                    ,m.Name
	                    ,m.Label
	                    ,0 [ReadOnly]
                    from #SourceIds s
                    inner join [{versionSchema}].Data d
	                    on s.SourceId = d.SourceId {joinSourceDocToData}
                    inner join MutableTakeoffProperty m
	                    on (d.IsType = 0 and (m.RevitUpdateType = 1 OR m.RevitUpdateType = 3 OR m.RevitUpdateType = 0))
                    inner join [{versionSchema}].ColumnCatalog cc
	                    on cc.ColumnName = m.Name       
                    where m.Name != 'TakeoffQuantity' and m.Label in ({whereModelColumnsIn}) ";
        }

        /// <summary>
        /// Builds editable properties only from MutableTakeoffProperty: type rows use update types
        /// 1 or 3, and instance rows also allow 0. Used when no source column catalog lookup is
        /// involved.
        /// </summary>
        private static string BuildDefaultModelParametersSql(string versionSchema, IEnumerable<string> modelColumns, bool isMerged)
        {
            // Unlike the lookup builder, the aliases here are fixed, so the predicate is written
            // out in full rather than as a format template.
            string sourceDocumentMatch = string.Empty;
            // A placeholder column so merged and non-merged scripts return the same number of
            // columns. It starts with a comma because it follows d.SourceId.
            string zeroOrActualSourceDocCommaSuffix = ",0 as SourceDocumentId";
            if (isMerged)
            {
                sourceDocumentMatch = "and s.SourceDocumentId = d.SourceDocumentId";
                zeroOrActualSourceDocCommaSuffix = ",d.SourceDocumentId";
            }

            // Uses the same quoting as the lookup builder. A label Door's Width becomes N'Door''s
            // Width', and two labels A and B become N'A',N'B'.
            string modelColumnsValues = modelColumns.Select(x => $"N'{x?.Replace("'", "''")}'").StringJoin(",");
            // Returns one result set and creates no temp table, but still reads #SourceIds. A Data
            // row can match only one branch, since IsType is 1 in one branch and 0 in the other.
            // UNION still removes repeated rows, such as those caused by duplicate ids in
            // #SourceIds.
            return $@"
                select 
	                d.SourceId
                    {zeroOrActualSourceDocCommaSuffix}
	                ,cc.DataType
	                ,null SourceParameterType
	                ,d.IsType 
	                ,m.Name
	                ,m.Label
	                ,0 [ReadOnly]
                from #SourceIds s
                inner join [{versionSchema}].Data d
	                on s.SourceId = d.SourceId {sourceDocumentMatch}
                inner join MutableTakeoffProperty m
	                on (d.IsType = 1 and (m.RevitUpdateType = 1 OR m.RevitUpdateType = 3))
                inner join [{versionSchema}].ColumnCatalog cc
	                on cc.ColumnName = m.Name
                where m.Name != 'TakeoffQuantity'and m.Label in ({modelColumnsValues})
                union
                select 
	                d.SourceId 
                    {zeroOrActualSourceDocCommaSuffix}
	                ,cc.DataType
	                ,null SourceParameterType
	                ,d.IsType
	                ,m.Name
	                ,m.Label
	                ,0 [ReadOnly]
                from #SourceIds s
                inner join [{versionSchema}].Data d
	                on s.SourceId = d.SourceId {sourceDocumentMatch}
                inner join MutableTakeoffProperty m
	                on (d.IsType = 0 and (m.RevitUpdateType = 1 OR m.RevitUpdateType = 3 OR m.RevitUpdateType = 0))
                inner join [{versionSchema}].ColumnCatalog cc
	                on cc.ColumnName = m.Name       
                where m.Name != 'TakeoffQuantity' and m.Label in ({modelColumnsValues})  
                ";
        }

        /// <summary>
        /// sourceIdQuery and filterProperties are inserted verbatim; filterProperties must already
        /// be a valid, quoted SQL list.
        /// </summary>
        public static string BuildImportableInfoSqlOnce(string sourceIdQuery, string modelSchema, string versionSchema,
            string filterProperties, bool hasSourceColumnCatalog, bool hasSourceColumnCatalogLookup)
        {
            // The defaults describe the plain SourceColumnCatalog path. props yields PK, and S,
            // joined back on that PK, supplies the row columns and reports its PK as
            // SourceColumnCatalogId.
            var sourceColumnCatalogId = ",S.PK as SourceColumnCatalogId";
            // The alias the INSERT reads SourceId, ColumnName, InheritedFromType and IsReadOnly
            // from. The type-inheritance test always reads p.InheritedFromType, whatever this is
            // set to.
            var from = "S";
            // The join goes back to the same table props selected from. In this mode props carries
            // only PK, ColumnName, IsReadOnly and InheritedFromType, and the INSERT also needs
            // SourceId.
            var joinSCC = $@"inner join [{versionSchema}].SourceColumnCatalog as S 
		                on S.PK = p.PK";
            // With the lookup table, column data comes straight from the props CTE (alias p) and
            // the SourceColumnCatalog join is left out, so there is no PK to report and 0 is used
            // instead.
            if (hasSourceColumnCatalogLookup)
            {
                sourceColumnCatalogId = ",0 as SourceColumnCatalogId";
                // p works because the lookup variant of the props query already selects SourceId,
                // ColumnName, IsReadOnly and InheritedFromType.
                from = "p";
                joinSCC = string.Empty;
            }

            // Without a source column catalog, only MutableTakeoffProperty rows are returned. Here
            // instance rows use update types 2 or 3, unlike the edit queries, which use 0, 1 or 3.
            if (hasSourceColumnCatalog)
            {
                // Both variants keep only writable columns named in filterProperties, for ids from
                // the SourceIds CTE. The lookup variant reaches the model schema's
                // SourceColumnCatalog through SCC_PK. The plain variant reads the version schema's
                // catalog directly. The final select returns only SourceId, Name and the
                // CASE-derived flag, with no SourceDocumentId and no DataType.
                var query = hasSourceColumnCatalogLookup ?
                    $@"SELECT M.SourceId, ColumnName, IsReadOnly as IsReadOnly, InheritedFromType
                        FROM [{versionSchema}].SourceColumnCatalogLookup as M 
				        INNER JOIN [{modelSchema}].SourceColumnCatalog as SCC on M.SCC_PK = SCC.PK
                        INNER JOIN SourceIds as SS 
                            on SS.SourceId = M.SourceId
                        WHERE IsReadOnly = 0
                            AND ColumnName IN ({filterProperties})"
                    : $@"SELECT PK, ColumnName, IsReadOnly as IsReadOnly, InheritedFromType
                        FROM [{versionSchema}].SourceColumnCatalog as M 	
                        INNER JOIN SourceIds as SS 
                            on SS.SourceId = M.SourceId
                        WHERE IsReadOnly = 0
                            AND ColumnName IN ({filterProperties})";
                // This #ModelParameters has no SourceDocumentId column, so its layout differs from
                // GetCreateModelParametersTempTable.
                return $@"
			    IF OBJECT_ID('tempdb..#ModelParameters') IS NOT NULL
				    DROP TABLE #ModelParameters

			    create table #ModelParameters
			    (
				    [SourceId] [bigint] NULL,
				    [ColumnName] [nvarchar](128) NULL,
				    [SourceColumnCatalogId] [int] NULL,
				    [InheritedFromType] [bit] NULL,
				    [IsReadOnly] [bit] NULL,
				    [IsType] [bit] NULL,
				    [TypeId] [bigint] NULL,
				    [CategoryId] [int] NULL,
				    [DataType] [nvarchar](50) NULL,
				    [Display] [nvarchar](255) NULL,
				    [SourceParameterType] [nvarchar](255) NULL,
				    [ReferencedCategory] [nvarchar](255) NULL,
				    [SourceStorageType] [nvarchar](255) NULL,
				    [IsAssemble] [bit] NULL,
				    [SourceParameterGroup] [nvarchar](255) NULL,
				    [PropertyName] [nvarchar](255) NULL
			    )
            
                ; with SourceIds as ({sourceIdQuery})
                , props --(Name, Label, Context, EditType, [Required],MinimumValue, Mask, ParameterGroup, IsReadOnly, IsAssemble, ReferencedCategory, DataType)
                AS
                (
                    {query}
                )
        
                INSERT INTO #ModelParameters
                SELECT
                     case when p.InheritedFromType = 1 then D.TypeId else {from}.SourceId end as SourceId
	                ,{from}.ColumnName
                    {sourceColumnCatalogId}
	                ,{from}.InheritedFromType
	                ,{from}.IsReadOnly
                    ,D.IsType
                    ,D.TypeId
	                ,D.CategoryId	
	                ,CC.DataType
	                ,CC.Display
	                ,CC.SourceParameterType
	                ,CC.ReferencedCategory
	                ,CC.SourceStorageType
	                ,CC.IsAssemble
	                ,CC.SourceParameterGroup
	                ,CC.PropertyName
                    FROM props as p
                    {joinSCC}
                    inner join [{versionSchema}].Data as D 
	                    on {from}.SourceId = D.SourceId  
                    inner join [{versionSchema}].ColumnCatalog as CC 
	                    on {from}.ColumnName = CC.ColumnName  

			     SELECT	DISTINCT
				    D.SourceId,
				    COALESCE(D.ColumnName, M.Name) as Name,
				    CASE
					    WHEN D.Display like '%Lookup%' THEN 1
					    WHEN D.Display in ('Desired Number of Risers') AND D.InheritedFromType = 0 THEN 1
					    WHEN D.Display in ('Roughness', 'Absorptance', 'Begin with Riser', 'End with Riser', 'Chairs', 'Middle Stringers') AND D.InheritedFromType = 1 THEN 1
					    WHEN D.Display in ('Automatically Embed', 'Structural', 'Monolithic Stairs') AND D.SourceParameterType = 'YesNo' THEN 1  
					    WHEN D.SourceParameterType in ('Text', 'Integer', 'Number', 'URL', 'YesNo', 'Currency') THEN D.IsReadOnly  --Revit Parameter
					    WHEN D.SourceParameterType in ('Invalid', 'Text') AND D.SourceStorageType = 'Integer' AND E.Id IS NOT NULL  THEN D.IsReadOnly   --enumeration with mapping in assemble		    
					    WHEN D.ReferencedCategory IS NOT NULL AND D.ReferencedCategory <> 'Levels' AND D.SourceStorageType = 'ElementId' THEN D.IsReadOnly
					    WHEN D.SourceParameterType is NULL AND M.Name IS NOT NULL THEN 0	--ours like AssembleTotalCost, ColorOverrides
					    ELSE 1 END as IsReadOnly
				    FROM #ModelParameters as D  
				    INNER JOIN dbo.Category as C 
					    on C.Id = D.CategoryId
				    LEFT OUTER JOIN dbo.MutableTakeoffProperty as M 
					    on M.Name = D.ColumnName
				    LEFT OUTER JOIN dbo.EnumerationMap as E 
					    on E.PropertyName = D.PropertyName AND (E.CategoryName IS NULL OR E.CategoryName like '%' +  C.Name + '%')	
				    WHERE D.SourceId is not null
                    AND IsReadOnly = 0";
            }

            // UNION ALL is used here; the IsType = 1 and IsType = 0 branches cannot produce the
            // same row, so no duplicates are lost.
            return $@"
                    with SourceIds as ({sourceIdQuery})
                    select 
	                    d.SourceId, 
	                    cc.DataType,
	                    null SourceParameterType,
	                    d.IsType, 
	                    m.Name,
	                    m.Label,
	                    0 [ReadOnly]
                    from SourceIds s
                    inner join [{versionSchema}].Data d
	                    on s.SourceId = d.SourceId
                    inner join MutableTakeoffProperty m
	                    on (d.IsType = 1 and (m.RevitUpdateType = 1 OR m.RevitUpdateType = 3))
                    inner join [{versionSchema}].ColumnCatalog cc
	                    on cc.ColumnName = m.Name
                    where m.Name != 'TakeoffQuantity'
                    union all
                    select 
	                    d.SourceId, 
	                    cc.DataType,
	                    null SourceParameterType,
	                    d.IsType, 
	                    m.Name,
	                    m.Label,
	                    0 [ReadOnly]
                    from SourceIds s
                    inner join [{versionSchema}].Data d
	                    on s.SourceId = d.SourceId
                    inner join MutableTakeoffProperty m
	                    on (d.IsType = 0 and (m.RevitUpdateType = 2 OR m.RevitUpdateType = 3))
                    inner join [{versionSchema}].ColumnCatalog cc
	                    on cc.ColumnName = m.Name       
                    where m.Name != 'TakeoffQuantity'";
        }

        /// <summary>
        /// Returns an empty string when there are no properties, so callers can append the result
        /// unconditionally. Labels get the " (Assemble Property)" suffix, and nvarchar types are
        /// reported as "string".
        /// </summary>
        private static string AssemblePropsSqlSnippet(string versionSchema, IEnumerable<string> assembleProperties,
            string zeroOrActualSourceDocCommaSuffix = "", string joinSourceDocToData = "")
        {
            // Null is tested before Any() so Any() is never called on null. Any() enumerates the
            // sequence once and the Select below enumerates it again, so a lazily built sequence
            // runs twice.
            if (assembleProperties == null || !assembleProperties.Any())
            {
                return string.Empty;
            }

            // Needs a @projectId parameter and the #SourceIds table.
            // zeroOrActualSourceDocCommaSuffix is placed between "d.SourceId," and the DataType
            // expression, so a non-empty value must end with its own comma, as in
            // "d.SourceDocumentId,". A property with Display "Fire Rating" and type nvarchar(50)
            // yields Label "Fire Rating (Assemble Property)" and DataType "string". A type with no
            // PropertyType match yields a NULL DataType through the left join.
            return
                $@"
                --assemble properties                           
                    select 
	                    d.SourceId, 
                        {zeroOrActualSourceDocCommaSuffix}
	                    case when pt.SqlDataType like 'nvarchar%' then 'string' else pt.SqlDataType end as DataType,
	                    null SourceParameterType,
	                    d.IsType, 
	                    ascc.ColumnName as Name,
	                    ascc.Display + ' (Assemble Property)' as Label,
	                    0 [ReadOnly]
                    from #SourceIds s
                    inner join [{versionSchema}].Data d on s.SourceId = d.SourceId {joinSourceDocToData}
                    inner join AssemblePropertyColumnCatalog ascc on ascc.ProjectId = @projectId and IsDeleted = 0 and IsHidden = 0                        
                        and ascc.Display in ({assembleProperties.Select(x => $"N'{x?.Replace("'", "''")}'").StringJoin(",")})
                    left join PropertyType pt on ascc.Type = pt.Name ";
        }
    }

}
