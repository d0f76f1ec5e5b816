/*
 * Contract for cloud storage: creating containers, uploading file bytes for a string result,
 * checking file status and downloading translated files.
 */
namespace FenleNo.Interfaces
{
    public interface ICloudPersistenceService
    {
        void CreateContainer(string containerName);

        string UploadFileToContainer(string containerName, string filename, byte[] fileBytes);

        void GetFileStatus(string fileCloudId);

        byte[] DownloadTranslatedFile(string objectId);
    }
}
