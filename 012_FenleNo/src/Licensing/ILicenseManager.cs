/*
 * Supplies license information; passing true asks for all of it, and the default is false.
 */
namespace FenleNo.Licensing
{
    public interface ILicenseManager
    {
        SimpleLicenseInfo GetLicenseInfo(bool getAllInfo = false);
    }
}
