/*
 * Builds the text of the variance-comparison part of a T-SQL query by appending to the visitor's
 * shared _stringBuilder. For each compared version pair, VisitJoinedInstancesCte writes a
 * Joined_Instances CTE that full-outer-joins primary instances (alias A) to secondary instances
 * (alias B) and labels every row as new, omitted, recurrent or type-changed. It then writes a
 * Filtered_Joined_Instances CTE that refines those labels against VarianceTolerance.
 * VisitVarianceGroups writes a groups CTE that reads an instances CTE and rolls rows up by
 * grouping columns, version pair, type and optionally instance. Each CTE written here starts with
 * a comma, so an earlier CTE must already have opened the WITH list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assemble.Common.Extensions;
using Assemble.Domain;
using Assemble.Domain.Entities.Takeoff;

namespace Assemble.Data.Readers
{
	public partial class SqlQueryVisitor
	{
		/// <summary>
		/// Writes the groups CTE. Every column is either a SUM, a value kept only when all rows in
		/// the group agree, or a grouping column. This lets ROLLUP subtotal rows show shared values
		/// and blank out values that differ.
		/// </summary>
		protected virtual Query VisitVarianceGroups(Query query, IEnumerable<string> typeComparisonProperties)
		{
			EnterComment();
			// Short alias for the type-id column name. It is used in the CASE expressions below
			// that depend on whether a row sits at or below the type level of the rollup.
			var idTerm = Constants.AssembleTypeIdPropertyName;

		_stringBuilder.Append($",groups");
		AppendNewLine(Indentation.Inner);
		AppendNewLine(Indentation.Same);
		_stringBuilder.Append($"AS (");
		_stringBuilder.Append($"SELECT");
		AppendNewLine(Indentation.Same);
		// A group whose rows all come from one version keeps that id. A mixed group falls through
		// to the per-pair WHEN branches, and a mix that matches no pair gives NULL.
		_stringBuilder.Append("CASE WHEN Max(ModelVersionId) = Min(ModelVersionId) THEN Max(ModelVersionId) ");
		AppendNewLine(Indentation.Inner);
		foreach (var comparisonVersionPair in this._comparisonVersionPairs)
		{
			// ModelVersionPair is the two version ids written side by side as one literal, the
			// same way Joined_Instances builds it. For example, primary 12 and secondary 7 give
			// 127, so that group reports version 12.
			_stringBuilder.Append($"WHEN ModelVersionPair = {comparisonVersionPair.PrimaryModelVersionId}{comparisonVersionPair.SecondaryModelVersionId} THEN {comparisonVersionPair.PrimaryModelVersionId}");
			AppendNewLine();
		}
		AppendNewLine(Indentation.Outer);
		_stringBuilder.Append("ELSE NULL END as ModelVersionId, ");
		AppendNewLine(Indentation.Same);


		VisitConsistencyValueDefinition(query, Constants.AssembleModelNameProperty, true, true, "", null);
		AppendNewLine();

		// Instance-level columns are selected only when instances are requested; the GROUP BY
		// ROLLUP below adds the instance id under the same condition.
		if (query.WithInstances)
		{
			AppendNewLine();
			_stringBuilder.Append($"{Constants.AssembleIdPropertyName},");
			AppendNewLine(Indentation.Same);
			// On ROLLUP subtotal rows the instance id is NULL, so SourceId is blanked there rather
			// than showing the Max of many instances.
			_stringBuilder.Append($"CASE WHEN {Constants.AssembleIdPropertyName} IS NULL THEN NULL ELSE Max(SourceId) END as SourceId,");
			AddIdentityProviderExtras(query, true, true, string.Empty);
		}
		AppendNewLine();

		VisitConsistencyValueDefinition(query, Constants.AssembleTypeIdPropertyName, true, true, string.Empty);
		AppendNewLine();

		// The same pattern applies at the type level: subtotal rows above the type have a NULL
		// type id and get no TypeId.
		_stringBuilder.Append($"CASE WHEN {idTerm} IS NULL THEN NULL ELSE Max(TypeId) END as TypeId,");
		AppendNewLine();

		// Each caller-supplied type comparison property gets its own consistency column, written
		// the same way as the model name and type id columns.
		foreach (var comparisonProperty in typeComparisonProperties)
		{
			VisitConsistencyValueDefinition(query, comparisonProperty, true, true, string.Empty);
			AppendNewLine();
		}

		VisitAssemblyCodeAggregateSelect(query, "A.", false, true);

		VisitConsistencyValueDefinition(query, "CategoryName", true, true, string.Empty);
		VisitConsistencyValueDefinition(query, "PrimaryTakeoffQuantity", true, false, string.Empty);
		VisitConsistencyValueDefinition(query, "SecondaryTakeoffQuantity", true, false, string.Empty);
		// A group keeps its takeoff quantity only when every row shares one quantity; a mix gives
		// NULL.
		_stringBuilder.Append($" [TakeoffQuantity] = CASE WHEN Max([TakeoffQuantity]) = Min([TakeoffQuantity]) THEN Max([TakeoffQuantity]) ELSE NULL END,");
		AppendNewLine();
		// At type level or below, Max is enough. Higher up, the name is kept only when all rows
		// agree, and COALESCE to '' treats NULL and empty as the same value. A NULL row mixed with
		// a named row therefore yields NULL.
		_stringBuilder.Append($"[FamilyName] = CASE WHEN {idTerm} is not null THEN Max([FamilyName]) ELSE CASE WHEN Max(COALESCE([FamilyName],'')) = Min(COALESCE([FamilyName],'')) THEN Max([FamilyName]) ELSE NULL END END,");
		AppendNewLine();
		_stringBuilder.Append($"[TypeName] = CASE WHEN {idTerm} is not null THEN Max([TypeName]) ELSE CASE WHEN Max(COALESCE([TypeName],'')) = Min(COALESCE([TypeName],'')) THEN Max([TypeName]) ELSE NULL END END,");
		AppendNewLine();

		{
			// Count is the net change in instance count. For example, 5 primary and 3 secondary
			// instances in a group give 2.
			_stringBuilder.Append($"[Count] = Sum(Primary_Count) - Sum(Secondary_Count),");
			AppendNewLine();
			_stringBuilder.Append($"[Primary_{Constants.TotalCostPropertyName}] = Sum([Primary_{Constants.TotalCostPropertyName}]),");
			AppendNewLine();
			_stringBuilder.Append($"[Secondary_{Constants.TotalCostPropertyName}] = Sum([Secondary_{Constants.TotalCostPropertyName}]),");
			AppendNewLine();
			// Variance total cost is summed with NULL counted as 0, so one missing cost does not
			// turn the whole group's sum into NULL.
			_stringBuilder.Append($"[{Constants.TotalCostPropertyName}] = Sum(ISNULL([{Constants.TotalCostPropertyName}],0)),");
			AppendNewLine();
			// When the detailed labels differ, the group falls back to NewOrOmitted. That value
			// folds New-TypeChanged into New and Omitted-TypeChanged into Omitted. Only when those
			// still differ is the group reported as 'Mixed'.
			_stringBuilder.Append(@"[InstanceDifference] = CASE WHEN Max(InstanceDifference) = Min(InstanceDifference) THEN Max(InstanceDifference) WHEN Max(NewOrOmitted) = Min(NewOrOmitted) THEN Max(NewOrOmitted) ELSE 'Mixed' END,");
			AppendNewLine();
			_stringBuilder.Append(@"[CombinedInstanceDifference] = CASE WHEN Max(CombinedInstanceDifference) = Min(CombinedInstanceDifference) THEN Max(CombinedInstanceDifference) ELSE 'Mixed' END,");
			AppendNewLine();
			_stringBuilder.Append("Sum(Primary_Count) as Primary_Count,");
			AppendNewLine();
			_stringBuilder.Append("Sum(Secondary_Count) as Secondary_Count,");
			AppendNewLine();
			// A unit cost is kept only when all rows agree, with NULL compared as 0. Otherwise the
			// column gets int.MinValue, which the caller must read as "costs differ" rather than
			// as a real cost.
			_stringBuilder.Append($@"[Primary_UnitCost] = CASE WHEN Max(ISNULL(Primary_UnitCost,0)) = Min(ISNULL(Primary_UnitCost,0)) THEN Min(Primary_UnitCost) ELSE {int.MinValue} END,");
			AppendNewLine();
			_stringBuilder.Append($@"[Secondary_UnitCost] = CASE WHEN Max(ISNULL(Secondary_UnitCost,0)) = Min(ISNULL(Secondary_UnitCost,0)) THEN Min(Secondary_UnitCost) ELSE {int.MinValue} END,");
			AppendNewLine();
			// This line has no trailing comma; each following column supplies its own leading
			// comma instead.
			_stringBuilder.Append($@"[UnitCost] = CASE WHEN Max(UnitCost) = Min(UnitCost) THEN Min(UnitCost) ELSE {int.MinValue}  END");
			AppendNewLine();
			_stringBuilder.Append(",Sum(Primary_TakeoffQuantityValue) as Primary_TakeoffQuantityValue");
			AppendNewLine();
			_stringBuilder.Append(",Sum(Secondary_TakeoffQuantityValue) as Secondary_TakeoffQuantityValue");
			AppendNewLine();
			// Variance is computed only when the whole group uses one takeoff quantity, so values
			// in different quantities are never subtracted. For example, primary values 10 and 4
			// against secondary 6 give 8.
			_stringBuilder.Append(",Variance = CASE WHEN Max([TakeoffQuantity]) = Min([TakeoffQuantity]) THEN Sum( ISNULL(Primary_TakeoffQuantityValue,0)) - Sum(ISNULL(Secondary_TakeoffQuantityValue,0)) ELSE NULL END");
			AppendNewLine();
		}



		VisitHierarchyGroupBySelect(query, string.Empty, true);
		AppendNewLine();

		VisitHierarchyAdditionalColumns(query, this._primaryModelVersionColumnCatalog, GetVarianceAdditionalColumnGroupingLevel);
		AppendNewLine();

		// ModelVersionPair is one of the ROLLUP keys, so it is selected bare.
		_stringBuilder.Append($",ModelVersionPair");
		AppendNewLine();

		VisitHierarchyGroupingDescription(query, true, true, true);

		AppendNewLine();
		_stringBuilder.Append("FROM instances ");
		AppendNewLine();
		// None and All both skip filtering. Any other combination of flags adds one condition per
		// set flag, and the conditions are joined with OR.
		if (query.VarianceFilter != VarianceFilter.None && query.VarianceFilter != VarianceFilter.All)
		{
			var vfFilters = new List<string>();
			if (query.VarianceFilter.HasFlag(VarianceFilter.New))
			{
				vfFilters.Add("InstanceDifference = 'New'");
			}

			if (query.VarianceFilter.HasFlag(VarianceFilter.Omitted))
			{
				vfFilters.Add("InstanceDifference = 'Omitted'");
			}

			if (query.VarianceFilter.HasFlag(VarianceFilter.ModifiedRecurrant))
			{
				vfFilters.Add("InstanceDifference = 'Recurrent-Changed'");
			}

			if (query.VarianceFilter.HasFlag(VarianceFilter.Recurrent))
			{
				vfFilters.Add("InstanceDifference = 'Recurrent'");
			}

			if (query.VarianceFilter.HasFlag(VarianceFilter.TypeOnly))
			{
				// The LIKE patterns catch the hyphenated labels: 'New-TypeOnly' and
				// 'Omitted-TypeOnly' here, and 'New-TypeChanged' and 'Omitted-TypeChanged' for the
				// next flag.
				vfFilters.Add("InstanceDifference LIKE '%TypeOnly%'");
			}

			if (query.VarianceFilter.HasFlag(VarianceFilter.TypeModOnly))
			{
				vfFilters.Add("InstanceDifference LIKE '%TypeChanged%'");
			}



			// WHERE is written only when at least one of the flags above produced a condition.
			if (vfFilters.Count > 0)
			{
				AppendNewLine();
				_stringBuilder.Append($"WHERE {string.Join(" OR ", vfFilters)}");
			}
		}


		AppendNewLine();
		// Without a group specification clause, rows are grouped by CategoryName.
		var groupByColumns = query.GroupSpecification != null && !string.IsNullOrEmpty(query.GroupSpecification.GroupByClauseWithCollate) ? query.GroupSpecification.GroupByClauseWithCollate : "CategoryName";
		// ROLLUP produces subtotals from right to left. For example, ROLLUP(CategoryName,
		// ModelVersionPair, TypeId) yields rows per (category, pair, type), per (category, pair),
		// per category, and a grand total.
		_stringBuilder.Append($"GROUP BY Rollup({groupByColumns}, ModelVersionPair, {Constants.AssembleTypeIdPropertyName}");
		if (query.WithInstances)
		{
			_stringBuilder.Append($", {Constants.AssembleIdPropertyName}");
		}
		_stringBuilder.Append(")");
		AppendNewLine(Indentation.Outer);
		AppendNewLine(Indentation.Same);
		// Closes the groups CTE opened by "AS (" above.
		_stringBuilder.Append(")");
		ExitComment();
		return query;
	}

	/// <summary>
	/// Writes the primary and secondary instance CTEs for one version pair, then the
	/// Joined_Instances and Filtered_Joined_Instances CTEs for that pair. The CteSuffix on each
	/// name keeps the CTEs of several pairs distinct in one statement.
	/// </summary>
	protected virtual Query VisitJoinedInstancesCte(Query query, ColumnCatalogPair versionPair)
	{
		EnterComment();
		// The WHERE clause is built from the primary catalog only, and the same clause is passed
		// to both the primary and the secondary instance CTEs.
		var pWhereGenerator = query.GetWhereClauseGenerator(versionPair.PrimaryVersionColumnCatalog);
		var whereClause = GetWhereClause(null, pWhereGenerator, true);
		VisitPrimaryInstances(query, versionPair, whereClause);
		VisitSecondaryInstances(query, versionPair, whereClause);



		var sourceProperty = versionPair.ComparisonProperties.SourceProperty;
		var typeProperty = versionPair.ComparisonProperties.TypeProperty;



		// The secondary quantity map is built once here and handed to VisitTotalCostForVariance
		// further down.
		var secondaryQuantityMap = GetSecondaryQuantityMap(versionPair.PrimaryVersionColumnCatalog, versionPair.SecondaryVersionColumnCatalog, query.AdditionalColumns);
		_stringBuilder.Append($",Joined_Instances_{versionPair.CteSuffix}");
		AppendNewLine();
		_stringBuilder.Append($"AS (");
		AppendNewLine(Indentation.Inner);
		_stringBuilder.Append("SELECT");
		AppendNewLine();
		_stringBuilder.Append($"{versionPair.PrimaryVersionColumnCatalog.ModelVersionId} as [Primary_ModelVersionId], {versionPair.SecondaryVersionColumnCatalog.ModelVersionId} as [Secondary_ModelVersionId],"); //used for consistency values
		// The pair id is the two version ids written one after the other. VisitVarianceGroups
		// matches against the same concatenation.
		_stringBuilder.Append($"{versionPair.PrimaryVersionColumnCatalog.ModelVersionId}{versionPair.SecondaryVersionColumnCatalog.ModelVersionId} as ModelVersionPair,");
		AppendNewLine();

		// Each shared column takes A's value and falls back to B's, so rows that exist only in the
		// secondary version still carry identity and model data.
		_stringBuilder.Append("CASE WHEN A.[ModelVersionId] IS NULL THEN B.[ModelVersionId] ELSE A.[ModelVersionId] END as [ModelVersionId],");
		AppendNewLine();
		_stringBuilder.Append($"CASE WHEN A.[{Constants.AssembleModelNameProperty}] IS NULL THEN B.[{Constants.AssembleModelNameProperty}] ELSE A.[{Constants.AssembleModelNameProperty}] END as [{Constants.AssembleModelNameProperty}],");
		AppendNewLine();
		_stringBuilder.Append($"CASE WHEN A.{Constants.AssembleIdPropertyName} is null THEN B.{Constants.AssembleIdPropertyName} ELSE A.{Constants.AssembleIdPropertyName} END AS {Constants.AssembleIdPropertyName},");
		AppendNewLine();
		_stringBuilder.Append($"CASE WHEN A.{Constants.AssembleTypeIdPropertyName} is null THEN B.{Constants.AssembleTypeIdPropertyName} ELSE A.{Constants.AssembleTypeIdPropertyName} END AS {Constants.AssembleTypeIdPropertyName},");
		AppendNewLine();



		// Handle is included only when ShouldHaveHandle allows it; otherwise the column is absent
		// from this CTE.
		if (ShouldHaveHandle(query))
		{
			_stringBuilder.Append("CASE WHEN A.Handle is null THEN B.Handle ELSE A.Handle END AS Handle,");
			AppendNewLine();
		}
		
		//if original data was Forge...then we need to grab the ExternalId also
		if (_comparisonVersionPairs != null)
		{
			// ExternalId is added for every pair if any comparison pair's primary catalog uses the
			// Forge id provider.
			if (_comparisonVersionPairs.Any(cp => cp.PrimaryVersionColumnCatalog.UniqueIdProvider is ForgeAssembleIdProvider))
			{
				_stringBuilder.Append("CASE WHEN A.ExternalId is null THEN B.ExternalId ELSE A.ExternalId END AS ExternalId,");
				AppendNewLine();
			}
		}



		VisitAssemblyCodeSelect(query, versionPair.SecondaryVersionColumnCatalog, "B.", false);


		_stringBuilder.Append($"CASE WHEN A.SourceId is null THEN B.SourceId ELSE A.SourceId END AS SourceId,");
		AppendNewLine();

		// B's TypeId replaces A's only when A's is null and B's is present. If both are null, A's
		// null is kept.
		_stringBuilder.Append($"CASE WHEN A.TypeId is null AND B.TypeId is not null THEN B.TypeId ELSE A.TypeId END AS TypeId,  ");
		AppendNewLine();


		// These names come from A whenever A has a source value, even if A's own name column is
		// null; B is used only for rows missing from the primary version.
		_stringBuilder.Append($"CASE WHEN A.{sourceProperty} is null THEN  B.CategoryName ELSE A.CategoryName END as CategoryName,");
		AppendNewLine();
		_stringBuilder.Append($"CASE WHEN A.{sourceProperty} is null THEN  B.FamilyName ELSE A.FamilyName END as FamilyName,");
		AppendNewLine();
		_stringBuilder.Append($"CASE WHEN A.{sourceProperty} is null THEN  B.TypeName ELSE A.TypeName END as TypeName,");
		AppendNewLine();
		// PrimaryId and SecondaryId keep each side's source value separately.
		// Filtered_Joined_Instances self-joins on them to pair the two halves of a type-changed
		// instance.
		_stringBuilder.Append($"A.{sourceProperty} as PrimaryId,\r\n\t        B.{sourceProperty} as SecondaryId,\r\n\t        A.{typeProperty} as PrimaryTypeId,\r\n\t        B.{typeProperty} as SecondaryTypeId,  \r\n            CASE WHEN A.{sourceProperty} is null THEN  B.{typeProperty} ELSE A.{typeProperty} END as UniqueTypeId,  ");
		AppendNewLine();


		// For a row that exists only in the secondary version, the primary version's type takeoff
		// from PIT is preferred. This lets an omitted instance be measured the way its type is
		// measured in the primary version.
		_stringBuilder.Append($"CASE WHEN A.{sourceProperty} is null AND PIT.TakeoffQuantity is not null ");
		AppendNewLine(Indentation.Inner);
		_stringBuilder.Append("THEN PIT.TakeoffQuantity");
		AppendNewLine();
		_stringBuilder.Append("ELSE COALESCE(A.TakeoffQuantity, B.TakeoffQuantity) END as TakeoffQuantity ");
		AppendNewLine();

		VisitHierarchyVarianceGroupBySelect(query);
		AppendNewLine();

		// The primary quantity falls back to the PIT type takeoff, but the secondary quantity is
		// always B's own.
		_stringBuilder.Append(",COALESCE(A.TakeoffQuantity,PIT.TakeoffQuantity) as PrimaryTakeoffQuantity, B.TakeoffQuantity as SecondaryTakeoffQuantity,");
		AppendNewLine();
		_stringBuilder.Append("A.FamilyName as PrimaryFamilyName, B.FamilyName as SecondaryFamilyName,");
		AppendNewLine();
		_stringBuilder.Append("A.TypeName as PrimaryTypeName, B.TypeName as SecondaryTypeName");
		AppendNewLine();

		_stringBuilder.Append(",A.UnitCost as Primary_UnitCost, B.UnitCost as Secondary_UnitCost");
		AppendNewLine();
		// The unit cost difference treats a missing side as 0. For example, primary 12 and
		// secondary 10 give 2, and a primary-only cost of 12 also gives 12.
		_stringBuilder.Append(",UnitCost = ISNULL(A.UnitCost, 0) - ISNULL(B.UnitCost,0)");
		AppendNewLine();
		VisitTotalCostForVariance(query, versionPair.PrimaryVersionColumnCatalog, versionPair.SecondaryVersionColumnCatalog, secondaryQuantityMap, true);
		// These 1/0 flags become Primary_Count and Secondary_Count, which VisitVarianceGroups sums
		// to get the net Count.
		_stringBuilder.Append($",CASE WHEN A.{sourceProperty} is not null THEN 1 ELSE 0 END as Primary_Count");
		AppendNewLine();
		_stringBuilder.Append($",CASE WHEN B.{sourceProperty} is not null THEN 1 ELSE 0 END as Secondary_Count  ");
		AppendNewLine();
		_stringBuilder.Append(",CASE --both cannot be null\t");
		AppendNewLine(Indentation.Inner);
		// The TypeChanged checks must come before the plain 'Omitted' and 'New' cases. A row
		// missing on one side is 'Omitted-TypeChanged' or 'New-TypeChanged' when its source value
		// still exists on the other side under another type. In merged pairs, the source document
		// must also match.
		_stringBuilder.Append($"WHEN A.{sourceProperty} is null AND (SELECT Count(*) FROM  Primary_Instances_{versionPair.PrimaryVersionColumnCatalog.ModelVersionId} WHERE {(versionPair.BothAreMerged ? "SourceDocumentId = B.SourceDocumentId AND " : string.Empty)} {sourceProperty} = B.{sourceProperty}) > 0 THEN 'Omitted-TypeChanged'");
		AppendNewLine();
		_stringBuilder.Append($"WHEN A.{sourceProperty} is null THEN 'Omitted'");
		AppendNewLine();
		_stringBuilder.Append($"WHEN B.{sourceProperty} is null AND (SELECT Count(*) FROM  Secondary_Instances_{versionPair.SecondaryVersionColumnCatalog.ModelVersionId} WHERE {(versionPair.BothAreMerged ? "SourceDocumentId = A.SourceDocumentId AND " : string.Empty)} {sourceProperty} = A.{sourceProperty}) > 0 THEN 'New-TypeChanged'");
		AppendNewLine();
		_stringBuilder.Append($"WHEN B.{sourceProperty} is null THEN 'New'  ");
		AppendNewLine(Indentation.Outer);

		_stringBuilder.Append("ELSE 'Recurrent' END As JInstanceDifference");
		AppendNewLine();
		_stringBuilder.Append(",CASE");
		AppendNewLine(Indentation.Inner);
		// TypeDifference is numeric: -1 when only the secondary side has a type, 1 when only the
		// primary side has one, 0 otherwise.
		_stringBuilder.Append($"WHEN B.{typeProperty} is not null AND A.{typeProperty} is null  THEN -1 -- 'Omitted Type'");
		AppendNewLine();
		_stringBuilder.Append($"WHEN A.{typeProperty} is not null AND B.{typeProperty} is null THEN 1 -- 'New Type'  ");
		AppendNewLine(Indentation.Outer);
		_stringBuilder.Append("ELSE 0 END As TypeDifference  --'Recurrent Type'");
		AppendNewLine();
		// For a count quantity, a missing primary instance contributes 0 rather than NULL. For
		// other quantities, A's value is used as is, which is NULL when A is missing.
		_stringBuilder.Append($@",Primary_TakeoffQuantityValue = CASE WHEN COALESCE(A.TakeoffQuantity, B.TakeoffQuantity) = 'Count' AND A.{sourceProperty} is null THEN 0 ELSE A.[TakeoffQuantityValue] END");
		AppendNewLine();
		this.VisitTakeoffQuantityValueCaseForSecondary(query, versionPair.PrimaryVersionColumnCatalog, versionPair.SecondaryVersionColumnCatalog);


		VisitFederatedVarianceAdditionalColumns(query, versionPair);

		_stringBuilder.Append($"FROM Primary_Instances_{versionPair.PrimaryVersionColumnCatalog.ModelVersionId} as A");
		AppendNewLine();
		_stringBuilder.Append("FULL OUTER JOIN");
		AppendNewLine();
		// The full outer join pairs an instance in both versions only when source id, type id and
		// category all match; ISNULL(...,0) lets null type and category keys on both sides match
		// each other, while an instance with no source value is never paired. An instance whose
		// type changed therefore appears twice, once with only A and once with only B.
		_stringBuilder.Append($"Secondary_Instances_{versionPair.SecondaryVersionColumnCatalog.ModelVersionId} as B on {(versionPair.BothAreMerged ? "A.SourceDocumentId = B.SourceDocumentId AND " : string.Empty)} A.{sourceProperty} = B.{sourceProperty} AND ISNULL(A.{typeProperty}, 0) = ISNULL(B.{typeProperty},0) AND ISNULL(A.[CategoryName], 0) = ISNULL(B.[CategoryName], 0) ");
		AppendNewLine();
		AppendNewLine();
		// PIT is looked up for the primary version, using the type id from A or else B, and B's
		// CategoryId. It supplies the TakeoffQuantity fallbacks above.
		_stringBuilder.Append($"LEFT OUTER JOIN #{VARIANCE_TYPE_TAKEOFFS_TEMP_TABLE_NAME} PIT on PIT.VersionId = {versionPair.PrimaryVersionColumnCatalog.ModelVersionId} AND PIT.{versionPair.ComparisonProperties.OuterApplyTypeId} = COALESCE(A.{versionPair.ComparisonProperties.OuterApplyTypeId}, B.{versionPair.ComparisonProperties.OuterApplyTypeId}) AND  PIT.CategoryId = B.CategoryId");
		AppendNewLine(Indentation.Outer);
		VisitAssemblyCodeJoin(query, "B.");
		// The statements after this close Joined_Instances and immediately open the
		// Filtered_Joined_Instances CTE for the same pair.
		_stringBuilder.Append(")"); //closing Joined_Instances CTE definition
		AppendNewLine();

		_stringBuilder.Append($",Filtered_Joined_Instances_{versionPair.CteSuffix}");
		AppendNewLine();
		_stringBuilder.Append($"AS (");
		AppendNewLine(Indentation.Inner);
		// JI2 is the other half of a type-changed instance. For an Omitted-TypeChanged row with
		// SecondaryId x, the join finds the row with PrimaryId x and no SecondaryId, under a
		// different TypeId. If that half's primary value and this row's secondary value differ by
		// less than VarianceTolerance, only the type changed: 'Omitted-TypeOnly' or 'Type Changed
		// Only'. A Recurrent row whose values differ by more than the tolerance becomes
		// 'Recurrent-Changed'. The WHERE keeps only rows whose id appears in the filtered primary
		// or secondary instance CTEs.
		_stringBuilder.Append($"Select \r\n  JI.*,    \r\n  NewOrOmitted = CASE   --used for rollups\r\n  WHEN JI.JInstanceDifference = 'Omitted-TypeChanged' THEN 'Omitted'\r\n  WHEN JI.JInstanceDifference = 'New-TypeChanged' THEN 'New'  \r\n  ELSE JI.JInstanceDifference\r\n  END,\r\n  InstanceDifference = CASE \r\n  WHEN JI.JInstanceDifference = 'Omitted-TypeChanged' AND  ABS(ISNULL(JI2.Primary_TakeoffQuantityValue,0) - ISNULL(JI.Secondary_TakeoffQuantityValue,0)) < {VarianceTolerance} THEN 'Omitted-TypeOnly'\r\n  WHEN JI.JInstanceDifference = 'New-TypeChanged' AND ABS(ISNULL(JI.Primary_TakeoffQuantityValue,0) - ISNULL(JI2.Secondary_TakeoffQuantityValue,0)) < {VarianceTolerance} THEN 'New-TypeOnly'\r\n  WHEN JI.JInstanceDifference = 'Recurrent' AND ABS(ISNULL(JI.Primary_TakeoffQuantityValue,0) - ISNULL(JI.Secondary_TakeoffQuantityValue,0)) > {VarianceTolerance}  THEN 'Recurrent-Changed'\r\n  ELSE JI.JInstanceDifference\r\n  END,\r\n  CombinedInstanceDifference = CASE \r\n  WHEN JI.JInstanceDifference = 'New' THEN 'Added'  \r\n  WHEN JI.JInstanceDifference = 'Omitted' THEN 'Removed'  \r\n  WHEN JI.JInstanceDifference = 'Omitted-TypeChanged' AND  ABS(ISNULL(JI2.Primary_TakeoffQuantityValue,0) - ISNULL(JI.Secondary_TakeoffQuantityValue,0)) < {VarianceTolerance} THEN 'Type Changed Only'\r\n  WHEN JI.JInstanceDifference = 'New-TypeChanged' AND ABS(ISNULL(JI.Primary_TakeoffQuantityValue,0) - ISNULL(JI2.Secondary_TakeoffQuantityValue,0)) < {VarianceTolerance} THEN 'Type Changed Only'  \r\n  WHEN JI.JInstanceDifference = 'Omitted-TypeChanged' THEN 'Type and Quantity Changed'\r\n  WHEN JI.JInstanceDifference = 'New-TypeChanged' THEN 'Type and Quantity Changed'  \r\n  WHEN JI.JInstanceDifference = 'Recurrent' AND ABS(ISNULL(JI.Primary_TakeoffQuantityValue,0) - ISNULL(JI.Secondary_TakeoffQuantityValue,0)) > {VarianceTolerance}  THEN 'Quantity Changed Only'\r\n  ELSE 'Unchanged'\r\n  END\r\n  FROM Joined_Instances_{versionPair.CteSuffix} as JI \r\n  LEFT OUTER JOIN Joined_Instances_{versionPair.CteSuffix} as JI2 on ISNULL(JI.PrimaryId,0) = ISNULL(JI2.SecondaryId,0) AND ISNULL(JI2.PrimaryId,0) = ISNULL(JI.SecondaryId,0) AND  ISNULL(JI.TypeId,0) <> ISNULL(JI2.TypeId,0)  \r\n  WHERE JI.PrimaryId in (Select {sourceProperty} FROM Filtered_Primary_Instances_{versionPair.PrimaryVersionColumnCatalog.ModelVersionId}) OR JI.SecondaryId in (Select {sourceProperty} FROM Filtered_Secondary_Instances_{versionPair.SecondaryVersionColumnCatalog.ModelVersionId})");

		
		
		AppendNewLine(Indentation.Outer);
		_stringBuilder.Append(")"); 


		ExitComment();
		return query;
	}

	/// <summary>
	/// Appends Primary_ and Secondary_ copies of each additional column, plus its Type_ companion,
	/// to the Joined_Instances select list.
	/// </summary>
	private void VisitFederatedVarianceAdditionalColumns(Query query, ColumnCatalogPair versionPair)
		{
			EnterComment();
			// Count, UnitCost and total cost are excluded because Joined_Instances and
			// VisitTotalCostForVariance already write their own columns for these.
			var nonRollupAdditionalColumns = query.AdditionalColumns.Where(x => x != "Count" && x != "UnitCost" && x != Constants.TotalCostPropertyName).ToList();
			
			if (nonRollupAdditionalColumns.Any())
			{
				var queryParts = new List<string>();
				foreach (var additionalColumn in nonRollupAdditionalColumns)
				{
					// Placeholder {0} is the column, {1} the prefix and {2} the alias. For
					// example, a column Area known to the primary catalog gives "A.[Area] as
					// [Primary_Area], A.[Type_Area] as [Primary_Type_Area]". A column the catalog
					// lacks gets float NULLs under the same names, so both sides always expose the
					// same columns.
					queryParts.Add(StringExtensionsCore.Formatter(versionPair.PrimaryVersionColumnCatalog.MetadataDictionary.ContainsKey(additionalColumn) ? "{2}.[{0}] as [{1}{0}], {2}.[Type_{0}] as [{1}Type_{0}]" : "cast(null as float) as [{1}{0}], cast(null as float) as [{1}Type_{0}]", additionalColumn, "Primary_", "A"));
					queryParts.Add(StringExtensionsCore.Formatter(versionPair.SecondaryVersionColumnCatalog.MetadataDictionary.ContainsKey(additionalColumn) ? "{2}.[{0}] as [{1}{0}], {2}.[Type_{0}] as [{1}Type_{0}]" : "cast(null as float) as [{1}{0}], cast(null as float) as [{1}Type_{0}]", additionalColumn, "Secondary_", "B"));
				}
		
		
				var formattedAdditionalColumns = queryParts.StringJoin(", " + Environment.NewLine);
				// The leading comma continues the select list after the previous column. When no
				// extra columns remain, nothing is written, and the list ends at the column
				// before.
				_stringBuilder.Append(", " + formattedAdditionalColumns);
				AppendNewLine();
			}
			
			
		
			ExitComment();
		}
	}
}
