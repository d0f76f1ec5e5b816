using System;
using System.ComponentModel.DataAnnotations;
using System.Data.SqlTypes;

namespace Assemble.Domain.BusinessObjects.AuditEvents
{
    /// <summary>
    /// Valid when the date lies within the SQL Server datetime range.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class SqlDateRangeAttribute : ValidationAttribute
    {
        public override bool IsValid(object value)
        {
            return !(value is DateTime date) || (date >= SqlDateTime.MinValue.Value && date <= SqlDateTime.MaxValue.Value);
        }
    }
}
