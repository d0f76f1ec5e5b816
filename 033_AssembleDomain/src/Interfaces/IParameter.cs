/*
 * Defines the read-only parameter contract and the ParameterType enum that classifies parameters.
 * The enum has overlapping names such as Integer, Int, Int32 and Long, or String, Text and
 * Varchar.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Assemble.Domain.Interfaces
{
    /// <summary>
    /// Members have implicit values in declaration order, from Integer as 0 to RevitId as 26.
    /// Inserting or reordering members changes every later number. AlphaNumeric and Alphanumeric
    /// are separate members that differ only in case.
    /// </summary>
    [System.Serializable]
    public enum ParameterType
    {
        Integer,
        ElementId,
        None,
        String,
        Double,
        Boolean,
        Varchar,
        Int,
        Int32,
        Text,
        Number,
        YesNo,
        Numeric,
        AlphaNumeric,
        Name,
        Bool,
        Long,
        Real,
        Reference,
        Decimal,
        Distance,
        Alphanumeric,
        Unknown,
        SourceInfo,
        HostDocument,
        MetaData,
        RevitId
    }

    /// <summary>
    /// All members are get-only except InheritedFromType, which callers can also set.
    /// </summary>
    public interface IParameter
    {
        ParameterType Type { get; }
        string Name { get; }
        object Value { get; }
        string UnitType { get; }
        int? EnumId { get; }
        bool IsReadOnly { get; }
        bool IsCustom { get; }
        bool IsAssemble { get; }
        bool InheritedFromType { get; set; }

        string SourceParameterType { get; }
        string SourceParameterGroup { get; }
        string SourceStorageType { get; }
        string ReferencedCategory { get; }
    }
}
