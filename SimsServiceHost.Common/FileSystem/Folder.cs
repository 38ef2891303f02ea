/*
 * Deletes a folder tree whose files may be held open by other processes. It first waits, for at
 * most two minutes, until every file in the tree can be opened for read-write. It then removes
 * files and subfolders bottom-up, retrying each directory removal several times.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace SimsServiceHost.Common.FileSystem
{
    public static class Folder
    {
        public static void Delete(string folder)
        {
            var directoryInfo = new DirectoryInfo(folder);
            
            var fileInfos = new List<FileInfo>(directoryInfo.GetFiles("*", SearchOption.AllDirectories));

            // 120000 ms is two minutes; the deadline is checked after every open attempt.
            var stopTime = DateTime.Now.AddMilliseconds(120000);

            #region Patch for deleting files that are locked by some other process

            while (fileInfos.Any())
            {
                try
                {
                    var fileInfo = fileInfos.First();
                    // The handle is disposed at once, since only the ability to open matters;
                    // OpenOrCreate recreates a file that vanished in the meantime.
                    File.Open(fileInfo.FullName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite).Dispose();
                    fileInfos.Remove(fileInfo);
                }
                catch (IOException e)
                {
                    // IO errors other than sharing or lock violations propagate; a locked file is
                    // retried straight away, with no pause, until the deadline.
                    if (!FileIsLocked(e))
                        throw;
                }

                if (DateTime.Now > stopTime)
                    break; //and throw exception after the loop below
            }

            if (fileInfos.Any())
                throw new Exception(string.Format("Package Files Can Not Be Removed In Folder {0}", folder));

            #endregion
          
            TryDeleteFolder(folder);
        }

        private static void TryDeleteFolder(string dir)
        {
            try
            {
                if (Directory.Exists(dir)) DeleteDirectory(dir);
            }
            catch (System.Exception e)
            {
                // Any failure is wrapped with the folder path, keeping the original as the inner
                // exception.
                throw new Exception(string.Format("Deleting folder {0} Failed", dir), e);
            }
        }

        private static void DeleteDirectory(string dir)
        {
            string[] files = Directory.GetFiles(dir);
            string[] dirs = Directory.GetDirectories(dir);

            foreach (string file in files)
            {
                // Clearing attributes first lets read-only files be deleted.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (string d in dirs)
                DeleteDirectory(d);

            // Up to ten attempts 50 ms apart, about half a second in all; a directory that is
            // already gone counts as removed.
            for (int i = 1; i <= 10; i++)
            {
                try
                {
                    Directory.Delete(dir, false);
                    break;
                }
                catch (DirectoryNotFoundException) { break; }
                catch (IOException)
                {
                    if (i == 10) throw;
                    Thread.Sleep(50);
                }
            }
        }

        private static bool FileIsLocked(Exception ioException)
        {
            // The HRESULT is cast to uint so it compares with the unsigned hex constants.
            var errorCode = (uint) Marshal.GetHRForException(ioException);

            //Sharing violation, lock violation
            return errorCode == 0x80070020 || errorCode == 0x80070021;
        }
    }
}
