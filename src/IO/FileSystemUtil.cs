/*
 * Deletes files and directory trees and moves files, running each file system step through a
 * RetryHelper so that a failing step is repeated after a delay. DeleteDirectory and
 * DeleteWithRetry call each other to walk a tree depth first, so the children are removed before
 * their directory. The tree deletes log their final failures instead of throwing them. MoveFile
 * throws its final failure, wrapped in a FileException.
 */
using System.IO;
using DRAVEVIO.TELRINIA.ABInstaller.Logging.Properties;

namespace DRAVEVIO.TELRINIA.ABInstaller.Logging.IO
{
    public class FileSystemUtil
    {
        /// <summary>
        /// Reads its attempt count and delay from configuration once, when this object is built.
        /// </summary>
        private RetryHelper _retryHelper = new RetryHelper();

        public bool DeleteDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                var dirInfo = new DirectoryInfo(path);
                foreach (var info in dirInfo.EnumerateFileSystemInfos())
                {
                    //Recursive call for directory
                    DeleteWithRetry(info);
                }

                // Remove empty directory
                _retryHelper.DoWithRetry(dirInfo.Delete, false);
            }

            // Returns true when the path is gone afterwards, which includes a path that never
            // existed.
            return !Directory.Exists(path);
        }

        public void DeleteWithRetry(FileSystemInfo info)
        {
            _retryHelper.DoWithRetry(() =>
            {
                if (info is FileInfo fileInfo)
                {
                    // Clearing attributes such as read-only first lets FileInfo.Delete remove the
                    // file.
                    info.Attributes = FileAttributes.Normal;
                    fileInfo.Delete();
                }
                else if (info is DirectoryInfo)
                {
                    // Recurses through DeleteDirectory and ignores its result, so a subdirectory
                    // left behind is not reported to the caller.
                    DeleteDirectory(info.FullName);
                }
            },
            false);
        }

        public void DeleteFileWithRetry(FileInfo fileInfo, bool throwExceptionOnFailure)
        {
            _retryHelper.DoWithRetry(() =>
            {
                fileInfo.Attributes = FileAttributes.Normal;
                // Refresh reloads the cached file state after the attribute change, before Delete
                // runs.
                fileInfo.Refresh();
                fileInfo.Delete();
            },
            throwExceptionOnFailure);
        }

        public void MoveFile(string oldPath, string newPath)
        {
            try
            {
                _retryHelper.DoWithRetry(() =>
                {
                    FileInfo fileInfo = new FileInfo(oldPath);
                    fileInfo.MoveTo(newPath);
                },
                true); //Throw an exception if the file could not be moved
            }
            catch (System.Exception ex)
            {
                // After the last failed attempt, the error is wrapped with both paths in its
                // message, and the original is kept as the inner exception.
                throw new FileException(string.Format(Resources.ERROR_RenameFileFailed, oldPath, newPath), ex);
            }
        }

        /// <summary>
        /// A path that is neither a directory nor a file is ignored without error.
        /// </summary>
        public void Delete(string path)
        {
            if (Directory.Exists(path))
            {
                DeleteWithRetry(new DirectoryInfo(path));
            }
            else if (File.Exists(path))
            {
                DeleteWithRetry(new FileInfo(path));
            }
        }

    }
}
