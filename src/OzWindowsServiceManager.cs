/*
 * Installs, updates, starts, stops, uninstalls and queries Windows services by calling the Service
 * Control Manager directly through advapi32, behind one lazily created shared instance. Each
 * public Try method wraps a private static worker, logs any exception's message and returns false
 * instead, so callers never see exceptions. Every worker opens the manager with the rights it asks
 * for, opens the named service, and closes both handles in nested finally blocks, inner one first.
 * Start, stop, uninstall and update all wait on the same polling helper until the service leaves
 * its pending state; uninstall and update always stop the service first.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

namespace Ozeki
{
	public class OzWindowsServiceManager : IOzServiceProvider
	{
		/// <summary>
		/// Mirrors the native service status record field for field; because it is a class, it is
		/// passed to the native calls as a pointer, so QueryServiceStatus and ControlService write
		/// their result into the instance they are given.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		class SERVICE_STATUS 
		{
			public int ServiceType;
			/// <summary>
			/// Its values 1 to 7 equal those of ServiceControllerStatus, which is what lets the
			/// public GetServiceStatus cast one to the other.
			/// </summary>
			public ServiceState CurrentState;
			public int ControlsAccepted;
			public int Win32ExitCode;
			public int ServiceSpecificExitCode;
			/// <summary>
			/// CheckPoint and WaitHint drive WaitForServiceStatus: a rising CheckPoint shows
			/// progress, and WaitHint is how many milliseconds the service expects before the next
			/// rise.
			/// </summary>
			public int CheckPoint;
			public int WaitHint;
		}

		/// <summary>
		/// Native configuration record; the strings are marshalled as wide strings whatever the
		/// CharSet, matching the QueryServiceConfigW entry point that fills it.
		/// </summary>
		[StructLayout( LayoutKind.Sequential, CharSet = CharSet.Auto )]
		class SERVICE_CONFIG
		{
			[MarshalAs( UnmanagedType.U4 )]
			public ServiceType ServiceType;
			[MarshalAs(UnmanagedType.U4)]
			public ServiceStartType StartType;
			[MarshalAs(UnmanagedType.U4)]
			public ServiceErrorControl ErrorControl; 
			[MarshalAs(UnmanagedType.LPWStr)]
			public string BinaryPathName;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string LoadOrderGroup;
			[MarshalAs(UnmanagedType.U4)]
			public UInt32 TagId;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string Dependencies;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string ServiceStartName;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string DisplayName;
		}

		/// <summary>
		/// Rights asked for when opening the manager: Connect for status, start, stop and install
		/// checks, CreateService for install, AllAccess for config query, update and uninstall.
		/// </summary>
		[Flags]
		private enum ScmAccessRight
		{
			Connect = 0x0001,
			CreateService = 0x0002,
			EnumerateService = 0x0004,
			Lock = 0x0008,
			QueryLockStatus = 0x0010,
			ModifyBootConfig = 0x0020,
			StandardRightsRequired = 0xF0000,
			AllAccess = (StandardRightsRequired | Connect | CreateService |
                         EnumerateService | Lock | QueryLockStatus | ModifyBootConfig)
		}

		[Flags]
		private enum ServiceAccessRight
		{
			QueryConfig = 0x0001,
			ChangeConfig = 0x0002,
			QueryStatus = 0x0004,
			EnumerateDependents = 0x0008,
			Start = 0x0010,
			Stop = 0x0020,
			PauseContinue = 0x0040,
			Interrogate = 0x0080,
			UserDefinedControl = 0x0100,
			StandardRightsRequired = 0xF0000,
			AllAccess = (StandardRightsRequired | QueryConfig | ChangeConfig |
                         QueryStatus | EnumerateDependents | Start | Stop | PauseContinue |
                         Interrogate | UserDefinedControl)
		}

		private enum ServiceState
		{
			Stopped = 0x00000001,
			StartPending = 0x00000002,
			StopPending = 0x00000003,
			Running = 0x00000004,
			ContinuePending = 0x00000005,
			PausePending = 0x00000006,
			Paused = 0x00000007,
		}

		private enum ServiceControl
		{
			Stop = 0x00000001,
			Pause = 0x00000002,
			Continue = 0x00000003,
			Interrogate = 0x00000004,
			Shutdown = 0x00000005,
			ParamChange = 0x00000006,
			NetBindAdd = 0x00000007,
			NetBindRemove = 0x00000008,
			NetBindEnable = 0x00000009,
			NetBindDisable = 0x0000000A
		}

		private enum ServiceErrorControl
		{
			Ignore = 0x00000000,
			Normal = 0x00000001,
			Severe = 0x00000002,
			Critical = 0x00000003
		}

		private enum ServiceStartType
		{
			BootStart = 0x00000000,
			SystemStart = 0x00000001,
			AutoStart = 0x00000002,
			DemandStart = 0x00000003,
			Disabled = 0x00000004
		}

		private enum ServiceType
		{
			KernelDriver = 0x00000001,
			FileSystemDriver = 0x00000002,
			Adapter = 0x00000004,
			RecognizerDriver = 0x00000008,
			Win32OwnProcess = 0x00000010,
			Win32ShareProcess = 0x00000020,
			UserOwnProcess = 0x00000050, 
			UserShareProcess = 0x00000060,
			InteractiveProcess = 0x00000100,
		}

		private const string LogSource = "ServiceManagerWindows";

		private static readonly object _sync = new object();
		private static OzWindowsServiceManager _instance = null;

		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, ScmAccessRight dwDesiredAccess);

		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, ServiceAccessRight dwDesiredAccess);

		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern IntPtr CreateService(IntPtr hSCManager, string lpServiceName, string lpDisplayName,
			ServiceAccessRight dwDesiredAccess, ServiceType dwServiceType, ServiceStartType dwStartType,
			ServiceErrorControl dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId,
			string lpDependencies, string lpServiceStartName, string lpPassword);

		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern bool ChangeServiceConfig(IntPtr hService, ServiceType dwServiceType,
			ServiceStartType dwStartType,
			ServiceErrorControl dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId,
			string lpDependencies, string lpServiceStartName, string lpPassword, string lpDisplayName);

		[DllImport("advapi32.dll")]
		private static extern bool CloseServiceHandle(IntPtr hSCObject);

		[DllImport("advapi32.dll")]
		private static extern bool QueryServiceStatus(IntPtr hService, SERVICE_STATUS lpServiceStatus);

		/// <summary>
		/// Called twice by QueryConfig: once with no buffer to learn the size needed, then again to
		/// fill a buffer of that size.
		/// </summary>
		[DllImport("advapi32.dll", EntryPoint = "QueryServiceConfigW")]
		private static extern bool QueryServiceConfig(IntPtr hService, IntPtr lpServiceConfig, UInt32 cbBufSize, ref UInt32 pcbBytesNeeded);

		[DllImport("advapi32.dll", EntryPoint = "StartServiceW")]
		private static extern bool StartService(IntPtr hService, int dwNumServiceArgs, int lpServiceArgVectors);

		[DllImport("advapi32.dll")]
		private static extern bool ControlService(IntPtr hService, ServiceControl dwControl, SERVICE_STATUS lpServiceStatus);

		[DllImport("advapi32.dll")]
		private static extern bool DeleteService(IntPtr hService);

		/// <summary>
		/// Fills StartMode and BinaryPath of an object the caller supplies, which TryGetService
		/// leaves empty; if the query fails, the object is left unchanged and false is returned
		/// after logging.
		/// </summary>
		public bool TryQueryConfig(string serviceName, OzWindowsService service)
		{
			try
			{
				SERVICE_CONFIG config = QueryConfig(serviceName);
				service.StartMode = (ServiceStartMode)config.StartType;
				service.BinaryPath = config.BinaryPathName;
				return true;
			}
			catch(Exception ex)
			{
				OzLogger.Log(LogSource, LogLevel.Error, ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Asks for AllAccess on the manager although the service itself is only opened for
		/// QueryConfig, so this fails when the process cannot get full manager rights.
		/// </summary>
		private static SERVICE_CONFIG QueryConfig(string serviceName)
		{
			var scm = OpenSCManager(ScmAccessRight.AllAccess);

			try
			{
				IntPtr service = OpenService(scm, serviceName, ServiceAccessRight.QueryConfig);
				if (service == IntPtr.Zero)
					throw new ApplicationException("Couldn't find service: " + serviceName);

				try
				{
					var config = new SERVICE_CONFIG();
					uint bufSizeNeeded = 0;
					// With no buffer this call is expected to fail and only report the size needed
					// in bufSizeNeeded, which is why its return value is ignored.
					QueryServiceConfig(service, IntPtr.Zero, 0, ref bufSizeNeeded);
					var ptr = Marshal.AllocHGlobal((int) bufSizeNeeded);
					try
					{
						if (QueryServiceConfig(service, ptr, bufSizeNeeded, ref bufSizeNeeded) == false)
							throw new ApplicationException("Couldn't query config: " + serviceName);

						// PtrToStructure copies the record, strings included, into config before
						// the finally block frees ptr.
						Marshal.PtrToStructure(ptr, config);
						return config;
					}
					finally
					{
						Marshal.FreeHGlobal(ptr);
					}
				}
				finally
				{
					CloseServiceHandle(service);
				}
			}
			finally
			{
				CloseServiceHandle(scm);
			}
		}

		/// <summary>
		/// Searches the full list from ServiceController.GetServices for an exact, case-sensitive
		/// name match. The out value is always a fresh object, left empty when false is returned,
		/// and only name, display name and status are ever filled here.
		/// </summary>
		public bool TryGetService(string serviceName, out OzWindowsService service)
		{
			service = new OzWindowsService();

			ServiceController serviceObject = ServiceController.GetServices().FirstOrDefault(x => x.ServiceName == serviceName);
			if (serviceObject == null)
				return false;

			service.ServiceName = serviceObject.ServiceName;
			service.DisplayName = serviceObject.DisplayName;
			service.Status = serviceObject.Status;
			return true;
		}

		public bool TryInstall(OzWindowsService service)
		{
			try
			{
				// The cast relies on ServiceStartMode and ServiceStartType sharing numeric values,
				// for example Automatic 2 becomes AutoStart 2.
				Install(service.ServiceName, service.DisplayName, (ServiceStartType)service.StartMode, service.BinaryPath);
				return true;
			}
			catch(Exception ex)
			{
				OzLogger.Log(LogSource, LogLevel.Error, ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Picks update or install from IsInstalled; the update path stops a running service and
		/// does not start it again.
		/// </summary>
		public bool TryInstallOrUpdateService(OzWindowsService service)
		{
			try
			{
				if (IsInstalled(service))
				{
					UpdateService(service.ServiceName, service.DisplayName, (ServiceStartType)service.StartMode, service.BinaryPath);
					return true;
				}
				else
				{
					Install(service.ServiceName, service.DisplayName, (ServiceStartType)service.StartMode, service.BinaryPath);
					return true;
				}
			}
			catch (Exception ex)
			{
				OzLogger.Log(LogSource, LogLevel.Error, ex.Message);
				return false;
			}
		}

		/// <summary>
		/// An existing service of the same name raises an exception rather than being reconfigured.
		/// The new service is always an own-process Win32 service with normal error control, no
		/// load order group or dependencies, and a null account, which the manager treats as
		/// LocalSystem.
		/// </summary>
		private static void Install(string serviceName, string displayName, ServiceStartType startType, string binaryPath)
		{
			IntPtr scm = OpenSCManager(ScmAccessRight.CreateService);

			try
			{
				// The probe handle is closed before throwing, because the finally block only
				// closes the manager handle.
				IntPtr service = OpenService(scm, serviceName, ServiceAccessRight.QueryStatus);
				if (service != IntPtr.Zero)
				{
					CloseServiceHandle(service);
					throw new ApplicationException("Service already installed: " + serviceName);
				}

				service = CreateService(scm, serviceName, displayName, ServiceAccessRight.AllAccess, ServiceType.Win32OwnProcess, startType, ServiceErrorControl.Normal, binaryPath , null, IntPtr.Zero, null, null, null);
				if (service == IntPtr.Zero)
					throw new ApplicationException("Failed to install service: " + serviceName);
				// Creating a service does not start it; the new handle is not used further, so it
				// is closed at once.
				CloseServiceHandle(service);
			}
			finally
			{
				CloseServiceHandle(scm);
			}
		}


		public bool IsInstalled(OzWindowsService service)
		{
			return IsInstalled(service.ServiceName);
		}

		/// <summary>
		/// Any failure to open the service, whether it is absent or access is refused, counts as
		/// not installed. Failing to reach the manager itself still throws, and the public overload
		/// does not catch that.
		/// </summary>
		private static bool IsInstalled(string serviceName)
		{
			IntPtr scm = OpenSCManager(ScmAccessRight.Connect);

			try
			{
				IntPtr service = OpenService(scm, serviceName, ServiceAccessRight.QueryStatus);
				if (service == IntPtr.Zero)
					return false;

				CloseServiceHandle(service);
				return true;
			}
			finally
			{
				CloseServiceHandle(scm);
			}
		}

		public bool TryStart(OzWindowsService service)
		{
			try
			{
				StartService(service.ServiceName);
				return true;
			}
			catch(Exception ex)
			{
				OzLogger.Log(LogSource, LogLevel.Error, ex.Message);
				return false;
			}
		}

		private static void StartService(string serviceName)
		{
			IntPtr scm = OpenSCManager(ScmAccessRight.Connect);

			try
			{
				// QueryStatus is needed besides Start because the wait that follows polls the
				// status through this same handle.
				IntPtr service = OpenService(scm, serviceName, ServiceAccessRight.QueryStatus | ServiceAccessRight.Start);
				if (service == IntPtr.Zero)
					throw new ApplicationException("Couldn't find service: " + serviceName);

				try
				{
					StartService(service, serviceName);
				}
				finally
				{
					CloseServiceHandle(service);
				}
			}
			finally
			{
				CloseServiceHandle(scm);
			}
		}

		/// <summary>
		/// The result of the native start is ignored and only the wait decides. A service already
		/// Running returns true at once; if the start fails and the service stays Stopped, the wait
		/// loop never runs and the false result leads to the exception.
		/// </summary>
		private static void StartService(IntPtr service, string serviceName)
		{
			StartService(service, 0, 0);
			if (!WaitForServiceStatus(service, ServiceState.StartPending, ServiceState.Running))
				throw new ApplicationException("Couldn't start service: " + serviceName);
		}

		/// <summary>
		/// Any failure, an unknown name included, is logged and reported as Stopped, so callers
		/// cannot tell a stopped service from a missing one.
		/// </summary>
		public ServiceControllerStatus GetServiceStatus(OzWindowsService service)
		{
			try
			{
				ServiceState status = GetServiceStatus(service.ServiceName);
				return (ServiceControllerStatus)status;
			}
			catch(Exception ex)
			{
				OzLogger.Log(LogSource, LogLevel.Error, ex.Message);
				return ServiceControllerStatus.Stopped;
			}
		}

		private static ServiceState GetServiceStatus(string serviceName)
		{
			IntPtr scm = OpenSCManager(ScmAccessRight.Connect);

			try
			{
				var service = OpenService(scm, serviceName, ServiceAccessRight.QueryStatus);
				if (service == IntPtr.Zero)
					throw new ApplicationException("Couldn't find service: " + serviceName);

				try
				{
					return GetServiceStatus(service, serviceName).CurrentState;
				}
				finally
				{
					CloseServiceHandle(service);
				}
			}
			finally
			{
				CloseServiceHandle(scm);
			}
		}

		private static SERVICE_STATUS GetServiceStatus(IntPtr service, string serviceName)
		{
			var status = new SERVICE_STATUS();
			if (QueryServiceStatus(service, status) == false)
				throw new ApplicationException("Failed to query service status: " + serviceName);

			return status;
		}

		/// <summary>
		/// Polls while the service is in waitStatus, then reports whether it reached desiredStatus.
		/// If the first query already shows some other state, the loop is skipped; for example, a
		/// service that never entered its pending state returns false at once.
		/// </summary>
		private static bool WaitForServiceStatus(IntPtr service, ServiceState waitStatus, ServiceState desiredStatus)
		{
			SERVICE_STATUS status = new SERVICE_STATUS();

			QueryServiceStatus(service, status);
			if (status.CurrentState == desiredStatus)
				return true;

			int dwStartTickCount = Environment.TickCount;
			int dwOldCheckPoint = status.CheckPoint;

			while (status.CurrentState == waitStatus)
			{
				// Sleeps a tenth of the hint, kept between 1 and 10 seconds: a WaitHint of 30000
				// gives 3000 ms, 5000 gives 500, which is raised to 1000, and 200000 gives 20000,
				// which is cut to 10000.
				int dwWaitTime = status.WaitHint / 10;

				if (dwWaitTime < 1000)
					dwWaitTime = 1000;
				else if (dwWaitTime > 10000)
					dwWaitTime = 10000;

				Thread.Sleep(dwWaitTime);

				if (QueryServiceStatus(service, status) == false)
					break;

				// A rising checkpoint restarts the timeout clock. Otherwise the wait ends once
				// more than WaitHint milliseconds have passed without progress, so with WaitHint 0
				// it ends after the first sleep that shows no progress.
				if (status.CheckPoint > dwOldCheckPoint)
				{
					dwStartTickCount = Environment.TickCount;
					dwOldCheckPoint = status.CheckPoint;
				}
				else
				{
					if (Environment.TickCount - dwStartTickCount > status.WaitHint)
					{
						break;
					}
				}
			}

			return (status.CurrentState == desiredStatus);
		}

		public bool TryStop(OzWindowsService service)
		{
			try
			{
				StopService(service.ServiceName);
				return true;
			}
			catch(Exception ex)
			{
				OzLogger.Log(LogSource, LogLevel.Error, ex.Message);
				return false;
			}
		}

		private static void StopService(string serviceName)
		{
			IntPtr scm = OpenSCManager(ScmAccessRight.Connect);

			try
			{
				// Stop sends the control; QueryStatus is needed for the wait that follows.
				IntPtr service = OpenService(scm, serviceName, 
					ServiceAccessRight.QueryStatus | ServiceAccessRight.Stop);
				if (service == IntPtr.Zero)
					throw new ApplicationException("Couldn't find service: " + serviceName);

				try
				{
					StopService(service, serviceName);
				}
				finally
				{
					CloseServiceHandle(service);
				}
			}
			finally
			{
				CloseServiceHandle(scm);
			}
		}

		/// <summary>
		/// The result of ControlService is ignored and the wait decides. A service already Stopped
		/// returns true at once, which lets Uninstall and UpdateService go on; a running service
		/// that refuses the control never becomes StopPending, so the exception follows.
		/// </summary>
		private static void StopService(IntPtr service, string serviceName)
		{
			SERVICE_STATUS status = new SERVICE_STATUS();
			ControlService(service, ServiceControl.Stop, status);
			if (WaitForServiceStatus(service, ServiceState.StopPending, ServiceState.Stopped) == false )
				throw new ApplicationException("Couldn't stop service: " + serviceName);
		}

		public bool TryUninstall(OzWindowsService service)
		{
			try
			{
				Uninstall(service.ServiceName);
				return true;
			}
			catch(Exception ex)
			{
				OzLogger.Log(LogSource, LogLevel.Error, ex.Message);
				return false;
			}
		}

		/// <summary>
		/// DeleteService is called only after the stop succeeds. It marks the service for removal,
		/// which the manager finishes once every handle to the service, including the one closed in
		/// finally, is gone.
		/// </summary>
		private void Uninstall(string serviceName)
		{
			IntPtr scm = OpenSCManager(ScmAccessRight.AllAccess);

			try
			{
				IntPtr service = OpenService(scm, serviceName, ServiceAccessRight.AllAccess);
				if (service == IntPtr.Zero)
					throw new ApplicationException("Couldn't find service: " + serviceName);

				try
				{
					StopService(service, serviceName);
					if (DeleteService(service) == false)
						throw new ApplicationException("Couldn't delete service: " + serviceName);
				}
				finally
				{
					CloseServiceHandle(service);
				}
			}
			finally
			{
				CloseServiceHandle(scm);
			}
		}

		/// <summary>
		/// Unlike TryInstallOrUpdateService, this fails with a logged error when the service does
		/// not exist.
		/// </summary>
		public bool TryUpdate(OzWindowsService service)
		{
			try
			{
				UpdateService(service.ServiceName, service.DisplayName, (ServiceStartType)service.StartMode, service.BinaryPath);
				return true;
			}
			catch (Exception ex)
			{
				OzLogger.Log(LogSource, LogLevel.Error, ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Stops the service, then rewrites type, start type, error control, binary path and
		/// display name. Null for load order group, dependencies, account and password leaves those
		/// settings unchanged. The service stays stopped afterwards.
		/// </summary>
		private static void UpdateService(string serviceName, string displayName, ServiceStartType startType, string fileName)
		{
			IntPtr scm = OpenSCManager(ScmAccessRight.AllAccess);

			try
			{
				IntPtr service = OpenService(scm, serviceName, ServiceAccessRight.AllAccess);
				if (service == IntPtr.Zero)
					throw new ApplicationException("Couldn't find service: " + serviceName);
				try
				{
					StopService(service, serviceName);
					if (ChangeServiceConfig(service, ServiceType.Win32OwnProcess, startType, ServiceErrorControl.Normal,
						fileName, null, IntPtr.Zero, null, null, null, displayName) == false)
						throw new ApplicationException("Couldn't update service: " + serviceName);
				}
				finally
				{
					CloseServiceHandle(service);
				}
			}
			finally
			{
				CloseServiceHandle(scm);
			}
		}

		/// <summary>
		/// Connects to the default service database on the local machine; a zero handle becomes an
		/// exception, so every worker can rely on a valid handle.
		/// </summary>
		private static IntPtr OpenSCManager(ScmAccessRight rights)
		{
			IntPtr scm = OpenSCManager(null, null, rights);
			if (scm == IntPtr.Zero)
				throw new ApplicationException("Couldn't connect to Service Control Manager");

			return scm;
		}

		/// <summary>
		/// Created on first read with double-checked locking: the outer check skips the lock once
		/// the instance exists, and the inner check keeps two threads from both creating one.
		/// </summary>
		public static OzWindowsServiceManager Instance
		{
			get
			{
				if (_instance == null)
				{
					lock (_sync)
					{
						if (_instance == null)
							_instance = new OzWindowsServiceManager();
					}
				}

				return _instance;
			}
		}
	}
}
