/*
 * Produces SQL name fragments such as table, column and parameter names, name lists, and
 * limit/offset clauses. Subclasses implement the abstract Append methods, each of which writes
 * into a StringBuilder supplied by the caller. The concrete overloads here wrap those methods,
 * either passing a null alias or creating a new StringBuilder and returning its text. The list
 * methods send each element through AppendList, which decides where separators go. Create returns
 * the SQL Server implementation for that database type.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Assemble.Data.SqlBuilder.SqlServer;
using Assemble.Domain.Entities;

namespace Assemble.Data.SqlBuilder;

public abstract class FragmentBuilder
{
	/// <summary>
	/// The alias argument may be null, because every overload below that omits the alias passes
	/// null.
	/// </summary>
	public abstract void AppendDataTableName(ModelVersion version, string alias, StringBuilder sb);

	public abstract void AppendQuantityTableName(ModelVersion version, string alias, StringBuilder sb);

	public abstract void AppendColumnCatalogTableName(ModelVersion version, string alias, StringBuilder sb);

	public abstract void AppendColumnName(LightweightPropertyMetadata property, string alias, StringBuilder sb);

	public abstract void AppendColumnName(string name, string alias, StringBuilder sb);

	public abstract void AppendParameterName(string name, StringBuilder sb);

	/// <summary>
	/// Takes a suggested name and the set of names already in use, and returns the parameter name
	/// to use. The rules for choosing live in the subclass.
	/// </summary>
	public abstract string ChooseDataParameterName(string suggestedName, ISet<string> existingNames);

	/// <summary>
	/// The offset is nullable so that a limit can be written without an offset.
	/// </summary>
	public abstract void AppendLimitOptionalOffsetExpression(long limit, long? offset, StringBuilder sb);

	/// <summary>
	/// The Build methods create their own StringBuilder and return its text. The alias-less forms
	/// delegate with a null alias, so only the abstract members differ between database types.
	/// </summary>
	public string BuildDataTableName(ModelVersion version)
	{
		return BuildDataTableName(version, null);
	}

	public string BuildDataTableName(ModelVersion version, string alias)
	{
		StringBuilder sb = new StringBuilder();
		AppendDataTableName(version, alias, sb);
		return sb.ToString();
	}

	public void AppendDataTableName(ModelVersion version, StringBuilder sb)
	{
		AppendDataTableName(version, null, sb);
	}

	public string BuildQuantityTableName(ModelVersion version)
	{
		return BuildQuantityTableName(version, null);
	}

	public string BuildQuantityTableName(ModelVersion version, string alias)
	{
		StringBuilder sb = new StringBuilder();
		AppendQuantityTableName(version, alias, sb);
		return sb.ToString();
	}

	public void AppendQuantityTableName(ModelVersion version, StringBuilder sb)
	{
		AppendQuantityTableName(version, null, sb);
	}

	public string BuildColumnCatalogTableName(ModelVersion version)
	{
		return BuildColumnCatalogTableName(version, null);
	}

	public string BuildColumnCatalogTableName(ModelVersion version, string alias)
	{
		StringBuilder sb = new StringBuilder();
		AppendColumnCatalogTableName(version, alias, sb);
		return sb.ToString();
	}

	public void AppendColumnCatalogTableName(ModelVersion version, StringBuilder sb)
	{
		AppendColumnCatalogTableName(version, null, sb);
	}

	public string BuildColumnName(LightweightPropertyMetadata property)
	{
		return BuildColumnName(property, null);
	}

	public string BuildColumnName(LightweightPropertyMetadata property, string alias)
	{
		StringBuilder sb = new StringBuilder();
		AppendColumnName(property, alias, sb);
		return sb.ToString();
	}

	public void AppendColumnName(LightweightPropertyMetadata property, StringBuilder sb)
	{
		AppendColumnName(property, null, sb);
	}

	public string BuildColumnName(string name)
	{
		return BuildColumnName(name, null);
	}

	public string BuildColumnName(string name, string alias)
	{
		StringBuilder sb = new StringBuilder();
		AppendColumnName(name, alias, sb);
		return sb.ToString();
	}

	public void AppendColumnName(string name, StringBuilder sb)
	{
		AppendColumnName(name, null, sb);
	}

	public string BuildParameterName(string name)
	{
		StringBuilder sb = new StringBuilder();
		AppendParameterName(name, sb);
		return sb.ToString();
	}

	/// <summary>
	/// The list overloads without a selector use the null-alias column appender. Overloads with an
	/// aliasSelector call it once per element and use its result as that element's alias.
	/// </summary>
	public string BuildColumnNameList(IEnumerable<LightweightPropertyMetadata> properties, string separator, bool startWithSeparator)
	{
		StringBuilder sb = new StringBuilder();
		AppendColumnNameList(properties, separator, startWithSeparator, sb);
		return sb.ToString();
	}

	public string BuildColumnNameList(IEnumerable<LightweightPropertyMetadata> properties, Func<LightweightPropertyMetadata, string> aliasSelector, string separator, bool startWithSeparator)
	{
		StringBuilder sb = new StringBuilder();
		AppendColumnNameList(properties, aliasSelector, separator, startWithSeparator, sb);
		return sb.ToString();
	}

	public void AppendColumnNameList(IEnumerable<LightweightPropertyMetadata> properties, string separator, bool startWithSeparator, StringBuilder sb)
	{
		AppendList<LightweightPropertyMetadata>(properties, AppendColumnName, separator, startWithSeparator, sb);
	}

	public void AppendColumnNameList(IEnumerable<LightweightPropertyMetadata> properties, Func<LightweightPropertyMetadata, string> aliasSelector, string separator, bool startWithSeparator, StringBuilder sb)
	{
		// The selector is checked up front, so a null selector throws even when the list is empty.
		// Without this check, an empty list would never call the selector and no error would
		// occur.
		if (aliasSelector == null)
		{
			throw new ArgumentNullException("aliasSelector");
		}
		AppendList(properties, delegate(LightweightPropertyMetadata prop, StringBuilder build)
		{
			AppendColumnName(prop, aliasSelector(prop), build);
		}, separator, startWithSeparator, sb);
	}

	public string BuildColumnNameList(IEnumerable<string> names, string separator, bool startWithSeparator)
	{
		StringBuilder sb = new StringBuilder();
		AppendColumnNameList(names, separator, startWithSeparator, sb);
		return sb.ToString();
	}

	public string BuildColumnNameList(IEnumerable<string> names, Func<string, string> aliasSelector, string separator, bool startWithSeparator)
	{
		StringBuilder sb = new StringBuilder();
		AppendColumnNameList(names, aliasSelector, separator, startWithSeparator, sb);
		return sb.ToString();
	}

	public void AppendColumnNameList(IEnumerable<string> names, string separator, bool startWithSeparator, StringBuilder sb)
	{
		AppendList<string>(names, AppendColumnName, separator, startWithSeparator, sb);
	}

	public void AppendColumnNameList(IEnumerable<string> names, Func<string, string> aliasSelector, string separator, bool startWithSeparator, StringBuilder sb)
	{
		if (aliasSelector == null)
		{
			throw new ArgumentNullException("aliasSelector");
		}
		AppendList(names, delegate(string nam, StringBuilder build)
		{
			AppendColumnName(nam, aliasSelector(nam), sb);
		}, separator, startWithSeparator, sb);
	}

	public string BuildParameterNameList(IEnumerable<string> names, string separator, bool startWithSeparator)
	{
		StringBuilder sb = new StringBuilder();
		AppendParameterNameList(names, separator, startWithSeparator, sb);
		return sb.ToString();
	}

	/// <summary>
	/// Each name is formatted as a parameter by the subclass and written with the same separator
	/// rules as the column lists.
	/// </summary>
	public void AppendParameterNameList(IEnumerable<string> names, string separator, bool startWithSeparator, StringBuilder sb)
	{
		AppendList<string>(names, AppendParameterName, separator, startWithSeparator, sb);
	}

	/// <summary>
	/// Writes "column = parameter" pairs where both sides come from the same name. For names A and
	/// B with separator ", ", it appends the column for A, " = ", the parameter for A, then ", "
	/// and the same for B. An empty sequence appends nothing, not even the leading separator.
	/// </summary>
	public void AppendColumnNameWithData(IEnumerable<string> names, string separator, bool startWithSeparator, StringBuilder sb)
	{
		using IEnumerator<string> enumerator = names.GetEnumerator();
		if (!enumerator.MoveNext())
		{
			return;
		}
		if (startWithSeparator)
		{
			sb.Append(separator);
		}
		AppendColumnName(enumerator.Current, sb);
		sb.Append(" = ");
		AppendParameterName(enumerator.Current, sb);
		while (enumerator.MoveNext())
		{
			sb.Append(separator);
			AppendColumnName(enumerator.Current, sb);
			sb.Append(" = ");
			AppendParameterName(enumerator.Current, sb);
		}
	}

	/// <summary>
	/// Static helper that runs AppendList into a new StringBuilder and returns the text, for
	/// callers without a builder of their own.
	/// </summary>
	public static string BuildList<T>(IEnumerable<T> elements, Action<T, StringBuilder> appender, string separator, bool startWithSeparator)
	{
		StringBuilder sb = new StringBuilder();
		AppendList(elements, appender, separator, startWithSeparator, sb);
		return sb.ToString();
	}

	/// <summary>
	/// The separator goes between elements, and also before the first one when startWithSeparator
	/// is true. For a, b, c with ", ", true gives ", a, b, c" and false gives "a, b, c". An empty
	/// sequence writes nothing either way, so a leading separator is never left on its own. The
	/// using declaration disposes the enumerator.
	/// </summary>
	public static void AppendList<T>(IEnumerable<T> elements, Action<T, StringBuilder> appender, string separator, bool startWithSeparator, StringBuilder sb)
	{
		using IEnumerator<T> enumerator = elements.GetEnumerator();
		if (!enumerator.MoveNext())
		{
			return;
		}
		if (startWithSeparator)
		{
			sb.Append(separator);
		}
		appender(enumerator.Current, sb);
		while (enumerator.MoveNext())
		{
			sb.Append(separator);
			appender(enumerator.Current, sb);
		}
	}

	/// <summary>
	/// Only DatabaseType.SqlServer is supported; other values throw NotSupportedException.
	/// </summary>
	public static FragmentBuilder Create(DatabaseType type)
	{
		if (type == DatabaseType.SqlServer)
		{
			return new SqlServerFragmentBuilder();
		}
		throw new NotSupportedException("FragmentBuilder does not support " + Enum.GetName(typeof(DatabaseType), type) + ".");
	}
}
