/*
 * A contract for a file that can be uploaded (optionally forced), can return its content and can
 * report changes.
 */
namespace GalroLin.Processes.Common
{
    public interface IUploadFile
    {
        void Upload(bool isForceUpload = false);
        string GetContent();
        bool AnyChanges();
    }
}
