/*
 * Groups the publish services a caller needs, plus a flag telling whether the current job is a
 * desktop publish.
 */
namespace FenleNo.Publishing;

public interface IPublishServiceProvider
{
    IDesktopPublishService DesktopPublishService { get; }
    
    IPublishInventoryService InventoryService { get; }
    IPublishGeometryService GeometryService { get; }
    IPublishSheetsService SheetsService { get; }
    bool DesktopPublishJob { get; }
}
