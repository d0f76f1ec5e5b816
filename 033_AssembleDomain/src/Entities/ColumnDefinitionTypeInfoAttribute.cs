/*
 * Marks a column definition type as read-only or not; its internal constructor limits use to this
 * assembly.
 */
using System;

namespace Assemble.Domain.Entities;

public class ColumnDefinitionTypeInfoAttribute : Attribute
{
    internal ColumnDefinitionTypeInfoAttribute(bool readOnly)
    {
        ReadOnly = readOnly;
    }

    public bool ReadOnly { get; private set; }
}
