/*
 * Resolves per-user folders (Documents, roaming application data, and this app's own folders under
 * application data and the temp path) and makes names distinct. The two app folder getters create
 * their folder on demand unless told not to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Jaldevo.GmailReceiver.App
{
    /// <summary>
    /// 文件工具
    /// </summary>
    public static class FileUtils
    {
        /// <summary>
        /// 取得当前用户的文档文件夹目录
        /// </summary>
        public static string GetMyDocumentDirectory()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        /// <summary>
        /// 取得自己程序开辟出来的隐藏空间
        /// </summary>
        public static string GetAppDataDirectory()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }

        /// <summary>
        /// 获取appData目录
        /// </summary>
        /// <param name="createIfNotExists">当没有文件夹时是否创建目录</param>
        public static string GetJaldevoAppDataDirectory(bool createIfNotExists = true)
        {
            var dir = Path.Combine(GetAppDataDirectory(), Consts.AppName);

            // CreateDirectory also creates missing parents, so the folder exists on return when
            // createIfNotExists is true.
            if (createIfNotExists && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// 获取临时目录
        /// </summary>
        ///  <param name="createIfNotExists">当没有文件夹时是否创建目录</param>
        public static string GetJaldevoTempDirectory(bool createIfNotExists = true)
        {
            // The folder name is "Jaldevo." plus Consts.AppName, unlike the app data folder, which
            // uses Consts.AppName alone.
            var dir = Path.Combine(Path.GetTempPath(), $"Jaldevo.{Consts.AppName}");
            if (createIfNotExists && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// 清除文件
        /// </summary>
        public static void DeleteFile(string path)
        {
            // A missing file is skipped.
            if (File.Exists(path)) File.Delete(path);
        }


        /// <summary>
        /// Returns name unchanged if nothing in names matches it; otherwise it appends (1), (2) and
        /// so on to the original name, never stacking suffixes.
        /// </summary>
        public static string GetUniqueName(IEnumerable<string> names, string name)
        {
            var count = 0;
            var newName = name;
            // Compares ignoring case and rescans all names each attempt. Example: names {"a",
            // "A(1)"} and name "a" collide on "a" and "a(1)", giving "a(2)".
            while (names.Any(a => string.Equals(newName, a, StringComparison.OrdinalIgnoreCase)))
            {
                count++;
                newName = $"{name}({count})";
            }

            return newName;
        }
    }
}
