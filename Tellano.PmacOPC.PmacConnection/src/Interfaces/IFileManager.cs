/*
 * Opens a file as a readable stream and lists a folder's files, filtered by a type suffix.
 */
using System.Collections.ObjectModel;
using System.IO;

namespace Tellano.PmacOPC.PmacConnection.Interfaces
{
    public interface IFileManager
    {
        Stream GetReadFile(string fileLocation);

        ReadOnlyCollection<FileInfo> GetFileList(string filePath, string fileTypeSuffix);
    }
}
