/*
 * Starts the WPF application as a single instance and runs commands passed on the command line or
 * forwarded by later launches. Application_Startup takes a process lock and registers
 * ReceiveProcessMessage to receive other launches' arguments. It then sets up logging and
 * handlers, extracts the SQLite DLL, prepares the main database, removes orphaned account
 * databases and creates the hidden main window. ExecuteCommand turns each command into a call on
 * that window. A later launch that cannot take the lock forwards its arguments and shuts down.
 */
using Google.Apis.Util;
using log4net;
using Microsoft.Win32;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;

using Jaldevo.App;
using Jaldevo.GmailReceiver.Database;
using Jaldevo.GmailReceiver.App;
using Jaldevo.GmailReceiver.Record;
using Jaldevo.GmailReceiver.Types;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MeltaTix;
/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application {
	/// <summary>
	/// Assigned once in Application_Startup; BringToFront and every ExecuteCommand case use it, and
	/// closing it shuts the application down.
	/// </summary>
	private MainWindow mainWindow;

	#region Initialization

	/// <summary>
	/// ExtractSqliteDll runs before MainDatabase.Load, and InitAllAccountStatus runs before
	/// DeleteUnusedAccountDatabase reads the account list.
	/// </summary>
	private void Application_Startup(object sender, StartupEventArgs e) {
		JaldevoApp.Initialize(Assembly.GetExecutingAssembly(), "", ApplicationString.Product);

		try {
			// Throws LockException when another instance holds the lock. Otherwise
			// ReceiveProcessMessage becomes the callback for argument lists sent by later
			// launches.
			JaldevoApp.Lock(ReceiveProcessMessage);

			InitializeLog();
			Config();
			ExtractSqliteDll();

			MainDatabase.GetInstance().Load();
			MainDatabase.GetInstance().InitAllAccountStatus();
			DeleteUnusedAccountDatabase();

			mainWindow = new MainWindow();
			// This launch's own arguments are handled by the same routine as forwarded ones.
			ReceiveProcessMessage(e.Args);

			// Start Main Window
			mainWindow.Closed += (object s, System.EventArgs ev) => {
				Shutdown();
			};
		} catch (LockException) {
			// On the second-instance path, arguments go to the running process. If sending fails,
			// a message box reports that the application is running. Either way this instance
			// shuts down.
			try {
				try {
					JaldevoApp.SendMessageToLockedProcess(e.Args.ToList());
				} catch {
					MessageBox.Show(string.Concat(JaldevoApp.AppName, " ", ApplicationString.Edition, " is running."), "MeltaTix", MessageBoxButton.OK, MessageBoxImage.Information);
				}
			} finally {
				Shutdown();
			}
		}
	}

	/// <summary>
	/// Receive process message
	/// </summary>
	private async void ReceiveProcessMessage(IEnumerable<string> receivedStrings) {
		Logger.Trace(MessageString.ReceivedCommand + string.Join(", ", receivedStrings), MessageString.Application, MessageString.CommandPipe);

		if (receivedStrings?.Count() > 0) {
			for (int index = 0; index < receivedStrings.Count(); index++) {
				string commandLine = receivedStrings.ElementAt(index);
				if (!string.IsNullOrEmpty(commandLine)) {
					await ExecuteCommand(
						commandLine,
						receivedStrings.ToArray().Skip(1).ToArray()
					);
				}
			}
		}
	}

	/// <summary>
	/// Only the first parameter and the command are unexpanded and expanded respectively. Parameter
	/// 1 is expanded, parameter 0 is used verbatim and parameter 2 is never expanded.
	/// OpenMainWindow needs no parameters.
	/// </summary>
	private async Task ExecuteCommand(string commandString, string[] commandParams) {
		if (string.Equals(Environment.ExpandEnvironmentVariables(commandString), Jaldevo.App.CommandString.OpenMainWindow)) {
			BringToFront();
		}

		// BreakLock is never dispatched here, and no command runs without the two parameters that
		// every case reads. The optional third parameter falls back to an empty string.
		if (commandString != Jaldevo.App.CommandString.BreakLock
				&& commandParams.Length > 1) {
			string? command = Environment.ExpandEnvironmentVariables(commandString);
			if (command != null) {
				// A command matching no case is ignored without logging.
				switch (command) {
					case Jaldevo.App.CommandString.CreateAccount: {
							// Only CreateAccount and RefreshGmailToken show the window before
							// running.
							BringToFront();
							await mainWindow.CreateAccount(commandParams[0], Environment.ExpandEnvironmentVariables(commandParams[1]), commandParams.ElementAtOrDefault(2) ?? string.Empty);
							break;
						}
					case Jaldevo.App.CommandString.DeleteAccount: {
							await mainWindow.DeleteAccount(commandParams[0], Environment.ExpandEnvironmentVariables(commandParams[1]), commandParams.ElementAtOrDefault(2) ?? string.Empty);
							break;
						}
					case Jaldevo.App.CommandString.SelectReceivableFolders: {
							await mainWindow.SelectReceivableFolders(commandParams[0], Environment.ExpandEnvironmentVariables(commandParams[1]), commandParams.ElementAtOrDefault(2) ?? string.Empty);
							break;
						}
					case Jaldevo.App.CommandString.RefreshGmailToken: {
							BringToFront();
							await mainWindow.RefreshGmailToken(commandParams[0], Environment.ExpandEnvironmentVariables(commandParams[1]), commandParams.ElementAtOrDefault(2) ?? string.Empty);
							break;
						}
					case Jaldevo.App.CommandString.SynchronizeFolderList: {
							await mainWindow.SynchronizeFolderList(commandParams[0], Environment.ExpandEnvironmentVariables(commandParams[1]), commandParams.ElementAtOrDefault(2) ?? string.Empty);
							break;
						}
					case Jaldevo.App.CommandString.StopReceiving: {
							// StopReceiving and StartReceiving take two parameters and are not
							// awaited.
							mainWindow.StopReceiving(commandParams[0], Environment.ExpandEnvironmentVariables(commandParams[1]));
							break;
						}
					case Jaldevo.App.CommandString.StartReceiving: {
							mainWindow.StartReceiving(commandParams[0], Environment.ExpandEnvironmentVariables(commandParams[1]));
							break;
						}
					case Jaldevo.App.CommandString.FillJaldevoId: {
							await mainWindow.FillJaldevoId(commandParams[0], Environment.ExpandEnvironmentVariables(commandParams[1]), commandParams.ElementAtOrDefault(2) ?? string.Empty);
							break;
						}
				}
			}
		}
	}
	#endregion

	#region Operating Window

	private void BringToFront() {
		// Setting Topmost and then clearing it in finally brings the window above other
		// applications without leaving it always on top. A maximized window is kept maximized; any
		// other state, including minimized, is restored to Normal. The window is shown first,
		// since it starts hidden and carries the sign-in browser.
		mainWindow.Show();
		mainWindow.Topmost = true;
		try {
			mainWindow.Activate();

			if (mainWindow.WindowState != System.Windows.WindowState.Maximized) {
				mainWindow.WindowState = System.Windows.WindowState.Normal;
			}
		} finally {
			mainWindow.Topmost = false;
		}
	}
	#endregion

	#region Log
	private void InitializeLog() {
		// Logging is set up only once. The startup line is written on every call, with x86 when
		// pointers are 4 bytes and x64 otherwise.
		if (!Logger.IsConfigured) {
			JaldevoLog log = JaldevoLog.GetInstance();
			string logFilePath = Path.Combine(FileUtils.GetJaldevoAppDataDirectory(true), Consts.Folder.Log, Consts.AppName + Consts.File.LogExtension);
			log.Start(logFilePath);
			Logger.SetLogger(log);
		}

		string message = $"MeltaTix {JaldevoApp.ProductVersion} {JaldevoApp.AppName} ({(IntPtr.Size == 4 ? "x86" : "x64")})";
		Logger.Info(message, MessageString.Application, MessageString.ApplicationStart);
	}
	#endregion

	#region Configuration
	private void Config() {
		// The AppDomain handler only logs. The code-pages provider makes legacy code-page
		// encodings available through Encoding.GetEncoding.
		AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(AppDomain_UnhandledExceptionEventHandler);
		Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
	}
	#endregion

	#region Application Level Operation
	private void Application_Exit(object sender, ExitEventArgs e) {
		Logger.Info(MessageString.ApplicationExit, MessageString.Application, MessageString.Exit);
	}

	private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) {
		// Handled is set in finally so that no dispatcher exception ends the process. Account
		// exceptions only mark the account's status, Expired or Error with its message, and
		// return. Everything else is logged with Logger.Error.
		try {
			// UnauthorizedException is tested before AccountException, so an exception matching
			// both marks the account Expired rather than Error.
			var unauthorizedException = e.Exception as Jaldevo.GmailReceiver.UnauthorizedException;
			if (unauthorizedException != null) {
				Logger.Debug(e.Exception, MessageString.ApplicationError, MessageString.UnexpectedError);
				MainDatabase.GetInstance().UpdateAccountStatus(unauthorizedException.MailAccount.Email, unauthorizedException.MailAccount.JaldevoId, Jaldevo.GmailReceiver.Types.AccountStatus.Expired, string.Empty);
				return;
			}

			Jaldevo.GmailReceiver.AccountException? accountException = e.Exception as Jaldevo.GmailReceiver.AccountException;
			if (accountException != null) {
				Logger.Debug(e.Exception, MessageString.ApplicationError, MessageString.UnexpectedError);
				MainDatabase.GetInstance().UpdateAccountStatus(accountException.MailAccount.Email, accountException.MailAccount.JaldevoId, Jaldevo.GmailReceiver.Types.AccountStatus.Error, accountException.Message);
				return;
			}

			Logger.Error(e.Exception, MessageString.ApplicationError, MessageString.UnexpectedError);
		} finally {
			e.Handled = true;
		}
	}

	private void AppDomain_UnhandledExceptionEventHandler(object sender, UnhandledExceptionEventArgs e) {
		// Reached for exceptions from any thread. Logging does not stop the runtime from ending
		// the process, and a thrown non-Exception object is not logged.
		Exception? exception = e.ExceptionObject as Exception;
		if (exception != null) {
			Logger.Error("Unhandled exception", exception, "A serious problem occurred.", "Please check log.");
		}
	}
	#endregion

	#region Extract embedded sqlite dll
	private void ExtractSqliteDll() {
		Assembly asm = Assembly.GetExecutingAssembly();

		// Any architecture other than X86, such as Arm64, selects the x64 DLL.
		string sqliteArch = RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.X86 ? "x86" : "x64";
		string dllFileName = $"jaldevo_gmailreceiver_sqlite3_{sqliteArch}.dll";
		string resourceName = $"$_x86_x64_comprehensive_resources_{dllFileName}";

		using var res = asm.GetManifestResourceStream(resourceName);

		// The DLL goes into the default installation directory, which is created if absent.
		string appFolder = JaldevoApp.GetDefaultInstallationDirectoryPath();
		string destPath = Path.Combine(appFolder, dllFileName);

		// An existing DLL is never overwritten, so a stale or partial file from an earlier run
		// stays in use. The resource name is built from the process architecture, giving for
		// example jaldevo_gmailreceiver_sqlite3_x64.dll.
		if (File.Exists(destPath)) return;

		if (!Directory.Exists(appFolder)) {
			Directory.CreateDirectory(appFolder);
		}

		using var outStream = new FileStream(destPath, FileMode.Create, FileAccess.Write);
		res.CopyTo(outStream);
	}

	#endregion Extract embedded sqlite dll

	#region Delete Unused Account Database
	/// <summary>
	/// Files are scanned only at the top level of the app data directory. A file is removed when
	/// its name ends with the notification-database suffix and it is neither the main database nor
	/// an account's DbFilePath. Both comparisons are case-sensitive, so a path differing from an
	/// account's only in letter case is deleted.
	/// </summary>
	private void DeleteUnusedAccountDatabase() {
		MainDatabase mainDatabase = MainDatabase.GetInstance();

		// Notification account
		List<string> notificationDatabasePaths = mainDatabase.GetAllAccounts().Select(a => a.DbFilePath).ToList();

		// Notification database
		foreach (string file in System.IO.Directory.GetFiles(FileUtils.GetJaldevoAppDataDirectory(false), "*")
			.Where(f => f.EndsWith(Consts.File.NotificationDatabase, StringComparison.OrdinalIgnoreCase))) {
			// Exist notification database which doesn't exist MeltaTix account.
			if (!string.Equals(file, mainDatabase.DataFilePath) && !notificationDatabasePaths.Contains(file)) {
				RemoveStaleFile(file);
			}
		}
	}
	#endregion

	#region Static Helpers
	internal static bool IsStartupEnabled() {
		using RegistryKey? key = Registry.CurrentUser.OpenSubKey(JaldevoApp.ProductRegKey);
		bool? startup = key?.GetBooleanValue(RegistryString.Startup);
		return startup.GetValueOrDefault();
	}

	internal static Jaldevo.GmailReceiver.Types.Architecture GetProcessorArchitecture() {
		SystemInfo systemInfo = default;
		// GetNativeSystemInfo reports the machine's native processor even for a 32-bit process on
		// 64-bit Windows. Its code is cast directly to the local Architecture enum.
		NativeMethods.GetNativeSystemInfo(ref systemInfo);
		return (Jaldevo.GmailReceiver.Types.Architecture)systemInfo.wProcessorArchitecture;
	}

	internal static void RemoveStaleFile(string file) {
		// The file is deleted first, then its companion files with the WAL and SHM suffixes. Any
		// exception, such as a locked file, skips the remaining deletes and is logged only as a
		// warning.
		try {
			File.Delete(file);
			if (File.Exists(file + Consts.File.WalSuffix)) {
				File.Delete(file + Consts.File.WalSuffix);
			}
			if (File.Exists(file + Consts.File.ShmSuffix)) {
				File.Delete(file + Consts.File.ShmSuffix);
			}
		} catch {
			Logger.Warn(MessageString.FileDeleteFailed + file, MessageString.Application, MessageString.FileDeleteFailed);
		}
	}
	#endregion
}
