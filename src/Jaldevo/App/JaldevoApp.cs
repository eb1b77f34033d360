/*
 * Holds process-wide product settings and keeps the application to a single running instance. The
 * assembly overload of Initialize fills in missing names and versions from the assembly and hands
 * off to the nine-argument overload. That overload stores the values through the seven-argument
 * one, records the version and install path under the current user's registry key and sets the
 * process's AppUserModelID. Lock takes a named mutex and, when it is new, opens an IPC server
 * under the same ProcessMutex name; Unlock closes that server and releases the mutex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Jaldevo.GmailReceiver.App;
using Jaldevo.Shell;

namespace Jaldevo.App
{
    public static partial class JaldevoApp
    {
        public static string ProductCode { get; private set; }
        public static string ProductName { get; set; }
        public static string AppName { get; private set; }
        public static string BuildVersion { get; private set; }
        public static string ProductVersion { get; set; }
        public static string ExeName { get; set; }
        public static string ProductRegKey { get; private set; }

        public static Dictionary<string, object> CustomData { get; private set; } = new();

        public static void Initialize(Assembly assembly, string productCode = "", string appName = null,
                                      string exeName = null, string productRegKey = null, string appUserModelId = null)
        {
            var assemblyName = assembly.GetName();
            // The ??= operator only replaces null, so an empty string passed in is kept as it is.
            appName ??= assemblyName.Name;
            exeName ??= $"{appName}.exe";
            productRegKey ??= $@"Software\Syromex\{appName}";
            appUserModelId ??= $@"Syromex.{appName.Replace(" ", "")}";

            Initialize(productCode,
                       appName,
                       $"Syromex {appName}",
                       assemblyName.Version.ToString().Replace(".", ""),
                       $"{assemblyName.Version.Major}.{assemblyName.Version.Minor}",
                       exeName,
                       productRegKey,
                       GetDefaultInstallationDirectoryPath(),
                       appUserModelId);
        }

        /// <summary>
        /// The install directory is the folder of the running process's main module.
        /// </summary>
        internal static string GetDefaultInstallationDirectoryPath() => Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);

        /// <summary>
        /// Only assigns the seven properties, with no registry or shell side effects.
        /// </summary>
        public static void Initialize(string productCode = "", string appName = "", string productName = "", string buildVersion = "", 
                                      string productVersion = "", string exeName = "", string productRegKey = "")
        {
            ProductCode = productCode;
            AppName = appName;
            ProductName = productName;
            BuildVersion = buildVersion;
            ProductVersion = productVersion;
            ExeName = exeName;
            ProductRegKey = productRegKey;
        }

        public static void Initialize(string productCode, string appName, string productName, string buildVersion,
                                      string productVersion, string exeName, string productRegKey, string installDir, string appUserModelId)
        {
            Initialize(productCode, appName, productName, buildVersion, productVersion, exeName, productRegKey);

            // This reads the ProductRegKey property, which the call above has just set.
            // CreateSubKey opens the key or creates it, so repeated starts overwrite
            // CurrentVersion and InstallPath rather than fail.
            using (var key = Registry.CurrentUser.CreateSubKey(ProductRegKey))
            {
                key.SetValue("CurrentVersion", buildVersion);
                key.SetValue("InstallPath", installDir);
            }

            appUserModelId.SetCurrentProcessExplicitAppUserModelID();
        }

        /// <summary>
        /// The mutex held while this process owns the single-instance lock; null when the lock is
        /// not held.
        /// </summary>
        static Mutex lockMutex = null;

        public static void Lock(Action<IEnumerable<string>> receiveMessage = null)
        {
            bool createdNew;
            try
            {
                // With initiallyOwned set to true, the creating instance owns the mutex at once. A
                // second process opening the same name gets createdNew false.
                lockMutex = new Mutex(true, ProcessMutex, out createdNew);
                if (createdNew)
                {
                    // Only the first instance opens the IPC server, and only when a callback is
                    // given.
                    if (receiveMessage != null)
                        IpcUtils.OpenServer(ProcessMutex, receiveMessage);
                }
                else
                {
                    // Another instance holds the mutex, so the handle is released, the field is
                    // cleared and the check below throws.
                    lockMutex.Dispose();
                    lockMutex = null;
                }
            }
            catch (Exception ex)
            {
                // Undoes partial work, such as a mutex taken before the IPC server failed to open,
                // before wrapping the error in a LockException.
                Unlock();

                throw new LockException(ex.Message, ex);
            }

            // The field is null here without an exception only when another instance held the
            // mutex and the else branch cleared it.
            if (lockMutex == null)
                throw new LockException("Found duplicate instance.");
        }

        public static void Unlock()
        {
            // The server is closed before the null check, so this runs even when no mutex is held.
            IpcUtils.CloseServer(ProcessMutex);

            Mutex lockMutexTemp = lockMutex;
            if (lockMutexTemp == null)
                return;

            // ReleaseMutex throws unless the calling thread owns the mutex, so Unlock has to run
            // on the thread that called Lock.
            lockMutexTemp.ReleaseMutex();

            lockMutex = null;
        }

        /// <summary>
        /// Sends the strings to whichever process opened the IPC server under the ProcessMutex
        /// name, which is the instance that won Lock with a callback.
        /// </summary>
        public static void SendMessageToLockedProcess(IEnumerable<string> messages)
        {
            IpcUtils.SendMessage(ProcessMutex, messages);
        }

        /// <summary>
        /// A key missing from CustomData yields defaultValue, but a key stored with a null value
        /// returns null rather than the default.
        /// </summary>
        public static object GetCustomData(string key, object defaultValue = null)
        {
            if (!CustomData.TryGetValue(key, out var value))
                return defaultValue;
            return value;
        }
    }

    /// <summary>
    /// Derives from ConnectionException, so handlers for that type also catch lock failures.
    /// </summary>
    public class LockException : ConnectionException
    {
        public LockException()
        {
        }

        public LockException(string message) : base(message)
        {
        }

        public LockException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public LockException(string message, params object[] param) : base(message, param)
        {
        }
    }
}
