/*
 * Pairs a property name with its runtime System.Type.
 */
using System;

namespace Assemble.Domain.Interfaces
{
    public interface IPropertyMetadata
    {
        string PropertyName { get; }
        Type Type { get; }
    }
}
