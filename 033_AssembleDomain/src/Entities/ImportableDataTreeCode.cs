/*
 * Wraps a DataTreeCode for import and forwards each property straight to it, so setting a value
 * here changes the wrapped entity. ParentCode lives only on the wrapper and names the parent by
 * code instead of id.
 */
namespace Assemble.Domain.Entities
{
    public class ImportableDataTreeCode
    {
        private readonly DataTreeCode _code;

        public ImportableDataTreeCode(DataTreeCode code)
        {
            _code = code;
        }

        public string Code { get { return _code.Code; } set { _code.Code = value; } }
        public int DataTreeId { get { return _code.DataTreeId; } set { _code.DataTreeId = value; } }
        public int? CategoryId { get { return _code.CategoryId; } set { _code.CategoryId = value; } }
        public string Description { get { return _code.Description; } set { _code.Description = value; } }
        /// <summary>
        /// Goes through the entity's JSON conversion, so assigning null leaves an empty dictionary.
        /// </summary>
        public string ExtendedPropertiesJson { get { return _code.ExtendedPropertiesJson; } set { _code.ExtendedPropertiesJson = value; } }
        public int Level { get { return _code.Level; } set { _code.Level = value; } }
        public int? ProjectId { get { return _code.ProjectId; } set { _code.ProjectId = value; } }
        public bool IsOrphan { get { return _code.IsOrphan; } set { _code.IsOrphan = value; } }
        public virtual string ParentCode { get; set; }
    }
}
