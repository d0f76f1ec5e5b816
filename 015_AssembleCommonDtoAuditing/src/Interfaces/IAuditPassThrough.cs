/*
 * Requires an audit record to expose a PassThrough map of string keys to string values.
 */
using System.Xml.Serialization;
using System.Collections.Generic;
namespace Assemble.Common.Dto.Auditing.Interfaces
{
    public interface IAuditPassThrough
    {
        IDictionary<string, string> PassThrough { get; set; }
    }
}
