namespace Tellano.PmacOPC.PmacConnection
{
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.IO;
  using Tellano.PmacOPC.PmacConnection.Interfaces;
  
  /// <summary>
  /// A class to manage local and network files
  /// </summary>
  public class FileManager : IFileManager
  {
    /// <summary>
    /// Gets a stream to read the file at the file location
    /// </summary>
    /// <param name="fileLocation">Location of the file to read</param>
    /// <returns>A stream to read the file</returns>
    public Stream GetReadFile(string fileLocation)
    {
      // FileShare.ReadWrite lets the file be opened while another process still holds it open for
      // writing. The caller owns the returned stream and must dispose it.
      return new FileStream(fileLocation, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
    }
    
    /// <summary>
    /// Gets a list of files of the correct type from the directory
    /// </summary>
    /// <param name="filePath">Location of the files to list</param>
    /// <param name="fileTypeSuffix">The file extension suffix</param>
    /// <returns>A list of file information found in the file location</returns>
    public ReadOnlyCollection<FileInfo> GetFileList(string filePath, string fileTypeSuffix)
    {
      DirectoryInfo directory = new DirectoryInfo(filePath);
      List<FileInfo> fileList = new List<FileInfo>();
      
      // The suffix is given without a leading dot. A directory that does not exist makes GetFiles
      // throw rather than return an empty list.
      foreach (FileInfo file in directory.GetFiles("*." + fileTypeSuffix))
      {
        fileList.Add(file);
      }
      
      return new ReadOnlyCollection<FileInfo>(fileList);
    }
  }
}
