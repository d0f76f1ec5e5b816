/*
 * Features carry explicit numeric values, so casts and stored numbers depend on them.
 */
namespace Assemble.Dto.Contracts;
public enum PublisherFeature
{
    ProjectCreation = 1001,
    RevitGeometry = 2001,
    RevitUpdate = 3001,
    CompressedCategoryData = 4001,
    FakeCollation = 5001,
    Publish = 6001
}
