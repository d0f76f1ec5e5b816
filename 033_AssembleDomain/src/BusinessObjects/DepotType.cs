/*
 * Kind of unit of work; None is the zero default.
 */
namespace Assemble.Domain.BusinessObjects
{
    public enum DepotType
    {
        None, ModelVersion
    }
}
