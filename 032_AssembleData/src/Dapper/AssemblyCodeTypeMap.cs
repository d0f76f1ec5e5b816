/*
 * Wraps an existing Dapper type map for AssemblyCode and passes every lookup through to it except
 * one. When Dapper asks for the member behind the ExtendedProperties column, GetMember hands back
 * ExtendedPropertiesMemberMap. That map directs the column's string value to the
 * ExtendedPropertiesJson member instead. Constructor lookups and all other columns behave exactly
 * as the wrapped map decides.
 */
using Assemble.Domain.Core;
using Assemble.Domain.Entities;
using Dapper;
using System;
using System.Linq;
using System.Reflection;
using Type = System.Type;

namespace Assemble.Data.Dapper;

/// <summary>
/// Iffy way of making Dapper Properly populate the ExtendedPropertiesJson property.
/// None of the documented methods seem to work.
/// </summary>
public class AssemblyCodeTypeMap(SqlMapper.ITypeMap original) : SqlMapper.ITypeMap
{
    public System.Reflection.ConstructorInfo? FindConstructor(string[] names, Type[] types) { return original.FindConstructor(names, types); }

    public System.Reflection.ConstructorInfo? FindExplicitConstructor() { return original.FindExplicitConstructor(); }

    public SqlMapper.IMemberMap GetConstructorParameter(System.Reflection.ConstructorInfo constructor, string columnName) { return original.GetConstructorParameter(constructor, columnName); }

    public SqlMapper.IMemberMap GetMember(string columnName)
    {
        // An exact, case-sensitive match on the column name, so any other casing falls through to
        // the original map.
        if (columnName == nameof(AssemblyCode.ExtendedProperties))
            return new ExtendedPropertiesMemberMap();

        return original.GetMember(columnName);
    }

    public class ExtendedPropertiesMemberMap : SqlMapper.IMemberMap
    {
        public string ColumnName { get { return nameof(AssemblyCode.ExtendedProperties); } }
        /// <summary>
        /// Field and Property each look up the public instance member ExtendedPropertiesJson.
        /// Single throws unless exactly one exists, and the as cast leaves the non-matching kind
        /// null. Parameter is null, so the value never goes through a constructor.
        /// </summary>
        public FieldInfo? Field { get { return typeof(AssemblyCode).GetMember(nameof(AssemblyCode.ExtendedPropertiesJson), BindingFlags.Instance | BindingFlags.Public).Single() as FieldInfo; } }
        public Type MemberType { get { return typeof(string); } }
        public ParameterInfo? Parameter { get { return null; } }
        public PropertyInfo? Property { get { return typeof(AssemblyCode).GetMember(nameof(AssemblyCode.ExtendedPropertiesJson), BindingFlags.Instance | BindingFlags.Public).Single() as PropertyInfo; } }
    }



}
