/*
 * Static helpers for creating folders, listing subfolder names, and copying or moving a folder
 * tree. CreateFolderPath treats a last path segment that contains a dot as a file name and creates
 * its parent folder instead. GetChildDirectoryName reduces the full paths from
 * Directory.GetDirectories to bare names. MoveDirectory works through CopyDirectory and then
 * deletes the source, so a move is a full copy followed by a recursive delete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace AutoUpgradeUtils
{
    /// <summary>
    /// 文件文件夹操作类
    /// </summary>
    public static class FileDirectory
    {
        /// <summary>
        /// 创建文件夹
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool CreateFolderPath(string path)
        {
            bool rtResult = false;
            string strFolder = string.Empty;
            string[] pathSegments = path.Split(Path.DirectorySeparatorChar);
            // A dot in the last segment marks it as a file name, so "C:\app\conf.xml" yields the
            // folder "C:\app\". A folder name with a dot, such as "v1.2", is also taken as a file.
            if (pathSegments[pathSegments.Length - 1].Contains("."))
            {
                for (int i = 0; i < pathSegments.Length - 1; i++)
                {
                    strFolder += pathSegments[i] + Path.DirectorySeparatorChar;
                }
            }
            else
            {
                strFolder = path;
            }
            // Directory.CreateDirectory creates every missing level and does nothing for folders
            // that already exist. The result is true whenever no exception is thrown.
            if (strFolder != string.Empty && !File.Exists(strFolder))
            {
                Directory.CreateDirectory(strFolder);
            }
            rtResult = true;
            return rtResult;
        }

        /// <summary>
        /// 获取目录下所有的子目录名
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static List<string> GetChildDirectoryName(string path)
        {
            List<string> list = new List<string>();
            string[] subPaths = Directory.GetDirectories(path);
            if (subPaths != null)
            {
                for (int i = 0; i < subPaths.Length; i++)
                {
                    string subDir = subPaths[i];
                    // GetDirectories returns full paths under the given path, so the text after
                    // the last separator is the child's name. For example, "C:\app\bin" gives
                    // "bin".
                    if (subDir.Contains(Path.DirectorySeparatorChar.ToString()))
                    {
                        int start = (subDir.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                        list.Add(subDir.Substring(start, subDir.Length - start));
                    }
                    else
                    {
                        list.Add(subDir);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// 复制目录
        /// </summary>
        /// <param name="fromDir"></param>
        /// <param name="toDir"></param>
        public static void CopyDirectory(string fromDir, string toDir)
        {
            if (!Directory.Exists(fromDir))
                return;

            if (!Directory.Exists(toDir))
            {
                Directory.CreateDirectory(toDir);
            }

            string[] files = Directory.GetFiles(fromDir);
            foreach (string fromFileName in files)
            {
                string fileName = Path.GetFileName(fromFileName);
                string toFileName = Path.Combine(toDir, fileName);
                // Existing target files are overwritten. Subfolders are then copied by recursion,
                // and each target folder is created on entry.
                File.Copy(fromFileName, toFileName, true);
            }

            string[] fromDirs = Directory.GetDirectories(fromDir);
            foreach (string fromDirName in fromDirs)
            {
                string dirName = Path.GetFileName(fromDirName);
                string toDirName = Path.Combine(toDir, dirName);
                CopyDirectory(fromDirName, toDirName);
            }
        }

        /// <summary>
        /// 移动目录
        /// </summary>
        /// <param name="fromDir"></param>
        /// <param name="toDir"></param>
        public static void MoveDirectory(string fromDir, string toDir)
        {
            if (!Directory.Exists(fromDir))
                return;

            CopyDirectory(fromDir, toDir);
            // The source is deleted only after the whole copy has finished without throwing. An
            // exception during the copy leaves the source in place.
            Directory.Delete(fromDir, true);
        }
    }
}
