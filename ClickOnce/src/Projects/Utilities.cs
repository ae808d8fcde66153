/*
 * Static helpers for add-in tooling and deployed add-ins: COM class registration into 32- or
 * 64-bit registry views, template and broker registry entries, interop copying or generation, key
 * and token handling, host and framework discovery, manifest-driven update checks and launches,
 * and FTP calls. Registration runs from RegisterAssembly or UnregisterAssembly through
 * GetRegistrableTypesInAssembly into RegisterType or UnregisterType, which pick the root key and
 * then write or delete CLSID and ProgID keys. ExamineAssembly and CollectAssemblyPublicTypes
 * create this MarshalByRefObject in a temporary AppDomain and call GetAssemblyInfo or
 * GetAssemblyPublicClasses through it, so the inspected assembly unloads with that domain. Updates
 * flow through IsUpdatable, CheckForUpdates and LaunchUpdates, and the string helpers share the
 * static ADXCultureInfo.
 */
using System;
using System.IO;
using System.Xml;
using System.Text; 
using System.Net;
using System.Net.Cache;
using System.Security.Principal;
using System.Diagnostics;
using System.Threading;
using System.AddIn.MiniReg;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Collections;
using System.Resources;
using System.Drawing;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.Windows.Forms;

namespace ObroVik.Projects.Common
{
	internal partial class Utilities : MarshalByRefObject, IDisposable
	{
		#region PIAInfo
		/// <summary>
		/// One type-library entry as read back from the SortedList that FindInterops returns;
		/// CreateInterops takes the last entry and either copies the assembly named by PiaFullName
		/// or, when that is empty, runs the importer on TlbFullPath.
		/// </summary>
		public struct PIAInfo
		{
			public string TlbFullPath;
			public int Major;
			public int Minor;
			/// <summary>
			/// Comma-separated full assembly name; BuildFullPIAPath reads its first, second and
			/// fourth fields after removing spaces, so it needs at least four fields with the
			/// version second and the public key token fourth.
			/// </summary>
			public string PiaFullName;
		};
		#endregion PIAInfo

		#region Constants
		private const string strComponentCategorySubKey = "Component Categories";
		/// <summary>
		/// Prepended to the type's full name to form the default value written under both the
		/// ProgID key and the CLSID key.
		/// </summary>
		private const string strDocStringPrefix = "";
		private const string strManagedCategoryDescription = ".NET Category";
		/// <summary>
		/// Written under each class's Implemented Categories key and, with its description, under
		/// Component Categories by EnsureManagedCategoryExists, so both places name the same
		/// category.
		/// </summary>
		private const string strManagedCategoryGuid = "{62C8FE65-4EBB-45e7-B440-6E39B2CDBF29}";
		/// <summary>
		/// Written as the ThreadingModel value of InprocServer32 for each class that
		/// RegisterManagedType registers.
		/// </summary>
		private const string strManagedTypeThreadingModel = "Both";
		/// <summary>
		/// Default value of InprocServer32, so COM loads the runtime shim, which then reads the
		/// Class, Assembly, RuntimeVersion and CodeBase values written beside it to find the
		/// managed class.
		/// </summary>
		private const string strMsCorEEFileName = "mscoree.dll";
		private const string strRecordRootName = "Record";

		private const int STANDARD_RIGHTS_REQUIRED = 983040;
		/// <summary>
		/// Token access bits passed to OpenProcessToken; CreateProcessAsUser(string) ORs four of
		/// them together.
		/// </summary>
		private const uint TOKEN_ASSIGN_PRIMARY = 0x00000001;
		private const uint TOKEN_DUPLICATE = 0x00000002;
		private const uint TOKEN_IMPERSONATE = 0x00000004;
		private const uint TOKEN_QUERY = 0x00000008;
		private const uint TOKEN_QUERY_SOURCE = 0x00000010;
		private const uint TOKEN_ADJUST_PRIVILEGES = 0x00000020;
		private const uint TOKEN_ADJUST_GROUPS = 0x00000040;
		private const uint TOKEN_ADJUST_DEFAULT = 0x00000080;
		private const uint TOKEN_ADJUST_SESSIONID = 0x00000100;
		private const uint TOKEN_ALL_ACCESS_P = (uint)983295;
		/// <summary>
		/// Adds the session-id bit to TOKEN_ALL_ACCESS_P.
		/// </summary>
		private const uint TOKEN_ALL_ACCESS = (TOKEN_ALL_ACCESS_P
			| TOKEN_ADJUST_SESSIONID);
		#endregion Constants

		#region Win API methods

		/// <summary>
		/// Strong-name entry points of the runtime shim; ExtractPublicKeyToken uses
		/// StrongNameTokenFromPublicKey to hash a public key into a token and StrongNameFreeBuffer
		/// to release the buffer the runtime allocated for it.
		/// </summary>
		[DllImport("mscoree.dll", CharSet = CharSet.Auto)]
		static extern bool StrongNameSignatureGeneration(
			[MarshalAs(UnmanagedType.LPWStr)] string assemblyPath,
			[MarshalAs(UnmanagedType.LPWStr)] string keyContainer,
			ref IntPtr pbKeyBlob,
			int cbKeyBlob,
			ref IntPtr ppbSignatureBlob,
			ref int pcbSignatureBlob);

		[DllImport("mscoree.dll", CharSet = CharSet.Auto)]
		static extern bool StrongNameTokenFromPublicKey(
			IntPtr pbPublicKeyBlob, 
			int cbPublicKeyBlob, 
			ref IntPtr ppbStrongNameToken, 
			ref int pcbStrongNameToken);

		[DllImport("mscoree.dll", CharSet = CharSet.Auto)]
		static extern bool StrongNameFreeBuffer(IntPtr pbMemory);

		/// <summary>
		/// Checks whether a specified file is a portable executable (PE) binary file, and if so, determines whether the file targets x86, x64, or .NET CLR
		/// </summary>
		/// <param name="applicationName">lpApplicationName [in]. Pointer to a null-terminated string containing the fully qualified path of the file to check</param>
		/// <param name="binaryType">lpBinaryType [out]. Pointer to a variable that is set to a value indicating the type of executable file that applicationName points to</param>
		/// <returns></returns>
		/// <remarks>http://msdn2.microsoft.com/en-us/library/aa364819.aspx</remarks>
		[DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
		static extern bool GetBinaryType(
			[MarshalAs(UnmanagedType.LPWStr)] string applicationName,
			ref UInt32 binaryType);

		/// <summary>
		/// GetFileVersion calls these three in order: query the resource size, fill an unmanaged
		/// buffer of that size, then look up the translation table and the FileVersion string
		/// inside that buffer.
		/// </summary>
		[DllImport("version.dll", CharSet = CharSet.Ansi)]
		static extern UInt32 GetFileVersionInfoSize(
			[MarshalAs(UnmanagedType.LPStr)] string lptstrFilename, 
			out UInt32 lpdwHandle
			);

		[DllImport("version.dll", CharSet = CharSet.Ansi)]
		static extern bool GetFileVersionInfo(
			[MarshalAs(UnmanagedType.LPStr)] string lptstrFilename, 
			UInt32 dwHandle, 
			UInt32 dwLen, 
			IntPtr lpData
			);

		[DllImport("version.dll", CharSet = CharSet.Auto)]
		static extern bool VerQueryValue(
			IntPtr pBlock, 
			[MarshalAs(UnmanagedType.LPWStr)] string lpSubBlock, 
			out IntPtr lplpBuffer, 
			out UInt32 puLen
			);

		/// <summary>
		/// IsProductInstalled calls MsiGetProductInfo and treats only a NoError result as
		/// installed; IsUpdatable calls MsiEnumProductsEx with null output buffers and looks only
		/// at its return code.
		/// </summary>
		[DllImport("msi", CharSet=CharSet.Auto)]
		static extern MsiError MsiGetProductInfo(string product, string property, StringBuilder value, ref uint valueSize);
		[DllImport("msi", CharSet=CharSet.Auto)]
		static extern MsiError MsiEnumProductsEx(string szProductCode, string szUserSid, uint dwContext, uint dwIndex, IntPtr szInstalledProductCode, IntPtr pdwInstalledContext, string szSid, ref UInt32 pcchSid);

		/// <summary>
		/// Result codes of the two installer imports; NoError and Success share 0, so either name
		/// compares equal to a successful call.
		/// </summary>
		internal enum MsiError : uint
		{
			NoError = 0,
			Success = 0,
			FileNotFound = 2,
			AccessDenied = 5,
			InvalidHandle = 6,
			NotEnoughMemory = 8,
			InvalidData = 13,
			OutOfMemory = 14,
			InvalidParameter = 87,
			OpenFailed = 110,
			DiskFull = 112,
			CallNotImplemented = 120,
			BadPathName = 161,
			NoData = 232,
			MoreData = 234,
			NoMoreItems = 259,
			Directory = 267,
			FileInvalid = 1006,
			AppHelpBlock = 1259,
			InstallServiceFailure = 1601,
			InstallUserExit = 1602,
			InstallFailure = 1603,
			InstallSuspend = 1604,
			UnknownProduct = 1605,
			UnknownFeature = 1606,
			UnknownComponent = 1607,
			UnknownProperty = 1608,
			InvalidHandleState = 1609,
			BadConfiguration = 1610,
			IndexAbsent = 1611,
			InstallSourceAbsent = 1612,
			InstallPackageVersion = 1613,
			ProductUninstalled = 1614,
			BadQuerySyntax = 1615,
			InvalidField = 1616,
			InstallAlreadyRunning = 1618,
			InstallPackageOpenFailed = 1619,
			InstallPackageInvalid = 1620,
			InstallUIFailure = 1621,
			InstallLogFailure = 1622,
			InstallLanguageUnsupported = 1623,
			InstallTransformFailure = 1624,
			InstallPackageRejected = 1625,
			FunctionNotCalled = 1626,
			FunctionFailed = 1627,
			InvalidTable = 1628,
			DatatypeMismatch = 1629,
			UnsupportedType = 1630,
			CreateFailed = 1631,
			InstallTempUnwritable = 1632,
			InstallPlatformUnsupported = 1633,
			InstallNotUsed = 1634,
			PatchPackageOpenFailed = 1635,
			PatchPackageInvalid = 1636,
			PatchPackageUnsupported = 1637,
			ProductVersion = 1638,
			InvalidCommandLine = 1639,
			InstallRemoteDisallowed = 1640,
			SuccessRebootInitiated = 1641,
			PatchTargetNotFound = 1642,
			InstallTransformRejected = 1643,
			InstallRemoteProhibited = 1644,
			InvalidDataType = 1804,
			BadUserName = 2202,
			SucessRebootRequired = 3010,
			E_Fail = 0x80004005,
		}
		#endregion Win API methods

		#region IBindStatusCallback URLDownloadToCacheFile

		/// <summary>
		/// COM callback interface for URL binding, declared so URLDownloadToCacheFile has a typed
		/// final parameter; LaunchUpdates passes null for it.
		/// </summary>
		[ComImport]
		[Guid("79EAC9C1-BAF9-11CE-8C82-00AA004BA90B")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		interface IBindStatusCallback 
		{
			[PreserveSig]
			int OnStartBinding(
				[In] UInt32 dwReserved,
				[In] IntPtr pib);

			[PreserveSig]
			int GetPriority(out Int32 pnPriority);

			[PreserveSig]
			int OnLowResource(
				[In] UInt32 reserved);

			[PreserveSig]
			int OnProgress(
				[In] UInt32 ulProgress,
				[In] UInt32 ulProgressMax,
				[In] UInt32 ulStatusCode,
				[In, MarshalAs(UnmanagedType.LPWStr)] string szStatusText);

			[PreserveSig]
			int OnStopBinding(
				[In] Int32 hresult,
				[In, MarshalAs(UnmanagedType.LPWStr)] string szError);

			[PreserveSig]
			int GetBindInfo(
				[Out] out UInt32 grfBINDF, 
				[Out] out IntPtr pbindinfo);

			[PreserveSig]
			int OnDataAvailable(
				[In] UInt32 grfBSCF, 
				[In] UInt32 dwSize, 
				[In] IntPtr pformatetc, 
				[In] IntPtr pstgmed);

			[PreserveSig]
			int OnObjectAvailable(
				[In] ref Guid riid, 
				[In] IntPtr punk);
		}

		/// <summary>
		/// LaunchUpdates calls this with a 256-character buffer; a non-zero HRESULT is turned into
		/// a Win32Exception, and on success the buffer holds the local cache path of the downloaded
		/// file.
		/// </summary>
		[DllImport("Urlmon.dll", CharSet = CharSet.Auto, SetLastError = true)]
		static extern int URLDownloadToCacheFile(
			[MarshalAs (UnmanagedType.IUnknown)]
			object lpUnkcaller,
			[MarshalAs (UnmanagedType.LPWStr)]
			string szURL,
			StringBuilder szFileName,
			UInt32 cchFileName,
			UInt32 dwReserved,
			[In, MarshalAs (UnmanagedType.Interface)] IBindStatusCallback pBSC);

		#endregion IBindStatusCallback URLDownloadToCacheFile

		#region CreateProcessAsUser methods

		/// <summary>
		/// Returns a pseudo-handle for this process that CreateProcessAsUser(string) passes
		/// straight to OpenProcessToken.
		/// </summary>
		[DllImport("kernel32.dll")]
		static extern IntPtr GetCurrentProcess();

		/// <summary>
		/// Opens this process's token with the requested access bits; the handle it returns is
		/// closed by CloseHandle in the finally block of CreateProcessAsUser(string).
		/// </summary>
		[DllImport("Advapi32.dll", SetLastError=true)]
		static extern bool OpenProcessToken(
			IntPtr processHandle,
			UInt32 desiredAccess,
			out IntPtr tokenHandle);

		/// <summary>
		/// Copies an existing token; CreateProcessAsUser(string) passes 0 as desired access, which
		/// asks for the same access the source token was opened with.
		/// </summary>
		[DllImport("Advapi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
		static extern bool DuplicateTokenEx(
			IntPtr hExistingToken,
			UInt32 dwDesiredAccess,
			IntPtr lpTokenAttributes,
			UInt32 impersonationLevel,
			UInt32 tokenType,
			ref IntPtr phNewToken);

		/// <summary>
		/// Pointer-based overload; CreateProcessAsUser(string) passes its structs by ref, so
		/// overload resolution picks the ref-struct declaration further down.
		/// </summary>
		[DllImport("Advapi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
		static extern bool CreateProcessAsUser(
			IntPtr           hToken,
			[MarshalAs(UnmanagedType.LPTStr)] string lpApplicationName,
			[MarshalAs(UnmanagedType.LPTStr)] string lpCommandLine,
			IntPtr           lpProcessAttributes,
			IntPtr           lpThreadAttributes,
			bool             bInheritHandles,
			UInt32           dwCreationFlags,
			IntPtr           lpEnvironment,
			[MarshalAs(UnmanagedType.LPTStr)] string lpCurrentDirectory,
			IntPtr           lpStartupInfo,
			IntPtr           lpProcessInformation);

		/// <summary>
		/// Called by CreateProcess(string) with a null application name, so the whole fullPath
		/// string is parsed as the command line, program path first.
		/// </summary>
		[DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		static extern bool CreateProcess(
			[MarshalAs(UnmanagedType.LPTStr)] string lpApplicationName,
			[MarshalAs(UnmanagedType.LPTStr)] string lpCommandLine,
			IntPtr lpProcessAttributes,
			IntPtr lpThreadAttributes,
			bool bInheritHandles,
			UInt32 dwCreationFlags,
			IntPtr lpEnvironment,
			[MarshalAs(UnmanagedType.LPTStr)] string lpCurrentDirectory,
			ref STARTUPINFO lpStartupInfo,
			ref PROCESS_INFORMATION lpProcessInformation);

		/// <summary>
		/// Ref-struct overload used by CreateProcessAsUser(string); passing PROCESS_INFORMATION by
		/// ref lets the call fill the handles in place so the finally block can close them.
		/// </summary>
		[DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		static extern bool CreateProcessAsUser(
			IntPtr hToken,
			[MarshalAs(UnmanagedType.LPTStr)] string lpApplicationName,
			[MarshalAs(UnmanagedType.LPTStr)] string lpCommandLine,
			IntPtr lpProcessAttributes,
			IntPtr lpThreadAttributes,
			bool bInheritHandles,
			UInt32 dwCreationFlags,
			IntPtr lpEnvironment,
			[MarshalAs(UnmanagedType.LPTStr)] string lpCurrentDirectory,
			ref STARTUPINFO lpStartupInfo,
			ref PROCESS_INFORMATION lpProcessInformation);
 
		//
		// Child processes like Explorer under Windows Vista run with a lower permission level
		// To give these low-rights processes execute permissions for the executable
		// put the GUID of your exe under the key:
		//  HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Internet Explorer\Low Rights\ElevationPolicy

		//  Your exe would inherit the Low Rights integrity level (reduced permissions) 
		//  if it was started by Internet Explorer running at Low Rights; that's why thre's nothing in Windows logo program.
		//
		// Add in a key with the GUID of your exe and a REG_DWORD called Policy with the value of 
		//  1 (File Create permissions), 
		//  2 (Named Pipe Create Instance permissions), 
		//  3 (both)
		//  HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Internet Explorer\Low Rights\ElevationPolicy\{Your GUID}\Policy = 3
		//
		// To have your Explorer-launched executable run with Explorer's integrity level
		// place the file path of the executable in the key
		//  HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Protected Storage System Provider\{sid of user in question}\Internet Explorer\Low Rights\DragDrop\

		// SDDL strings and SIDs
		// http://msdn.microsoft.com/en-us/library/aa379570.aspx
		// http://msdn.microsoft.com/en-us/library/aa379602.aspx

		[DllImport("Advapi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
		static extern bool ConvertStringSidToSid(
			[MarshalAs(UnmanagedType.LPTStr)] string StringSid,
			ref IntPtr Sid);

		[DllImport("kernel32.dll")]
		static extern int GetLastError();

		/// <summary>
		/// Closes the process, thread and token handles obtained through the calls above.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		static extern bool CloseHandle(IntPtr hObject);

		[DllImport("kernel32.dll")]
		static extern IntPtr LocalFree(IntPtr hMem);
		#endregion CreateProcessAsUser methods


		/// <summary>
		/// Set by Dispose so a second call skips the cleanup branch.
		/// </summary>
		private bool disposed = false;

		// Return the category guid for ".NET Category".
		private readonly Guid s_ManagedCategoryGuid = new Guid(strManagedCategoryGuid);

		/// <summary>
		/// Simple names of assemblies ScanDependencies has already walked; it lives on the instance
		/// so the whole recursion inside one GetAssemblyInfo call shares it and each assembly's
		/// references are followed only once, which also ends cycles.
		/// </summary>
		private SortedList checkList = new SortedList();

        #region Constructor

		/// <summary>
		/// Public parameterless constructor, needed because CreateInstanceFromAndUnwrap builds the
		/// cross-domain instance from the type name alone.
		/// </summary>
		public Utilities()
		{
		}
		#endregion Constructor

		/// <summary>
		/// Only sets the flag and suppresses finalization; the instance holds no handles of its own
		/// to release here.
		/// </summary>
		public void Dispose()
		{
			if (!this.disposed)
			{
				// cleaning up ...
				this.disposed = true;
			}
			GC.SuppressFinalize(this);
		}

		#region StaticMembers
		/// <summary>
		/// Returns a new Utilities on every read, not a shared one, so instance state such as
		/// checkList never carries over between callers.
		/// </summary>
		public static Utilities Instance
		{
			get
			{
				return new Utilities(); 
			}
		}
		#endregion StaticMembers

		/// <summary>
		/// Registers the assembly's qualifying types one by one; it returns false without touching
		/// the registry when no type qualifies, and true otherwise even if every candidate is
		/// skipped below. An exception from RegisterType stops the loop and leaves the earlier
		/// types registered.
		/// </summary>
		public bool RegisterAssembly(
			Assembly assembly,
			bool  createVersionKey,
			bool  allUsers,
			ADXTargetRegistryHive targetHive,
			bool callRegMethod)
		{
			Type[] registrableTypes = GetRegistrableTypesInAssembly(assembly);
			if(registrableTypes.Length == 0) 
				return false;

			for(int i=0; i<registrableTypes.Length; i++) 
			{
				// Value types pass TypeRequiresRegistration but get no class registration here,
				// and imported COM classes or subclasses sharing their CLSID are skipped so their
				// existing registration is left alone.
				if(!registrableTypes[i].IsValueType && !TypeRepresentsComType(registrableTypes[i])) 
					RegisterType(registrableTypes[i], createVersionKey, allUsers, targetHive, callRegMethod);
			}
			return true;
		}

		/// <summary>
		/// Mirror of RegisterAssembly: the same filter picks the types, so this removes exactly the
		/// classes RegisterAssembly would have written for the same assembly.
		/// </summary>
		public bool UnregisterAssembly(
			Assembly assembly,
			bool allUsers,
			ADXTargetRegistryHive targetHive,
			bool callRegMethod,
			bool removeProgID)
		{
			Type[] registrableTypes = GetRegistrableTypesInAssembly(assembly);
			if(registrableTypes.Length == 0) 
				return false;

			for(int i=0; i<registrableTypes.Length; i++) 
			{
				if(!registrableTypes[i].IsValueType && !TypeRepresentsComType(registrableTypes[i])) 
					UnregisterType(registrableTypes[i], allUsers, targetHive, callRegMethod, removeProgID);
			}
			return true;
		}

		/// <summary>
		/// Walks up the base chain to the first type marked ComImport and returns it, or null when
		/// no type in the chain is imported.
		/// </summary>
		public Type GetBaseComImportType(Type type)
		{
			while (type != null && !type.IsImport) 
				type = type.BaseType;
			return type;
		}

		/// <summary>
		/// A COM object type counts as an existing COM class when it is itself ComImport, or when
		/// its generated GUID equals that of its ComImport base, meaning it would reuse the base's
		/// CLSID.
		/// </summary>
		public bool TypeRepresentsComType(Type type) {
			if(type.IsCOMObject)
			{
				if(type.IsImport)
				{
					// Only the type that is attributed as ComImport is 
					//  considered to be the CoClass.
					return true;
				}

				// Determine whether it is equivalent to a 
				//  complier-generated RCW.
				Type baseComImportType = GetBaseComImportType(type);
				// When the GUIDs differ the subclass has a CLSID of its own, falls through to
				// false, and is registered like any managed class.
				if(Marshal.GenerateGuidForType(type) == Marshal.GenerateGuidForType(baseComImportType))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Rejects anything that is neither a class nor a value type, then abstract types, then
		/// classes lacking a public parameterless instance constructor; whatever remains is
		/// accepted only if Marshal.IsTypeVisibleFromCom says COM can see it.
		/// </summary>
		public bool TypeRequiresRegistration(Type type)
		{
			if(!type.IsClass && !type.IsValueType) 
				return false;
			if (type.IsAbstract)
				return false;
			// Value types always have an implicit default constructor, so the constructor lookup
			// runs only for reference types.
			if(!type.IsValueType) 
				if(type.GetConstructor(BindingFlags.Public | BindingFlags.Instance, null, new Type[0], null) == null) 
					return false;
			return Marshal.IsTypeVisibleFromCom(type);
		}

		/// <summary>
		/// Filters GetExportedTypes, so only public types visible outside the assembly are
		/// considered, and the result keeps the order in which reflection returned them.
		/// </summary>
		public Type[] GetRegistrableTypesInAssembly(Assembly assembly) 
		{
			ArrayList types = new ArrayList();
			Type[] assemblyTypes = assembly.GetExportedTypes();
			foreach(Type t in assemblyTypes) 
			{
				if(TypeRequiresRegistration(t)) 
				{
					types.Add(t);
				}
			}

			Type[] registrableTypes = new Type[types.Count];
			types.CopyTo(registrableTypes);

			return registrableTypes;
		}


		/// <summary>
		/// Writes one type's COM registration under the classes root selected by allUsers and
		/// targetHive, then optionally runs the type's ComRegisterFunction method. Assembly name,
		/// version, runtime version and code base are read once here and handed down, so
		/// RegisterManagedType needs no further reflection on the assembly.
		/// </summary>
		public void RegisterType(Type t,
			bool	createVersionKey,
			bool	allUsers,
			ADXTargetRegistryHive targetHive,
			bool	callRegMethod)
		{
			ADXRegistryKey rootKey = null;

			// Retrieve all the information we need from the type.
			Assembly assembly = t.Assembly;
			string strAsmName  = assembly.FullName;
			string strAsmVersion = assembly.GetName().Version.ToString();
			string strRuntimeVersion = assembly.ImageRuntimeVersion;
			string strAsmCodeBase = assembly.CodeBase;

			try
			{
				// Open HKCR or HKCU/Software/Classes for class registration.
				if(allUsers)
				{
					// allUsers selects the machine classes root in the requested bitness; the else
					// branch opens Software\Classes under the current user, writable, in that same
					// view.
					switch (targetHive)
					{
						case ADXTargetRegistryHive.trh32Bits:
							rootKey = ADXRegistry.ClassesRoot32;
							break;
						case ADXTargetRegistryHive.trh64Bits:
							rootKey = ADXRegistry.ClassesRoot64;
							break;
					}
				}
				else
				{
					switch (targetHive)
					{
						case ADXTargetRegistryHive.trh32Bits:
							rootKey = ADXRegistry.CurrentUser32.OpenSubKey("Software\\Classes", true);
							break;
						case ADXTargetRegistryHive.trh64Bits:
							rootKey = ADXRegistry.CurrentUser64.OpenSubKey("Software\\Classes", true);
							break;
					}
				}
				// A hive value outside the two handled cases, or a failed open, leaves rootKey
				// null; a non-zero last Win32 error then gives a Win32Exception, otherwise a
				// generic ApplicationException.
				if(rootKey == null) 
				{
					int nErrorCode = Marshal.GetLastWin32Error();
					if(nErrorCode != 0) 
						throw new System.ComponentModel.Win32Exception("RegisterType failed with ErrorCode = " + Marshal.GetLastWin32Error().ToString() + ".");
					else 
						throw new System.ApplicationException("RegisterType failed: Unknown exception.");
				}
				// Class keys are written before the user method runs, so a ComRegisterFunction
				// method can add its own values under the CLSID key path it receives.
				RegisterManagedType(rootKey, t, 
					strAsmName,
					strAsmVersion, 
					strAsmCodeBase, 
					strRuntimeVersion, 
					targetHive, createVersionKey);

				// Check whether a user defined register function was specified, and call it if so.
				// This is required since RegAsm.exe will not process the ComRegisterFunctionAttribute
				//  attribute when the /regfile switch is used.  This is for compatibility with
				//  Visual Basic 6.0. 
				if(callRegMethod) 
					CallUserDefinedRegistrationMethod(rootKey, t, true, targetHive);
			}
			finally
			{
				// The root key is disposed on every path, including when registration or the user
				// method throws.
				if (rootKey != null)
					rootKey.Dispose();
			}
		}

		/// <summary>
		/// Uses the same root-key choice as RegisterType, but runs the ComUnregisterFunction method
		/// before the keys are deleted, so that method can still read its CLSID key.
		/// </summary>
		public void UnregisterType(Type t,
			bool	allUsers,
			ADXTargetRegistryHive targetHive,
			bool	callUnregMethod,
			bool	removeProgID)
		{
			ADXRegistryKey rootKey = null;

			// Retrieve all the information we need from the type.
			Assembly assembly = t.Assembly;
			string strAsmVersion = assembly.GetName().Version.ToString();

			try
			{
				// Open HKCR or HKCU/Software/Classes for class registration.
				if(allUsers)
				{
					switch (targetHive)
					{
						case ADXTargetRegistryHive.trh32Bits:
							rootKey = ADXRegistry.ClassesRoot32;
							break;
						case ADXTargetRegistryHive.trh64Bits:
							rootKey = ADXRegistry.ClassesRoot64;
							break;
					}
				}
				else
				{
					switch (targetHive)
					{
						case ADXTargetRegistryHive.trh32Bits:
							rootKey = ADXRegistry.CurrentUser32.OpenSubKey("Software\\Classes", true);
							break;
						case ADXTargetRegistryHive.trh64Bits:
							rootKey = ADXRegistry.CurrentUser64.OpenSubKey("Software\\Classes", true);
							break;
					}
				}
				if(rootKey == null) 
				{
					int nErrorCode = Marshal.GetLastWin32Error();
					if(nErrorCode != 0) 
						throw new System.ComponentModel.Win32Exception("RegisterType failed with ErrorCode = " + Marshal.GetLastWin32Error().ToString() + ".");
					else 
						throw new System.ApplicationException("RegisterType failed: Unknown exception.");
				}
				// Check whether a user defined unregister function was specified, and call it if so.
				// This is required since RegAsm.exe will not process the ComUnregisterFunctionAttribute
				//  attribute when the /regfile switch is used.  This is for compatibility with
				//  Visual Basic 6.0. 
				if(callUnregMethod) 
					CallUserDefinedRegistrationMethod(rootKey, t, false, targetHive);

				UnregisterManagedType(rootKey, t, strAsmVersion, targetHive, removeProgID);
			}
			finally
			{
				if (rootKey != null)
					rootKey.Dispose();
			}
		}

		/// <summary>
		/// Walks from the type up its base chain looking at public and non-public, static and
		/// instance methods for ComRegisterFunction or ComUnregisterFunction, and invokes the one
		/// found. The method must be static, return void and take a single string or Type; the
		/// string form receives the CLSID key path under rootKey, the Type form receives the type
		/// itself.
		/// </summary>
		private void CallUserDefinedRegistrationMethod(ADXRegistryKey rootKey, Type type, bool bRegister, ADXTargetRegistryHive targetHive)
		{
			// Get the methods of the type and see if any of them are marked with our 
			//  ComRegisterFunction or ComUnregisterFunction attribute.
			bool bFound = false;
			Type attributeType = null;

			if(bRegister)
				attributeType = typeof(ComRegisterFunctionAttribute);
			else
				attributeType = typeof(ComUnregisterFunctionAttribute);

			// bFound ends the walk up the hierarchy after the first class level that supplied a
			// method, so a marked method on a further base class is never called.
			for(Type baseType = type; !bFound && baseType != null; baseType = baseType.BaseType) 
			{
				BindingFlags flags = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
				MethodInfo[] methods = baseType.GetMethods(flags);
				foreach(MethodInfo curMethod in methods )
				{
					object[] registerAttributes = curMethod.GetCustomAttributes(attributeType, true);

					if(registerAttributes.Length != 0) 
					{
						// Found mark method - call it!

						// Check for the register/unregister functions being instance methods.
						// The register/unregister functions need to be static methods since
						//  clients usually don't have to create a new instance.
						if(!curMethod.IsStatic) 
						{
							if(bRegister)
								throw new System.InvalidOperationException("Invalid operation (non static ComRegisterFunction).");
							else
								throw new System.InvalidOperationException("Invalid operation (non static ComUnregisterFunction).");
						}

						// Check for the register/unregister functions have the right signature.
						ParameterInfo[] parameters = curMethod.GetParameters();
						if(curMethod.ReturnType != typeof(void) || parameters == null || 
							parameters.Length != 1 || (parameters[0].ParameterType != typeof(string) && parameters[0].ParameterType != typeof(Type))) 
						{				
							if(bRegister)
								throw new System.InvalidOperationException("Invalid operation (invalid ComRegisterFunction signature).");
							else
								throw new System.InvalidOperationException("Invalid operation (invalid ComUnregisterFunction signature).");
						}

						// Only allow a single register/unregister function.
						if(bFound) 
						{ 
							// Reached for a second marked method on the same class level; bFound
							// is set only after the first method has been invoked, so the first
							// one has already run when this throws.
							if(bRegister)
								throw new System.InvalidOperationException("Invalid operation (multiple ComRegisterFunctions).");
							else
								throw new System.InvalidOperationException("Invalid operation (multiple ComUnregisterFunctions).");
						}

						// Found a register/unregister function - build up the regkey path to pass into the register/unregister function.
						Object[] args = new Object[1];

						// Example: a type whose GUID is 0a1b2c3d-0000-0000-0000-00000000000e
						// receives rootKey.Name followed by
						// \CLSID\{0A1B2C3D-0000-0000-0000-00000000000E}, upper-cased with the
						// invariant culture to match the key RegisterManagedType wrote.
						if(parameters[0].ParameterType == typeof(string)) 
						{
							Guid guid = Marshal.GenerateGuidForType(type);
							args[0] = rootKey.Name + "\\CLSID\\{" + guid.ToString().ToUpper(CultureInfo.InvariantCulture) + "}";
						}
						else
							args[0] = type;

						// Invoked with a null target because the method is static; an exception
						// thrown inside it arrives wrapped in TargetInvocationException and aborts
						// the registration call.
						curMethod.Invoke(null, args);
						// Found mark method - call it! (END)

						bFound = true;
					}
				}
			}
		}

		/// <summary>
		/// Creates Component Categories\{category GUID} under the root and sets its value "0" to
		/// the category description; each CreateSubKey result is null-checked, so a key that cannot
		/// be created silently skips the rest.
		/// </summary>
		private void EnsureManagedCategoryExists(ADXRegistryKey rootKey)
		{
			using(ADXRegistryKey category = rootKey.CreateSubKey(strComponentCategorySubKey))
			{
				if (category != null)
				{
					using(ADXRegistryKey key = category.CreateSubKey(strManagedCategoryGuid))
					{
						if(key != null) 
							key.SetValue("0", strManagedCategoryDescription);
					}
				}
			}
		}

		/// <summary>
		/// Writes the managed-class layout: ProgID default and ProgID\CLSID, then CLSID\{GUID} with
		/// InprocServer32 values, an optional version subkey, a ProgId back-reference and the
		/// managed entry under Implemented Categories. Each CreateSubKey result is null-checked, so
		/// a key that cannot be created drops its whole subtree without an exception.
		/// </summary>
		private void RegisterManagedType(ADXRegistryKey rootKey, Type type,
			string strAsmName, string strAsmVersion, 
			string strAsmCodeBase, string strRuntimeVersion, 
			ADXTargetRegistryHive targetHive, 
			bool	createVersionKey) 
		{
			string keyDefaultValue = strDocStringPrefix + type.FullName;
			Guid guid = Marshal.GenerateGuidForType(type);
			// Braced upper-case GUID text, for example {0A1B2C3D-0000-0000-0000-00000000000E}; the
			// same string names the CLSID key and is written as the ProgID's CLSID value, so both
			// sides match exactly.
			string guidString = "{" + guid.ToString().ToUpper(CultureInfo.InvariantCulture) + "}";
			// GenerateProgIdForType yields the ProgId attribute value or, without one, the full
			// type name; an empty result means no ProgID keys are written or removed.
			string strProgId = Marshal.GenerateProgIdForType(type);

			if(strProgId != string.Empty)
			{
				using(ADXRegistryKey progIdKey = rootKey.CreateSubKey(strProgId))
				{
					if (progIdKey != null)
					{
						progIdKey.SetValue("", keyDefaultValue);
						using(ADXRegistryKey pidClsIdKey = progIdKey.CreateSubKey("CLSID")) 
						{	
							if(pidClsIdKey != null)
								pidClsIdKey.SetValue("", guidString);
						}
					}
				}
			}
		
			using(ADXRegistryKey clsidKey = rootKey.CreateSubKey("CLSID")) 
			{	
				if (clsidKey != null)
				{
					using(ADXRegistryKey clsidClsIdKey = clsidKey.CreateSubKey(guidString))
					{	
						if(clsidClsIdKey != null)
						{
							clsidClsIdKey.SetValue("", keyDefaultValue);

							using(ADXRegistryKey inprocServerKey = clsidClsIdKey.CreateSubKey("InprocServer32")) 
							{
								if (inprocServerKey != null)
								{
									string strMscoree = strMsCorEEFileName;
									inprocServerKey.SetValue("", strMscoree);
									inprocServerKey.SetValue("ThreadingModel", strManagedTypeThreadingModel);
									inprocServerKey.SetValue("Class", type.FullName);
									inprocServerKey.SetValue("Assembly", strAsmName);
									inprocServerKey.SetValue("RuntimeVersion", strRuntimeVersion);
									// CodeBase is written only when the assembly reports one; the
									// shim can still find a strong-named assembly through the
									// Assembly value.
									if(strAsmCodeBase != null)
										inprocServerKey.SetValue("CodeBase", strAsmCodeBase);

									// If requested, create the extra sub key with the version information.
									if(createVersionKey)
									{
										using(ADXRegistryKey versionKey = inprocServerKey.CreateSubKey(strAsmVersion)) 
										{
											if (versionKey != null)
											{
												versionKey.SetValue("Class", type.FullName);
												versionKey.SetValue("Assembly", strAsmName);
												versionKey.SetValue("RuntimeVersion", strRuntimeVersion);
												if(strAsmCodeBase != null)
													versionKey.SetValue("CodeBase", strAsmCodeBase);
											}
										}
									}

									// Create the ProgId sub key.
									if(strProgId != string.Empty)
									{
										using(ADXRegistryKey progIdKey = clsidClsIdKey.CreateSubKey("ProgId")) 
										{
											if (progIdKey != null)
												progIdKey.SetValue("", strProgId);
										}
									}

									// Create the Implemented Categories key and ensures the .NET Category is correctly registered.
									using(ADXRegistryKey categoriesKey = clsidClsIdKey.CreateSubKey("Implemented Categories")) 
									{
										if (categoriesKey != null)
										{
											using(ADXRegistryKey categoryKey = categoriesKey.CreateSubKey(strManagedCategoryGuid)) 
											{
												// The shared category description is refreshed only
												// after the class's own Implemented Categories entry
												// was created.
												if(categoryKey != null) 
													EnsureManagedCategoryExists(rootKey);
											}
										}
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Removes CLSID\{GUID} and, when removeProgID is set, the ProgID key; each key is first
		/// probed with a read-only open so DeleteSubKey is called only for keys that are present.
		/// </summary>
		private void UnregisterManagedType(ADXRegistryKey rootKey, Type type, 
			string strAsmVersion, 
			ADXTargetRegistryHive targetHive,
			bool removeProgID)
		{
			// Remove the class entries.
			Guid guid = Marshal.GenerateGuidForType(type);
			string classKeyName = "{" + guid.ToString().ToUpper() + "}";
			string strProgId = Marshal.GenerateProgIdForType(type);

			using(ADXRegistryKey classkeySubKey = rootKey.OpenSubKey("CLSID", true)) 
			{
				if(classkeySubKey != null) 
				{
					bool hasSubKey = false;
					using(ADXRegistryKey subKey = classkeySubKey.OpenSubKey(classKeyName, false))
					{
						if (subKey != null)
							hasSubKey = true;
					}
					if(hasSubKey) 
						classkeySubKey.DeleteSubKey(classKeyName, true);
				}
			}

			// Delete the ProgId is requested to do so
			if(strProgId != string.Empty)
			{
				if(removeProgID)
				{
					bool hasSubKey = false;
					using(ADXRegistryKey subKey = rootKey.OpenSubKey(strProgId, false))
					{
						if (subKey != null)
							hasSubKey = true;
					}
					if(hasSubKey) 
						rootKey.DeleteSubKey(strProgId, true);
				}
			}
		}

		/// <summary>
		/// Install the ADX Broker components
		/// </summary>
		/// <param name="brokerGuid"></param>
		/// <param name="appName"></param>
		/// <param name="appDir"></param>
		public static void RegisterBrokerApp(string brokerGuid, string appName, string appDir)
		{
			// Writes AppName, AppPath and Policy under ElevationPolicy\{brokerGuid} in the local
			// machine hive, first in the view chosen from this process's bitness and, on a
			// WOW64-capable system, again after SwapPlatform. Every exception is swallowed, so the
			// caller cannot tell whether either write happened.
			ADXRegistryKey key = null;
			try
			{
				bool bWow6432 = true;
				bool bSwapPlatform = false;

				// bWow6432 ends up true on a 32-bit system or for a 32-bit process on a 64-bit one
				// and false for a 64-bit process, which picks LocalMachine32 or LocalMachine64 as
				// the first view.
				bSwapPlatform = CheckSystemWow64Support(ref bWow6432);
				if (bWow6432)
				{
					key = ADXRegistry.LocalMachine32;
				}
				else
				{
					key = ADXRegistry.LocalMachine64;
				}


				bool bDone = false;

				// The body runs once, and a second time only when bSwapPlatform is true: the first
				// pass sets bDone and swaps the view, the second finds bDone set, clears it, and
				// the loop exits.
				do
				{
					using (
						ADXRegistryKey brokerKey =
							key.OpenSubKey(
								@"SOFTWARE\Microsoft\Internet Explorer\Low Rights\ElevationPolicy",
								true))
					{
						if (brokerKey != null)
						{
							using (ADXRegistryKey elevPolKey = brokerKey.CreateSubKey(brokerGuid))
							{
								if (elevPolKey != null)
								{
									elevPolKey.SetValue("AppName", appName);
									elevPolKey.SetValue("AppPath", appDir);
									elevPolKey.SetValue("Policy", 3);
								}
							}
						}
					}

					if (bSwapPlatform && !bDone)
					{
						bDone = true;
						if (key != null) key.SwapPlatform();
					}
					else
						bDone = false;
				} while (bDone);
			}
			catch (Exception)
			{
				// We don't care about any exceptions, because it's meaningless for a standalone component on a user's machine
			}
			finally
			{
				if (key != null)
					key.Dispose();
			}
		}

		/// <summary>
		/// uninstall ADX Broker
		/// </summary>
		/// <param name="brokerGuid"></param>
		public static void UnregisterBrokerApp(string brokerGuid)
		{
			// Deletes ElevationPolicy\{brokerGuid} in one or both registry views using the same
			// two-pass loop as RegisterBrokerApp, swallowing every exception in the same way.
			ADXRegistryKey key = null;
			try
			{
				bool bWow6432 = true;
				bool bSwapPlatform = false;

				bSwapPlatform = CheckSystemWow64Support(ref bWow6432);
				if (bWow6432)
				{
					key = ADXRegistry.LocalMachine32;
				}
				else
				{
					key = ADXRegistry.LocalMachine64;
				}

				bool bDone = false;

				do
				{
					using (
						ADXRegistryKey brokerKey =
							key.OpenSubKey(
								@"SOFTWARE\Microsoft\Internet Explorer\Low Rights\ElevationPolicy",
								true))
					{
						if (brokerKey != null)
						{
							brokerKey.DeleteSubKey(brokerGuid, false);
						}
					}

					if (bSwapPlatform && !bDone)
					{
						bDone = true;
						if (key != null) key.SwapPlatform();
					}
					else
						bDone = false;
				}
				while (bDone);
			}
			catch (Exception)
			{
				// We don't care about any exceptions, because it's meaningless for a standalone component on a user's machine
			}
			finally
			{
				if (key != null)
					key.Dispose();
			}
		}

		/// <summary>
		/// Case-insensitive equality under ADXCultureInfo; per String.Compare two nulls compare
		/// equal, while null against any non-null string does not.
		/// </summary>
		public static Boolean CompareADXStrings(string str1, string str2)
		{
			if (String.Compare(str1, str2, true, ADXCultureInfo) == 0)
				return true;
			else
				return false;
		}

		/// <summary>
		/// Case-sensitive form of CompareADXStrings, otherwise identical.
		/// </summary>
		public static Boolean CompareSensitiveADXStrings(string str1, string str2)
		{
			if (String.Compare(str1, str2, false, ADXCultureInfo) == 0)
				return true;
			else
				return false;
		}

		public static Boolean CompareADXStrings(string str1, string str2, bool ignorCase)
		{
			if (String.Compare(str1, str2, ignorCase, ADXCultureInfo) == 0)
				return true;
			else
				return false;
		}

		/// <summary>
		/// Case-insensitive search through ADXCultureInfo's CompareInfo, returning -1 when str is
		/// absent; callers test the result with &gt; -1 or &gt;= 0.
		/// </summary>
		public static int IndexOfADXString(string source, string str)
		{
			return ADXCultureInfo.CompareInfo.IndexOf(source, str, CompareOptions.IgnoreCase);
		}

		/// <summary>
		/// Starts the search at startIndex; the overload below takes the same values with the index
		/// last.
		/// </summary>
		public static int IndexOfADXString(string source, int startIndex, string str)
		{
			return ADXCultureInfo.CompareInfo.IndexOf(source, str, startIndex, CompareOptions.IgnoreCase);
		}
        
		public static int IndexOfADXString(string source, string str, int startPos)
		{
			return ADXCultureInfo.CompareInfo.IndexOf(source, str, startPos, CompareOptions.IgnoreCase);
		}

		/// <summary>
		/// Casing here follows ADXCultureInfo, so assigning that field changes the result of every
		/// case helper in this class.
		/// </summary>
		public static string ToUpperADXString(string source)
		{
			return source.ToUpper(ADXCultureInfo);
		}

		public static char ToUpperADXChar(char ch)
		{
			return Char.ToUpper(ch, ADXCultureInfo); 
		}

		public static string ToLowerADXString(string source)
		{
			return source.ToLower(ADXCultureInfo);
		}

		public static char ToLowerADXChar(char ch)
		{
			return Char.ToLower(ch, ADXCultureInfo); 
		}

		/// <summary>
		/// True for OS version 5.1 or later: 5.1 and 6.0 pass, 5.0 fails, and any major version
		/// above 6 passes the first test.
		/// </summary>
		public static bool IsXPAndAbove()
		{
			if (Environment.OSVersion.Version.Major >= 6 ||
				(Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor >= 1))

				return true;
			else
				return false;
		}

		/// <summary>
		/// Returns whether the system has a WOW64 directory; x86Process is reset to true and
		/// overwritten with IsWow64Process's answer only on such systems, so on a 32-bit system or
		/// before version 5.1 it stays true.
		/// </summary>
		public static bool CheckSystemWow64Support(ref bool x86Process)
		{
			bool wow = false;
			x86Process = true;

			if (Environment.OSVersion.Version.Major >= 6 ||
				(Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor >= 1))
			{
				System.Text.StringBuilder sb = new StringBuilder(256);
				// A non-zero return from GetSystemWow64Directory is taken as proof that the system
				// runs 32-bit code on a 64-bit OS.
				wow = WinAPI.GetSystemWow64Directory(sb, (uint)sb.Capacity) != 0;
				if (wow)
				{
					WinAPI.IsWow64Process(WinAPI.GetCurrentProcess(), ref x86Process);
				}
			}
			return wow;
		}

		/// <summary>
		/// Repoints an existing InprocServer32 key at a loader DLL beside the assembly: it looks
		/// for the common loader named for the key's hive, then for one suffixed with the assembly
		/// name, and returns false with nothing changed when neither exists. On success it rewrites
		/// the default and Assembly values, removes the version subkey and sets the parent's
		/// default and optional ObjectType.
		/// </summary>
		public static bool SetInprocServer(ADXRegistryKey key, Type t, string defaultValue, string objectTypeValue, bool x86Process)
		{
			bool retValue = false;
			using (ADXRegistryKey inprocServerKey = key.OpenSubKey("InprocServer32", true))
			{
				if (inprocServerKey != null)
				{
					string adxloaderPath;

					object val = string.Empty;
					string codebase = string.Empty;
					// A CodeBase already recorded in the registry wins; the assembly's own
					// CodeBase is used only when that value reads back empty.
					inprocServerKey.GetValue("CodeBase", ref val);
					codebase = (string)val;

					if (codebase == string.Empty)
						codebase = t.Assembly.CodeBase;

					Uri u = new Uri(codebase);
					codebase = System.IO.Path.GetDirectoryName(u.LocalPath);

					if (key.TargetRegistryHive == ADXTargetRegistryHive.trh64Bits)
					{
						adxloaderPath = System.IO.Path.Combine(codebase, "adxloader64.dll");
					}
					else
					{
						adxloaderPath = System.IO.Path.Combine(codebase, "adxloader.dll");
					}

					retValue = 
						File.Exists(adxloaderPath);

					if (!retValue)
					{
						if (key.TargetRegistryHive == ADXTargetRegistryHive.trh64Bits)
						{
							// Example: an assembly named MyAddin in the 64-bit hive makes this
							// look for adxloader64.MyAddin.dll.
							adxloaderPath = System.IO.Path.Combine(
								codebase, "adxloader64." + t.Assembly.GetName().Name + ".dll");
						}
						else
						{
							adxloaderPath = System.IO.Path.Combine(
								codebase, "adxloader." + t.Assembly.GetName().Name + ".dll");
						}

						retValue = File.Exists(adxloaderPath);
					}

					if (retValue)
					{
						inprocServerKey.SetValue(string.Empty, adxloaderPath);
						string publicTokenHex = string.Empty;
						// The token becomes upper-case hex pairs, so bytes 0x0A and 0xFF give
						// 0AFF; an unsigned assembly yields an empty token and the Assembly value
						// is then the bare simple name.
						byte[] bt = t.Assembly.GetName().GetPublicKeyToken();
						if (bt != null)
						{
							for (int i = 0; i < bt.GetLength(0); i++)
							{
								publicTokenHex += string.Format("{0:X2}", bt[i]);
							}
						}
						if (publicTokenHex != string.Empty)
						{
							inprocServerKey.SetValue("Assembly", t.Assembly.GetName().Name + ", PublicKeyToken=" + publicTokenHex);
						}
						else
						{
							inprocServerKey.SetValue("Assembly", t.Assembly.GetName().Name);
						}
						inprocServerKey.DeleteSubKey(t.Assembly.GetName().Version.ToString(4), false);

						key.SetValue(string.Empty, defaultValue);
						if (objectTypeValue != null && objectTypeValue != string.Empty)
						{
							key.SetValue("ObjectType", objectTypeValue);
						}
					}
				}
			}
			return retValue;
		}

		/// <summary>
		/// Checks whether the current main module's name contains any of the four tool names,
		/// case-insensitively; a module named devenv.exe, for example, matches DEVENV.
		/// </summary>
		public static bool IsDTEProcess()
		{
			Process proc = Process.GetCurrentProcess();
			ProcessModule mainModule = proc.MainModule;
			// We should not require additional permissions to read the process properties
			return mainModule != null && ((IndexOfADXString(mainModule.ModuleName, "DEVENV") > -1) || (IndexOfADXString(mainModule.ModuleName, "MSBUILD") > -1) ||  
				(IndexOfADXString(mainModule.ModuleName, "VCSEXPRESS") > -1) || (IndexOfADXString(mainModule.ModuleName, "VBEXPRESS") > -1));
		}

		/// <summary>
		/// Loads the named byte array from the resource set and writes it to fileName, replacing
		/// any existing file; a resource that is not a byte array makes the cast throw before the
		/// file is created.
		/// </summary>
		public static void ExtractResource(Assembly assembly, string resource, string name, string fileName)
		{
			FileStream stream = null;
			ResourceManager manager = new System.Resources.ResourceManager(resource, assembly);
			byte[] bytes = (byte[])manager.GetObject(name);
			try
			{
				stream = new FileStream(fileName, FileMode.Create);
				stream.Write(bytes, 0, bytes.Length);
			}
			finally
			{
				if (stream != null)
					stream.Close();
			}
		}

		/// <summary>
		/// Writes each string on its own line in the system default ANSI encoding, truncating any
		/// existing file; closing the writer also closes the stream, and the separate sw.Close
		/// covers the case where the writer was never created.
		/// </summary>
		public static void WriteStrings(string fileName, string[] strings)
		{
			StreamWriter writer = null;
			FileStream sw = null;

			try 
			{
				sw = new FileStream(fileName, FileMode.Create, FileAccess.Write);
				writer = new StreamWriter(sw, Encoding.Default);
				for (int i = 0;i < strings.Length;i++)
					writer.WriteLine(strings[i]);
			}
			finally
			{
				if (writer != null)
					writer.Close();
				if (sw != null) 
					sw.Close();
			}
		}

		/// <summary>
		/// Same pattern as WriteStrings, but writes text exactly as given with no trailing newline.
		/// </summary>
		public static void SaveItem(string fileName, string text)
		{
			FileStream sw = null;
			StreamWriter writer = null;
			try 
			{
				sw = new FileStream(fileName, FileMode.Create, FileAccess.Write);
				writer = new StreamWriter(sw, Encoding.Default);
				writer.Write(text);
			}
			finally
			{
				if (writer != null)
					writer.Close();
				if (sw != null) 
					sw.Close();
			}
		}

		/// <summary>
		/// Caller-chosen encoding; whether a byte-order mark starts the file depends on the
		/// preamble of that Encoding instance.
		/// </summary>
		public static void SaveItem(string fileName, string text, Encoding encoding)
		{
			FileStream sw = null;
			StreamWriter writer = null;
			try 
			{
				sw = new FileStream(fileName, FileMode.Create, FileAccess.Write);
				writer = new StreamWriter(sw, encoding);
				writer.Write(text);
			}
			finally
			{
				if (writer != null)
					writer.Close();
				if (sw != null) 
					sw.Close();
			}
		}

		/// <summary>
		/// Overwrites fileName with the given bytes; a null array throws once the file has already
		/// been created.
		/// </summary>
		public static void SaveDataItem(string fileName, byte[] data)
		{
			FileStream fs = null;
			try 
			{
				fs = new FileStream(fileName, FileMode.Create, FileAccess.Write);
				fs.Write(data, 0, data.Length);
			}
			finally
			{
				if (fs != null)
					fs.Close();
			}
		}

		/// <summary>
		/// Generates a 1024-bit RSA signature key pair and writes its CSP blob, private part
		/// included, to snkFullPath. If that throws and snPath exists, the tool at snPath runs
		/// hidden with -k and the quoted path, and a non-zero exit code becomes a Win32Exception;
		/// if the tool is absent the first exception is rethrown.
		/// </summary>
		public static void CreateSNKFile(string snPath, string snkFullPath)
		{
			try 
			{
				CspParameters cp = new CspParameters();
				cp.KeyNumber = (int)KeyNumber.Signature;
				RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024, cp);
				// A freshly generated key is not public-only, so the argument is true and the blob
				// carries the private parameters that a key file needs.
				byte[] publicKeyPrivate = rsa.ExportCspBlob(!rsa.PublicOnly);

				using (FileStream fs = new FileStream(snkFullPath, FileMode.Create, FileAccess.Write))
					fs.Write(publicKeyPrivate, 0, publicKeyPrivate.Length);
			}
			catch 
			{
				if (File.Exists(snPath))
				{
					Process proc = null;
					try
					{
						proc = new Process();
						proc.StartInfo.FileName = snPath;
						proc.StartInfo.Arguments = String.Concat("-k \"", snkFullPath, "\"");
						proc.StartInfo.UseShellExecute = true;
						proc.StartInfo.RedirectStandardOutput = false;
						proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
						proc.Start();
						proc.WaitForExit();
						if (proc.ExitCode != 0) 
						{
							throw new System.ComponentModel.Win32Exception(proc.ExitCode);
						}
					}
					finally
					{
						if (proc != null)
						{
							proc.Close();
							proc.Dispose();
						}
					}
				}
				else
					throw;
			}
		}

		private static string BuildFullPIAPath(string fullName)
		{
			string fullPath = string.Empty;

			// Remove the whitespaces
			fullName = fullName.Replace(" ", string.Empty);
			string[] names = fullName.Split(new char[] {','});
			fullPath = Path.GetFullPath(
				Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.System), 
				@"..\assembly\GAC")
				);
			fullPath = Path.Combine(fullPath, names[0]);

			string path = fullPath;
			fullPath = Path.Combine(path, 
				names[1].Split(new char[] {'='})[1] + "__" + names[3].Split(new char[] {'='})[1]);

			fullPath = Path.Combine(fullPath, names[0] + ".dll");

			return fullPath;
		}

		private static string GetDisplayName(string fullName)
		{
			// Remove the whitespaces
			fullName = fullName.Replace(" ", string.Empty);
			string[] names = fullName.Split(new char[] {','});

			return names[0];
		}
		
		/// <summary>
		/// Fills project\Interops with interop assemblies and returns their paths. Version-neutral
		/// mode copies whichever interopList files exist in the redistributables folder. Otherwise
		/// each type-library id takes the last entry FindInterops returns: a named assembly is
		/// copied from the GAC, and an unnamed one is imported from its tlb, signed with snkFile
		/// when sigh is set. interopIDs, interopNamespaces and interopList are indexed in parallel.
		/// </summary>
		public static ArrayList CreateInterops(
			string	newProjectLocation, 
			string	adxBinDir,
			string importerPath,
			bool	versionNeutral,
			string[] interopIDs, 
			string[] interopNamespaces,
			string[] interopList,
			string snkFile,
			bool sigh)
		{

			ArrayList list = new ArrayList();

			// The Interops folder is created if missing, and copies made below overwrite files
			// already in it.
			string interopDir = Path.Combine(newProjectLocation, "Interops");
			if (!Directory.Exists(interopDir)) 
				Directory.CreateDirectory(interopDir);

			if (versionNeutral)
			{
				string vnSource;
				string vnPath = Path.GetFullPath(Path.Combine(adxBinDir, @"..\Redistributables\Interop Assemblies"));

				for (int i = 0; i < interopList.Length; i++)
				{
					vnSource = Path.Combine(vnPath, interopList[i]);
					if (File.Exists(vnSource))
					{
						File.Copy(vnSource, Path.Combine(interopDir, interopList[i]), true);
						list.Add(Path.Combine(interopDir, interopList[i]));
						continue;
					}
				}
			}
			else
			{
				for (int i = 0; i < interopIDs.Length; i++)
				{
					string path = string.Empty;
					// The SortedList's last value is taken, so the entry with the highest sort key
					// is the one used for this id.
					SortedList arr = FindInterops(interopIDs[i], out path);
					if (arr.Count > 0)
					{
						PIAInfo pia = (PIAInfo) arr.GetValueList()[arr.Count - 1];

						if (!IsNullOrEmpty(pia.PiaFullName))
						{
							string fName = GetDisplayName(pia.PiaFullName);

							// Copy the pia
							string fPath = BuildFullPIAPath(pia.PiaFullName);
							string dllPath = Path.Combine(interopDir, Path.GetFileName(fPath));

							// Throws instead of falling back to the importer when a registered
							// assembly name has no file at the computed GAC location.
							if (!File.Exists(fPath))
								throw new System.ApplicationException("The '" + pia.PiaFullName + "' PIA is registered in the "
									+ "system registry but it doesn't exist in the GAC folder.");

							File.Copy(fPath, dllPath, true);
							list.Add(dllPath);
						}
						else
						{
							// Without sigh the importer runs unsigned; with sigh and no key file,
							// this library is skipped without error and nothing is added for it.
							if ((!sigh) || File.Exists(snkFile))
							{
								string dllPath = Path.Combine(interopDir, interopList[i]);
								// An output file already present is kept as is and, because
								// list.Add sits inside this branch, is not added to the returned
								// list.
								if (!File.Exists(dllPath))
								{
									// Call TlbImp
									Process proc = null;
									try
									{
										proc = new Process();
										proc.StartInfo.FileName = importerPath;

										if (sigh)
										{
											// Example arguments: /nologo /silent "C:\lib.tlb"
											// /keyfile:"C:\k.snk"
											// /out:"project\Interops\Interop.Lib.dll"
											// /namespace:Lib, with every path quoted so spaces
											// survive.
											proc.StartInfo.Arguments =
												"/nologo /silent \"" + pia.TlbFullPath +
												"\" /keyfile:\"" +
												snkFile +
												"\" /out:\"" +
												dllPath +
												"\" /namespace:" +
												interopNamespaces[i];
										}
										else
										{
											proc.StartInfo.Arguments =
												"/nologo /silent \"" + pia.TlbFullPath +
												"\" /out:\"" +
												dllPath +
												"\" /namespace:" +
												interopNamespaces[i];
										}

										proc.StartInfo.UseShellExecute = true;
										proc.StartInfo.RedirectStandardOutput = false;
										proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
										
										proc.Start();
										// Waits at most 300000 ms; on timeout the importer is
										// killed and the resulting exception aborts the whole
										// call, leaving earlier interops in place.
										if (!proc.WaitForExit(300000))
										{
											proc.Kill();
											throw new System.ApplicationException("The type library importer did not finish in five minutes (" + pia.TlbFullPath + ").");
										}
										// A non-zero importer exit code is turned into a
										// Win32Exception built from that code.
										if (proc.ExitCode != 0)
										{
											throw new System.ComponentModel.Win32Exception(proc.ExitCode);
										}

										list.Add(dllPath);
									}
									finally
									{
										if (proc != null)
										{
											proc.Close();
											proc.Dispose();
										}
									}
								}
							}
						}
					}
				}
			}
			
			return list;
		}

		/// <summary>
		/// Copies interop assemblies into project\Interops and returns the copied paths.
		/// officeIndex -1 takes files from the VersionNeutral folder; 0 to 4 pick a version folder,
		/// and each non-empty name is first loaded reflection-only so an installed copy wins over
		/// the bundled file. Names found in neither place are left out of the result without error.
		/// </summary>
		public static ArrayList CopyInterops(
			string newProjectLocation,
			string adxBinDir,
			int		officeIndex,
			string[] interopNames,
			string[] interopList)
		{

			ArrayList list = new ArrayList();
			string interopDir = Path.Combine(newProjectLocation, "Interops");

			if (!Directory.Exists(interopDir)) 
				Directory.CreateDirectory(interopDir);
			
			// VersionNeutral
			if (officeIndex == -1)
			{
				string vnSource;
				string vnPath = Path.GetFullPath(Path.Combine(adxBinDir, @"..\Redistributables\Interop Assemblies\VersionNeutral"));

				for (int i = 0; i < interopList.Length; i++)
				{
					vnSource = Path.Combine(vnPath, interopList[i]);
					if (File.Exists(vnSource))
					{
						File.Copy(vnSource, Path.Combine(interopDir, interopList[i]), true);
						list.Add(Path.Combine(interopDir, interopList[i]));

						continue;
					}
				}
			}
			else
			{
				string source;
				string officePath = Path.GetFullPath(Path.Combine(adxBinDir, @"..\Redistributables\Interop Assemblies"));
				// An officeIndex other than -1 and 0 to 4 matches no case and leaves officePath at
				// the parent redistributables folder, so bundled files are looked for there.
				switch(officeIndex)
				{
					case 0 : // Office 2002
						officePath = Path.Combine(officePath, "Office XP");
						break;
					case 1 : // Office 2003
						officePath = Path.Combine(officePath, "Office 2003");
						break;
					case 2 : // Office 2007
						officePath = Path.Combine(officePath, "Office 2007");
						break;
					case 3 : // Office 2010
						officePath = Path.Combine(officePath, "Office 2010");
						break;
					case 4 : // Office 2013
						officePath = Path.Combine(officePath, "Office 2013");
						break;
				}

				for (int i = 0; i < interopNames.Length; i++)
				{
					if (!IsNullOrEmpty(interopNames[i]))
					{
						Assembly assm = null;
						// check the GAC first
						try
						{
							// ReflectionOnlyLoad resolves the display name without running the
							// assembly's code; any failure, such as a name that is not installed,
							// falls through to the bundled copy.
							assm = System.Reflection.Assembly.ReflectionOnlyLoad(interopNames[i]);
						} 
						catch 
						{
						}
						if (assm != null)
						{
							File.Copy(assm.Location, Path.Combine(interopDir, interopList[i]), true);
							list.Add(Path.Combine(interopDir, interopList[i]));
						}
						else
						{
							source = Path.Combine(officePath, interopList[i]);
							if (File.Exists(source))
							{
								File.Copy(source, Path.Combine(interopDir, interopList[i]), true);
								list.Add(Path.Combine(interopDir, interopList[i]));
							}
						}
					}
				}
			}

			return list;
		}

		/// <summary>
		/// Reads a key pair file, hashes its public key into a strong-name token through the
		/// runtime and returns it as lower-case hex; bytes 0x0B and 0x7C give "0b7c". A missing
		/// file returns an empty string, a failed token call throws, and the native buffers and
		/// file are released in finally.
		/// </summary>
		public static string ExtractPublicKeyToken(string fileName)
		{
			string strPublicTokenHash = string.Empty;
			
			if (File.Exists(fileName))
			{
				StrongNameKeyPair keyPair;
				FileStream fStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
				if (fStream != null)
				{
					IntPtr publicKey = IntPtr.Zero;
					IntPtr strongToken = IntPtr.Zero;
					int tokenSize = 0;

					try
					{
						keyPair = new StrongNameKeyPair(fStream);
						publicKey = Marshal.AllocHGlobal(keyPair.PublicKey.Length);
						Marshal.Copy(keyPair.PublicKey, 0 , publicKey, keyPair.PublicKey.Length);
					
						if (!StrongNameTokenFromPublicKey(
							publicKey,
							keyPair.PublicKey.Length, 
							ref strongToken,
							ref tokenSize))
						{
							throw new System.ApplicationException("Public key token extracting error (ErrorCode: " + Marshal.GetLastWin32Error().ToString() + ").");
						}
						else
						{
							byte[] publicToken = new byte[tokenSize];
							Marshal.Copy(strongToken , publicToken, 0 , tokenSize);
							for (int i = 0; i < publicToken.Length; ++i)
							{
								if (publicToken[i] > 15)
									strPublicTokenHash += publicToken[i].ToString("x");
								else
									strPublicTokenHash += "0" + publicToken[i].ToString("x");
							}
						}
					}
					finally
					{
						if (publicKey != IntPtr.Zero)
							Marshal.FreeHGlobal(publicKey);
						if (strongToken != IntPtr.Zero)
							StrongNameFreeBuffer(strongToken);
						if (fStream != null)
							fStream.Close();
					}
				}
			}
			return strPublicTokenHash;
		}

		/// <summary>
		/// Clears all four flags, then reads the VS2008, VS2010, VS11 and VS12 values from the
		/// installed-products key, each flag true only when its value is 1. createKey decides
		/// whether the key is created when missing or only opened read-only; a missing value reads
		/// as 0.
		/// </summary>
		public static void GetProductTargetHost (bool createKey, ref bool vs2008, ref bool vs2010, ref bool vs11, ref bool vs12)
		{
			vs2008 = false;
			vs2010 = false;
			vs11 = false;
			vs12 = false;

			if (createKey)
			{
				// this is the first start of a DTE IDE
				using (ADXRegistry adxLm =
					   ADXRegistry.LocalMachine.CreateKey(@"SOFTWARE\ObroVik\InstalledProducts\ObroVik 7 for Microsoft Office and .NET\"))
				{
					if (adxLm.CurrentKey != null)
					{
						vs2008 = (int)adxLm.CurrentKey.GetValue("VS2008", 0) == 1;
						vs2010 = (int)adxLm.CurrentKey.GetValue("VS2010", 0) == 1;
						vs11 = (int)adxLm.CurrentKey.GetValue("VS11", 0) == 1;
						vs12 = (int)adxLm.CurrentKey.GetValue("VS12", 0) == 1;
					}
				}
			}
			else
			{
				// let's check the registry to see what features we need to add
				using (ADXRegistry adxLm =
					   ADXRegistry.LocalMachine.OpenKey(@"SOFTWARE\ObroVik\InstalledProducts\ObroVik 7 for Microsoft Office and .NET\", false))
				{
					if (adxLm.CurrentKey != null)
					{
						vs2008 = (int)adxLm.CurrentKey.GetValue("VS2008", 0) == 1;
						vs2010 = (int)adxLm.CurrentKey.GetValue("VS2010", 0) == 1;
						vs11 = (int)adxLm.CurrentKey.GetValue("VS11", 0) == 1;
						vs12 = (int)adxLm.CurrentKey.GetValue("VS12", 0) == 1;
					}
				}
			}
		}

		/// <summary>
		/// Under rootKey\Projects\projectType in the local machine hive, creates the
		/// template-directory key with a display name, SortPriority 700 and TemplatesDir.
		/// TemplatesDir is Templates\Items two levels above the folder of t's assembly, so
		/// C:\P\Bin\x.dll gives C:\Templates\Items.
		/// </summary>
		internal static void RegisterItemsTemplates(Type t, string rootKey, string projectType)
		{
			// Note: for debugging the template path registration, use Process Monitor utility

			// VS 11 uses: HKEY_LOCAL_MACHINE\Software\Microsoft\VisualStudio\11.0\Projects\2FBDD16D-B0B6-49E2-9BC2-D2AA13A5314B\AddItemTemplates\TemplateDirs\{f030ce9b-52ab-4546-a980-356d27ce522f}\/1
			// VS 10 uses: HKEY_LOCAL_MACHINE\Software\Microsoft\VisualStudio\10.0\Projects\82744AEE-4F28-41c2-8306-1A1B74F5C8D1\AddItemTemplates\TemplateDirs\{f030ce9b-52ab-4546-a980-356d27ce522f}\/1
			// VS 8 or VS 9 uses: HKEY_LOCAL_MACHINE\Software\Microsoft\VisualStudio\9.0\Projects\EFE4FA5A-1EA3-4055-95B4-F97AE5F521AB\AddItemTemplates\TemplateDirs\{f030ce9b-52ab-4546-a980-356d27ce522f}\/1

			using (ADXRegistry adxLM = ADXRegistry.LocalMachine.OpenKey(rootKey + "\\Projects\\" + projectType, true))
			{
				if (adxLM.CurrentKey != null)
				{
					using (ADXRegistry adxItems = ADXRegistry.CreateSubKey(adxLM, "AddItemTemplates\\TemplateDirs\\{f030ce9b-52ab-4546-a980-356d27ce522f}\\/1"))
					{
						if (adxItems.CurrentKey != null)
						{
							adxItems.CurrentKey.SetValue(string.Empty, "ObroVik Items");
							adxItems.CurrentKey.SetValue("SortPriority", 700);
							Uri u = new Uri(t.Assembly.CodeBase);
							string itemTemplatePath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(u.LocalPath), @"..\..\Templates\Items"));
							adxItems.CurrentKey.SetValue("TemplatesDir", itemTemplatePath);
						}
					}
				}
			}
		}

		// Use this function in the new directive installer only
		// Don't use it in the new project wizard
		internal static void UnregisterItemsTemplates(string rootKey, string projectType)
		{
			// Removes the whole {guid} tree that RegisterItemsTemplates creates under
			// TemplateDirs; a missing tree or any delete error is swallowed.
			using (ADXRegistry adxLM = ADXRegistry.LocalMachine.OpenKey(rootKey + "\\Projects\\" + projectType, true))
			{
				if (adxLM.CurrentKey != null)
				{
					using (ADXRegistry adxItems = ADXRegistry.OpenSubKey(adxLM, "AddItemTemplates\\TemplateDirs", true))
					{
						if (adxItems.CurrentKey != null)
						{
							try
							{
								adxItems.CurrentKey.DeleteSubKeyTree("{f030ce9b-52ab-4546-a980-356d27ce522f}");
							}
							catch
							{
							}
						}
					}
				}
			}
		}

		// Use this function in the new directive installer only
		// Don't use it in the new project wizard
		internal static string GetInstalledVSVersions()
		{
			// Builds a semicolon-separated list of the version keys 7.1 through 12.0, in that
			// ascending order, whose InstallDir value is non-empty; with only 9.0 and 11.0 present
			// it returns "9.0;11.0". Each probe has its own try, so one failing key does not stop
			// the others.
			string vsVersions = string.Empty;

			try
			{
				using (ADXRegistry adxVS_9_0 = ADXRegistry.LocalMachine.OpenKey(@"Software\Microsoft\VisualStudio\7.1", false))
				{
					if (adxVS_9_0.CurrentKey != null)
					{
						// InstallDir
						string installDir = (string)adxVS_9_0.CurrentKey.GetValue("InstallDir", "");
						if (installDir != string.Empty)
						{
							if (vsVersions != string.Empty)
								vsVersions += ";";
							vsVersions += "7.1";
						}
					}
				}
			}
			catch {}

			try
			{
				using (ADXRegistry adxVS_9_0 = ADXRegistry.LocalMachine.OpenKey(@"Software\Microsoft\VisualStudio\8.0", false))
				{
					if (adxVS_9_0.CurrentKey != null)
					{
						// InstallDir
						string installDir = (string)adxVS_9_0.CurrentKey.GetValue("InstallDir", "");
						if (installDir != string.Empty)
						{
							if (vsVersions != string.Empty)
								vsVersions += ";";
							vsVersions += "8.0";
						}
					}
				}
			}
			catch {}

			try
			{
				using (ADXRegistry adxVS_9_0 = ADXRegistry.LocalMachine.OpenKey(@"Software\Microsoft\VisualStudio\9.0", false))
				{
					if (adxVS_9_0.CurrentKey != null)
					{
						// InstallDir
						string installDir = (string)adxVS_9_0.CurrentKey.GetValue("InstallDir", "");
						if (installDir != string.Empty)
						{
							if (vsVersions != string.Empty)
								vsVersions += ";";
							vsVersions += "9.0";
						}
					}
				}
			}
			catch {}

			try
			{
				using (ADXRegistry adxVS_10_0 = ADXRegistry.LocalMachine.OpenKey(@"Software\Microsoft\VisualStudio\10.0", false))
				{
					if (adxVS_10_0.CurrentKey != null)
					{
						// InstallDir
						string installDir = (string)adxVS_10_0.CurrentKey.GetValue("InstallDir", "");
						if (installDir != string.Empty)
						{
							if (vsVersions != string.Empty)
								vsVersions += ";";
							vsVersions += "10.0";
						}
					}
				}
			}
			catch {}

			try
			{
				using (ADXRegistry adxVS_11_0 = ADXRegistry.LocalMachine.OpenKey(@"Software\Microsoft\VisualStudio\11.0", false))
				{
					if (adxVS_11_0.CurrentKey != null)
					{
						// InstallDir
						string installDir = (string)adxVS_11_0.CurrentKey.GetValue("InstallDir", "");
						if (installDir != string.Empty)
						{
							if (vsVersions != string.Empty)
								vsVersions += ";";
							vsVersions += "11.0";
						}
					}
				}
			}
			catch {}

			try
			{
				using (ADXRegistry adxVS_12_0 = ADXRegistry.LocalMachine.OpenKey(@"Software\Microsoft\VisualStudio\12.0", false))
				{
					if (adxVS_12_0.CurrentKey != null)
					{
						// InstallDir
						string installDir = (string)adxVS_12_0.CurrentKey.GetValue("InstallDir", "");
						if (installDir != string.Empty)
						{
							if (vsVersions != string.Empty)
								vsVersions += ";";
							vsVersions += "12.0";
						}
					}
				}
			}
			catch {}

			return vsVersions;
		}
		
		/// <summary>
		/// Reads ItemTemplatesDir from this language's project-type key; when it is empty the path
		/// is derived from the VB one. Example: ...\VB\VBProjectItems first becomes
		/// ...\VB\CSharpProjectItems, then the bare VB replace gives ...\VC#\CSharpProjectItems,
		/// which is why the longer name is replaced first.
		/// </summary>
		internal static string GetVCSharpItemsTemplatesPath(string vsVersion)
		{
			// VC# 2005/2008
			try
			{
				using (ADXRegistry adxVCSharp = ADXRegistry.LocalMachine.OpenKey(@"Software\Microsoft\VisualStudio\" + vsVersion + @"\Projects\{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}", false))
				{
					if (adxVCSharp.CurrentKey != null)
					{
						string val = (string)adxVCSharp.CurrentKey.GetValue("ItemTemplatesDir", "");
						if (string.IsNullOrEmpty(val))
						{
							val = GetVBItemsTemplatesPath(vsVersion);
							if (!string.IsNullOrEmpty(val))
							{
								val = val.Replace("VBProjectItems", "CSharpProjectItems");
								val = val.Replace("VB", "VC#");
							}
						}
						return val;
					}
				}
			}
			catch {}
			return string.Empty;
		}

		/// <summary>
		/// Returns ItemTemplatesDir of the VB project-type key, or an empty string when the key is
		/// absent or any error occurs.
		/// </summary>
		internal static string GetVBItemsTemplatesPath(string vsVersion)
		{
			// VB
			try
			{
				using (ADXRegistry adxVCSharp = ADXRegistry.LocalMachine.OpenKey(@"Software\Microsoft\VisualStudio\" + vsVersion + @"\Projects\{F184B08F-C81C-45F6-A57F-5ABD9991F28F}", false))
				{
					if (adxVCSharp.CurrentKey != null)
					{
						return (string)adxVCSharp.CurrentKey.GetValue("ItemTemplatesDir", "");
					}
				}
			}
			catch {}
			return string.Empty;
		}

		/// <summary>
		/// Same lookup for another project-type GUID, with no fallback when the value is empty.
		/// </summary>
		internal static string GetVCItemsTemplatesPath(string vsVersion)
		{
			// VC++
			try
			{
				using (ADXRegistry adxVCSharp = ADXRegistry.LocalMachine.OpenKey(@"Software\Microsoft\VisualStudio\" + vsVersion + @"\Projects\{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}", false))
				{
					if (adxVCSharp.CurrentKey != null)
					{
						string val = (string)adxVCSharp.CurrentKey.GetValue("ItemTemplatesDir", "");
						return val;
					}
				}
			}
			catch {}
			return string.Empty;
		}

		/// <summary>
		/// Same lookup for another project-type GUID; an opened key with no value returns an empty
		/// string.
		/// </summary>
		internal static string GetVJSharpItemsTemplatesPath(string vsVersion)
		{
			// VJ#
			try
			{
				using (ADXRegistry adxVCSharp = ADXRegistry.LocalMachine.OpenKey(@"Software\Microsoft\VisualStudio\" + vsVersion + @"\Projects\{E6FDF86B-F3D1-11D4-8576-0002A516ECE8}", false))
				{
					if (adxVCSharp.CurrentKey != null)
					{
						string val = (string)adxVCSharp.CurrentKey.GetValue("ItemTemplatesDir", "");
						return val;
					}
				}
			}
			catch {}
			return string.Empty;
		}

		/// <summary>
		/// Same lookup for another project-type GUID, returning an empty string on any error.
		/// </summary>
		internal static string GetChromeItemsTemplatesPath(string vsVersion) 
		{
			// Chrome
			try
			{
				using (ADXRegistry adxChrome = ADXRegistry.LocalMachine.OpenKey(@"Software\Microsoft\VisualStudio\" + vsVersion + @"\Projects\{656346D9-4656-40DA-A068-22D5425D4639}", false))
				{
					if (adxChrome.CurrentKey != null)
					{
						string val = (string)adxChrome.CurrentKey.GetValue("ItemTemplatesDir", "");
						return val;
					}
				}
			}
			catch {}
			return string.Empty;
		}

		/// <summary>
		/// Project-template form of GetVCSharpItemsTemplatesPath; its fallback rewrites VBProjects
		/// to CSharpProjects before replacing VB with VC#.
		/// </summary>
		internal static string GetVCSharpProjectsTemplatesPath(string vsVersion)
		{
			// VC#
			try
			{
				using (ADXRegistry adxVCSharp = ADXRegistry.LocalMachine.OpenKey(@"Software\Microsoft\VisualStudio\" + vsVersion + @"\Projects\{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}", false))
				{
					if (adxVCSharp.CurrentKey != null)
					{
						string val = (string)adxVCSharp.CurrentKey.GetValue("ProjectTemplatesDir", "");
						if (string.IsNullOrEmpty(val))
						{
							val = GetVBProjectsTemplatesPath(vsVersion);
							if (!string.IsNullOrEmpty(val))
							{
								val = val.Replace("VBProjects", "CSharpProjects");
								val = val.Replace("VB", "VC#");
							}
						}
						return val;
					}
				}
			}
			catch {}
			return string.Empty;
		}

		/// <summary>
		/// Returns ProjectTemplatesDir of the VB project-type key, or an empty string when absent
		/// or on error.
		/// </summary>
		internal static string GetVBProjectsTemplatesPath(string vsVersion)
		{
			// VB
			try
			{
				using (ADXRegistry adxVCSharp = ADXRegistry.LocalMachine.OpenKey(@"Software\Microsoft\VisualStudio\" + vsVersion + @"\Projects\{F184B08F-C81C-45F6-A57F-5ABD9991F28F}", false))
				{
					if (adxVCSharp.CurrentKey != null)
					{
						return (string)adxVCSharp.CurrentKey.GetValue("ProjectTemplatesDir", "");
					}
				}
			}
			catch {}
			return string.Empty;
		}

		/// <summary>
		/// installDir is cleared first and then set from the version key's InstallDir; the result
		/// is true only for a non-empty value, and any error yields false.
		/// </summary>
		internal static bool CheckInstalledVSVersion(string version, ref string installDir)
		{
			try
			{
				installDir = string.Empty;
				using (ADXRegistry adxVSVersion = ADXRegistry.LocalMachine.OpenKey(@"Software\Microsoft\VisualStudio\" + version, false))
				{
					if (adxVSVersion.CurrentKey != null)
					{
						installDir = (string)adxVSVersion.CurrentKey.GetValue("InstallDir", "");
						if (installDir != string.Empty)
						{
							return true;
						}
					}
				}
			}
			catch {}
			return false;
		}

		/// <summary>
		/// Same check as CheckInstalledVSVersion under a different product key root.
		/// </summary>
		internal static bool CheckInstalledVCSExpressVersion(string version, ref string installDir)
		{
			try
			{
				installDir = string.Empty;
				using (ADXRegistry adxVSVersion = ADXRegistry.LocalMachine.OpenKey(@"Software\Microsoft\VCSExpress\" + version, false))
				{
					if (adxVSVersion.CurrentKey != null)
					{
						installDir = (string)adxVSVersion.CurrentKey.GetValue("InstallDir", "");
						if (installDir != string.Empty)
						{
							return true;
						}
					}
				}
			}
			catch {}
			return false;
		}

		internal static bool CheckInstalledVSExpressVersion(string version, ref string installDir)
		{
			try
			{
				installDir = string.Empty;
				using (ADXRegistry adxVSVersion = ADXRegistry.LocalMachine.OpenKey(@"Software\Microsoft\WDExpress\" + version, false))
				{
					if (adxVSVersion.CurrentKey != null)
					{
						installDir = (string)adxVSVersion.CurrentKey.GetValue("InstallDir", "");
						if (installDir != string.Empty)
						{
							return true;
						}
					}
				}
			}
			catch {}
			return false;
		}

		internal static bool CheckInstalledVBExpressVersion(string version, ref string installDir)
		{
			try
			{
				installDir = string.Empty;
				using (ADXRegistry adxVSVersion = ADXRegistry.LocalMachine.OpenKey(@"Software\Microsoft\VBExpress\" + version, false))
				{
					if (adxVSVersion.CurrentKey != null)
					{
						installDir = (string)adxVSVersion.CurrentKey.GetValue("InstallDir", "");
						if (installDir != string.Empty)
						{
							return true;
						}
					}
				}
			}
			catch {}
			return false;
		}
		
		/// <summary>
		/// Returns ProductDir\CSharpProjects from the express setup key, or an empty string when
		/// the key or value is missing or an error occurs.
		/// </summary>
		internal static string GetVCSharpExpressProjectsTemplatesPath(string vsVersion)
		{
			// VC#
			try
			{
				using (ADXRegistry adxVCSharp = ADXRegistry.LocalMachine.OpenKey(@"Software\Microsoft\VCSExpress\" + vsVersion + @"\Setup\VC#", false))
				{
					if (adxVCSharp.CurrentKey != null)
					{
						string val = (string)adxVCSharp.CurrentKey.GetValue("ProductDir", "");
						if (!string.IsNullOrEmpty(val))
						{
							val = Path.Combine(val, "CSharpProjects");
							return val;
						}
					}
				}
			}
			catch {}
			return string.Empty;
		}

		/// <summary>
		/// Returns ProductDir\VBProjects from the express setup key, or an empty string.
		/// </summary>
		internal static string GetVBExpressProjectsTemplatesPath(string vsVersion)
		{
			// VB
			try
			{
				using (ADXRegistry adxVCSharp = ADXRegistry.LocalMachine.OpenKey(@"Software\Microsoft\VBExpress\" + vsVersion + @"\Setup\VB", false))
				{
					if (adxVCSharp.CurrentKey != null)
					{
						string val = (string)adxVCSharp.CurrentKey.GetValue("ProductDir", "");
						if (!string.IsNullOrEmpty(val))
						{
							val = Path.Combine(val, "VBProjects");
							return val;
						}
					}
				}
			}
			catch {}
			return string.Empty;
		}

		internal static string GetVCSharpExpressItemsTemplatesPath(string vsVersion)
		{
			// VC#
			try
			{
				using (ADXRegistry adxVCSharp = ADXRegistry.LocalMachine.OpenKey(@"Software\Microsoft\VCSExpress\" + vsVersion + @"\Setup\VC#", false))
				{
					if (adxVCSharp.CurrentKey != null)
					{
						string val = (string)adxVCSharp.CurrentKey.GetValue("ProductDir", "");
						if (!string.IsNullOrEmpty(val))
						{
							val = Path.Combine(val, "CSharpProjectItems");
							return val;
						}
					}
				}
			}
			catch {}
			return string.Empty;
		}

		internal static string GetVBExpressItemsTemplatesPath(string vsVersion)
		{
			// VB
			try
			{
				using (ADXRegistry adxVCSharp = ADXRegistry.LocalMachine.OpenKey(@"Software\Microsoft\VBExpress\" + vsVersion + @"\Setup\VB", false))
				{
					if (adxVCSharp.CurrentKey != null)
					{
						string val = (string)adxVCSharp.CurrentKey.GetValue("ProductDir", "");
						if (!string.IsNullOrEmpty(val))
						{
							val = Path.Combine(val, "VBProjectItems");
							return val;
						}
					}
				}
			}
			catch {}
			return string.Empty;
		}

		/// <summary>
		/// Best-effort delete: a missing file is skipped and any delete error, such as a locked or
		/// read-only file, is ignored.
		/// </summary>
		internal static void DeleteFile(string fileName)
		{
			if (File.Exists(fileName))
			{
				try
				{
					File.Delete(fileName);
				}
				catch
				{
                    //nothing to do
				}
			}
		}

		/// <summary>
		/// Reads the whole file with one Read call into a buffer sized from the stream length; a
		/// missing file throws FileNotFoundException from the open.
		/// </summary>
		internal static byte[] LoadFile(string filename)
		{
			FileStream fs = null;
			byte[] fileData = null;
			try
			{
				fs = new FileStream(filename, FileMode.Open);
				fileData = new byte[fs.Length];
				fs.Read(fileData, 0, fileData.Length);
			}
			finally
			{
				if (fs != null)
					fs.Close();
			}
			return fileData;
		}

		/// <summary>
		/// Loads the assembly from an in-memory copy of its bytes so the file on disk stays
		/// unlocked; an assembly loaded this way reports an empty Location.
		/// </summary>
		internal static System.Reflection.Assembly LoadFrom(string assemblyfile)
		{
			// load the assembly bytes
			byte[] assemblyData = LoadFile(assemblyfile);

			// invoke Load which doesn't lock the file
			return System.Reflection.Assembly.Load(assemblyData);
		}
		
		/// <summary>
		/// Reads the default value of the AssemblyFolders entry, or an empty string when the key is
		/// missing.
		/// </summary>
		internal static string GetADXProductBinDirectory()
		{
			using (ADXRegistry adxLM = ADXRegistry.LocalMachine.OpenKey(@"SOFTWARE\Microsoft\.NETFramework\AssemblyFolders\ObroVik for Microsoft Office and .NET", false))
			{
				if (adxLM.CurrentKey != null)
				{
					return (string)adxLM.CurrentKey.GetValue(string.Empty, string.Empty);
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Reads the Edition string from the installed-products key, or an empty string when the
		/// key is missing.
		/// </summary>
		internal static string GetADXProductEdition()
		{
			using (ADXRegistry adxLM = ADXRegistry.LocalMachine.OpenKey(@"SOFTWARE\ObroVik\InstalledProducts\ObroVik 7 for Microsoft Office and .NET\", false))
			{
				if (adxLM.CurrentKey != null)
				{
					return (string)adxLM.CurrentKey.GetValue("Edition", string.Empty);
				}
			}
			return string.Empty;
		}
		
		// VB
		internal static ArrayList GetReferenceList(object project)
		{
			// Parses the file named by the project's FileName property and collects reference file
			// names: Include attributes of Reference and ComReference when any Reference exists,
			// otherwise RelativePath of AssemblyReference. An Include ending in .dll yields its
			// file name and any other gets .dll appended, so "System.Xml" becomes
			// "System.Xml.dll". Any error returns what was gathered so far.
			ArrayList xmlReferenceList = new ArrayList();

			XmlDocument xmlProjectDoc = null;
			try
			{
				xmlProjectDoc = new XmlDocument();
				// A null resolver stops the loader from fetching external DTDs or entities that
				// the project file references.
				xmlProjectDoc.XmlResolver = null;

				// Load Project File			
				xmlProjectDoc.Load((string)project.GetType().InvokeMember("FileName", BindingFlags.GetProperty, null, project, null));

				// Load References from Project File
				XmlNodeList xmlAssemblyReferenceList = xmlProjectDoc.GetElementsByTagName("Reference");
 				if (xmlAssemblyReferenceList != null && xmlAssemblyReferenceList.Count > 0)
				{
					// Add Reference List
					XmlAttribute xmlReferenceNameAttribute  = null;
					for (int i = 0; i < xmlAssemblyReferenceList.Count; i++)
					{
						xmlReferenceNameAttribute = xmlAssemblyReferenceList[i].Attributes["Include"];
						if (xmlReferenceNameAttribute != null)
						{
							if (xmlReferenceNameAttribute.Value.ToLower(System.Globalization.CultureInfo.InstalledUICulture).EndsWith(".dll"))
								xmlReferenceList.Add(Path.GetFileName(xmlReferenceNameAttribute.Value));
							else
								xmlReferenceList.Add(xmlReferenceNameAttribute.Value + ".dll");
						}
					}

					// Add COM Reference List
					xmlAssemblyReferenceList = xmlProjectDoc.GetElementsByTagName("ComReference");
					if (xmlAssemblyReferenceList != null)
					{
						if (xmlAssemblyReferenceList.Count > 0)
						{
							xmlReferenceNameAttribute = null;
							for (int i = 0; i < xmlAssemblyReferenceList.Count; i++)
							{
								xmlReferenceNameAttribute = xmlAssemblyReferenceList[i].Attributes["Include"];
								if (xmlReferenceNameAttribute != null)
								{
									if (xmlReferenceNameAttribute.Value.ToLower(System.Globalization.CultureInfo.InstalledUICulture).EndsWith(".dll"))
										xmlReferenceList.Add(Path.GetFileName(xmlReferenceNameAttribute.Value));
									else
										xmlReferenceList.Add(xmlReferenceNameAttribute.Value + ".dll");
								}
							}
						}
					}
				}
				else
				{
					// Add Assembly Reference List
					xmlAssemblyReferenceList = xmlProjectDoc.GetElementsByTagName("AssemblyReference");
					if (xmlAssemblyReferenceList != null)
					{
						if (xmlAssemblyReferenceList.Count > 0)
						{
							XmlAttribute xmlReferenceNameAttribute = null;
							for (int i = 0; i < xmlAssemblyReferenceList.Count; i++)
							{
								xmlReferenceNameAttribute = xmlAssemblyReferenceList[i].Attributes["RelativePath"];
								if (xmlReferenceNameAttribute != null)
								{
									xmlReferenceList.Add(Path.GetFileName(xmlReferenceNameAttribute.Value));
								}
							}
						}
					}
				}
			}
			catch 
			{
				// We don't care
			}
			finally
			{
				xmlProjectDoc = null;
			}

			return xmlReferenceList;
		}

		/// <summary>
		/// Reads a manifest resource of this class's assembly into a byte array; an unknown
		/// resource name yields a null stream and the Length access throws.
		/// </summary>
		public static byte[] GetEmbeddedStream(string resourceName)
		{
			Stream stream = typeof(Utilities).Assembly.GetManifestResourceStream(resourceName);
			byte[] byteArray = new byte[stream.Length];
			stream.Read(byteArray, 0, (int)stream.Length);
			return byteArray;
		}

		/// <summary>
		/// Same read as GetEmbeddedStream, decoded as UTF-8 text.
		/// </summary>
		public static string GetEmbeddedStream_s(string resourceName)
		{
			Stream stream = typeof(Utilities).Assembly.GetManifestResourceStream(resourceName);
			byte[] byteArray = new byte[stream.Length];
			stream.Read(byteArray, 0, (int)stream.Length);
			return Encoding.UTF8.GetString(byteArray);
		}

		/// <summary>
		/// Builds the bitmap over the resource stream, which GDI+ needs to stay open for the
		/// bitmap's lifetime, so the stream is not closed here.
		/// </summary>
		public static Bitmap GetEmbeddedBitmap(string resourceName)
		{
			Stream stream = typeof(Utilities).Assembly.GetManifestResourceStream(resourceName);
			return new Bitmap(stream);
		}

		public static bool IsNullOrEmpty(string text)
		{
			return string.IsNullOrEmpty(text);
		}
		#region GetInstalled host versions
		/// <summary>
		/// Scans the version subkeys of one fixed type library, reads the win32 or else win64 file
		/// path, and for each existing file parses the major version from the library's
		/// description, keeping 9 or higher. With detectArchitecture each entry is (bitness
		/// &lt;&lt; 16) | major, so 64-bit 15 gives 4194304 + 15 = 4194319. An error in any subkey
		/// ends the scan and returns what was found.
		/// </summary>
		public static ArrayList GetInstalledExcelVersions(bool detectArchitecture)
		{
			ArrayList alTlbVersions = new ArrayList();
			string sLibid = "{00020813-0000-0000-C000-000000000046}";

			try
			{
				string fullExcelFilename = string.Empty;
				string productVersion;
				int lMajorExcelVersion;

				using (ADXRegistry rkeyTLBs = ADXRegistry.ClassesRoot.OpenKey(@"TypeLib\" + sLibid, false))
				{
					if (rkeyTLBs.CurrentKey != null)
					{
						ADXRegistry rkeyTlbHandle = null;
						string[] sSubTlbs = rkeyTLBs.CurrentKey.GetSubKeyNames();
						for (int index = 0; index < sSubTlbs.Length; index++)
						{
							try
							{
								rkeyTlbHandle = ADXRegistry.OpenSubKey(rkeyTLBs , sSubTlbs[index] + @"\0\win32", false);
								if (rkeyTlbHandle.CurrentKey == null)
								{
									rkeyTlbHandle = ADXRegistry.OpenSubKey(rkeyTLBs , sSubTlbs[index] + @"\0\win64", false);
								}
								if (rkeyTlbHandle.CurrentKey != null)
								{
									fullExcelFilename = (string)rkeyTlbHandle.CurrentKey.GetValue(string.Empty, string.Empty);

									if (fullExcelFilename != string.Empty)
									{
										if (File.Exists(fullExcelFilename))
										{
											using (ADXRegistry rkeySubTlb = ADXRegistry.OpenSubKey(rkeyTLBs , sSubTlbs[index], false))
											{
												if (rkeySubTlb.CurrentKey != null)
												{
													productVersion = (string)rkeySubTlb.CurrentKey.GetValue(string.Empty, string.Empty);

													// After the two fixed phrases are removed and the
													// text trimmed, a description carrying "15.0" leaves
													// "15.0"; a bare "9" gets ".0" appended so the split
													// below always yields a first field.
													productVersion = productVersion.Replace("Microsoft Excel", string.Empty);
													productVersion = productVersion.Replace("Object Library", string.Empty);

													productVersion = productVersion.Trim();
													
													if (productVersion != string.Empty)
													{
														lMajorExcelVersion = 0;

														if (IndexOfADXString(productVersion, NumberFormatInfo.InvariantInfo.NumberDecimalSeparator) == - 1)
														{
															productVersion += NumberFormatInfo.InvariantInfo.NumberDecimalSeparator + "0";
														}

														string[] splittedVersion = productVersion.Split(new char[] { NumberFormatInfo.InvariantInfo.NumberDecimalSeparator[0] });

														try
														{
															// A non-numeric major leaves 0, which then fails the
															// >= 9 test and drops the entry.
															lMajorExcelVersion = Convert.ToInt32(splittedVersion[0]);
														}
														catch
														{
														}
														// Excel 9.0 or higher
														if (lMajorExcelVersion >= 9)
														{
															if (detectArchitecture)
															{
																int bitness = 32; string fileToCheck;

																fileToCheck = Path.Combine(Path.GetDirectoryName(fullExcelFilename), "excel.exe");

																if (File.Exists(fileToCheck))
																{
																	UInt32 binaryType = 0;
																	// The code treats a GetBinaryType result of 6 as a
																	// 64-bit image; any other answer, or a failed call,
																	// keeps the default of 32.
																	if (GetBinaryType(fileToCheck, ref binaryType) && binaryType == 6)
																	{
																		bitness = 64;
																	}
																}
																alTlbVersions.Add((bitness << 16) | (lMajorExcelVersion & 0xFFFF));
															}
															else
															{
																alTlbVersions.Add(lMajorExcelVersion);
															}
														}
													}
												}
											}
										}
									}
								}
							}
							finally
							{
								if (rkeyTlbHandle.CurrentKey != null)
									rkeyTlbHandle.CurrentKey.Close();		
							}
						}
					}
				}
			}
			catch
			{
			}

			return alTlbVersions;
		}

		/// <summary>
		/// For each version subkey adds the directory of the win32 file if it exists, otherwise
		/// that of the win64 file, so a version registered for both adds only one directory; the
		/// same directory from several versions is added each time.
		/// </summary>
		public static ArrayList GetInstalledHostDirectories(string typeLibID)
		{
			ArrayList alTlbVersions = new ArrayList();
			string fullHostFilename = string.Empty;

			try
			{
				using(ADXRegistry rkeyTLBs = ADXRegistry.ClassesRoot.OpenKey(@"TypeLib\" + typeLibID, false))
				{
					if (rkeyTLBs.CurrentKey != null)
					{
						bool sbFound;
						string[] sSubTlbs = rkeyTLBs.CurrentKey.GetSubKeyNames();
						for (int index = 0; index < sSubTlbs.Length; index ++)
						{
							sbFound = false;
							using(ADXRegistry rkeyTlbHandle = ADXRegistry.OpenSubKey(rkeyTLBs, sSubTlbs[index] + @"\0\win32", false))
							{
								if (rkeyTlbHandle.CurrentKey != null)
								{
									fullHostFilename = (string)rkeyTlbHandle.CurrentKey.GetValue(string.Empty, string.Empty);

									if (fullHostFilename != string.Empty)
									{
										if (File.Exists(fullHostFilename))
										{
											sbFound = true;
											alTlbVersions.Add(Path.GetDirectoryName(fullHostFilename));
										}
									}
								}
							}
							if (!sbFound)
							{
								using(ADXRegistry rkeyTlbHandle = ADXRegistry.OpenSubKey(rkeyTLBs, sSubTlbs[index] + @"\0\win64", false))
								{
									if (rkeyTlbHandle.CurrentKey != null)
									{
										fullHostFilename = (string)rkeyTlbHandle.CurrentKey.GetValue(string.Empty, string.Empty);

										if (fullHostFilename != string.Empty)
										{
											if (File.Exists(fullHostFilename))
											{
												alTlbVersions.Add(Path.GetDirectoryName(fullHostFilename));
											}
										}
									}
								}
							}
						}
					}
				}
			}
			catch
			{
			}

			return alTlbVersions;
		}

		/// <summary>
		/// Four-part file version filled by GetFileVersion; Revision is left untouched when the
		/// version string has only three parts.
		/// </summary>
		public struct FileVersionInfo
		{
			public int Major;
			public int Minor;
			public int Build;
			public int Revision;
		}

		/// <summary>
		/// Reads the FileVersion string from the file's version resource, building the query path
		/// from the first language and code-page pair of the translation table. The string is split
		/// on commas, or on dots when that gives fewer than three parts; only three- or four-part
		/// results fill versionInfo and return true, so "16.0.4266.1001" gives 16, 0, 4266, 1001.
		/// Any failure returns false.
		/// </summary>
		public static bool GetFileVersion(string filePath, ref FileVersionInfo versionInfo)
		{
			UInt32 dwHandle;
			UInt32 bufferSize = GetFileVersionInfoSize(filePath, out dwHandle);

			if (bufferSize != 0)
			{
				IntPtr buffer = IntPtr.Zero;
				try
				{
					IntPtr fileInfoPtr;
					UInt32 len;
					bool verRes;

					buffer = Marshal.AllocHGlobal((int)bufferSize);
					verRes= GetFileVersionInfo(filePath, 0, bufferSize, buffer);
					if(verRes == true)
					{
						UInt32 verLen=0;
						IntPtr verPtr = IntPtr.Zero;

						if(VerQueryValue(buffer,@"\VarFileInfo\Translation",out fileInfoPtr, out len))
						{
							LANGANDCODEPAGE langAndCode;
							// Each half is formatted as four hex digits, so language 0x0409 with
							// code page 0x04B0 queries \StringFileInfo\040904B0\FileVersion.
							langAndCode.wLanguage = (ushort)Marshal.ReadInt16(fileInfoPtr);
							langAndCode.wCodePage = (ushort)Marshal.ReadInt16((IntPtr)(fileInfoPtr.ToInt64() + 2));

							if(VerQueryValue(buffer, String.Format(@"\StringFileInfo\{0,4:X4}{1,4:X4}\FileVersion", langAndCode.wLanguage, langAndCode.wCodePage), out verPtr, out verLen)) 
							{
								// Commas are tried first because some version strings read like
								// "1, 2, 3"; the Trim calls below strip the spaces left after
								// splitting.
								string[] tmpArr = Marshal.PtrToStringAuto(verPtr).Split(new char[] {','});
								if (tmpArr.Length < 3)
									tmpArr = Marshal.PtrToStringAuto(verPtr).Split(new char[] {'.'});

								if (tmpArr.Length == 3)
								{
									versionInfo.Major = Convert.ToInt32(tmpArr[0].Trim());
									versionInfo.Minor = Convert.ToInt32(tmpArr[1].Trim());
									versionInfo.Build = Convert.ToInt32(tmpArr[2].Trim());
									return true;
								}
								else if (tmpArr.Length == 4)
								{
									versionInfo.Major = Convert.ToInt32(tmpArr[0].Trim());
									versionInfo.Minor = Convert.ToInt32(tmpArr[1].Trim());
									versionInfo.Build = Convert.ToInt32(tmpArr[2].Trim());
									versionInfo.Revision = Convert.ToInt32(tmpArr[3].Trim());
									return true;
								}
							}
						}
					}
				}
				catch
				{
				}
				finally
				{
					if(buffer != IntPtr.Zero)
					{
						Marshal.FreeHGlobal(buffer);
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Reads exeName's version in each host directory and returns the path from the directory
		/// whose version is highest by major, minor, build, then revision. A later directory wins
		/// only when strictly higher, so ties keep the earlier one. Returns an empty string when
		/// there are no directories or none is above 0.0.0.0.
		/// </summary>
		public static string GetLatestExePath(string typeLibID, string exeName)
		{
			ArrayList hostDirectories = GetInstalledHostDirectories(typeLibID);
			if (hostDirectories.Count > 0)
			{
				int latestVersion = -1;
				FileVersionInfo latestExeInfo = new FileVersionInfo();

				int fMj = 0;
				int fMn = 0;
				int fB = 0;
				int fR = 0;

				for (int i = 0;i < hostDirectories.Count;i++)
				{
					GetFileVersion(Path.Combine((string)hostDirectories[i], exeName), ref latestExeInfo);
					if (fMj < latestExeInfo.Major)
					{
						latestVersion = i;
					}
					else if (fMj == latestExeInfo.Major)
					{
						if (fMn < latestExeInfo.Minor)
						{
							latestVersion = i;
						}
						else if (fMn == latestExeInfo.Minor)
						{
							if (fB < latestExeInfo.Build)
							{
								latestVersion = i;
							}
							else if (fB == latestExeInfo.Build)
							{
								if (fR < latestExeInfo.Revision)
								{
									latestVersion = i;
								}
							}
						}
					}
					// The winner's parts become the bar the next directory must beat.
					if (latestVersion == i)
					{
						fMj = latestExeInfo.Major;
						fMn = latestExeInfo.Minor;
						fB = latestExeInfo.Build;
						fR = latestExeInfo.Revision;
					}
				}
				if (latestVersion != -1)
				{
					return Path.Combine((string)hostDirectories[latestVersion], exeName);
				}
			}
			return string.Empty;
		}

		#endregion GetInstalled host versions

		/// <summary>
		/// Maps a single-bit flag to its 1-based bit position: 0x1 gives 1, 0x4 gives 3 and 0x400
		/// gives 11; zero, combined bits or bits above 0x400 give 0.
		/// </summary>
		public static int IndexOfApp(int host)
		{
			switch (host)
			{
				case 0x1 :
					return 0x1;
				case 0x2 :
					return 0x2;
				case 0x4 :
					return 0x3;
				case 0x8 :
					return 0x4;
				case 0x10 :
					return 0x5;
				case 0x20 :
					return 0x6;
				case 0x40 :
					return 0x7;
				case 0x80 :
					return 0x8;
				case 0x100 :
					return 0x9;
				case 0x200 :
					return 0xA;
				case 0x400 :
					return 0xB;
				default :
					return 0x0;
			}
		}

		/// <summary>
		/// Opens the given version subkey of a fixed type library and returns true when its win32
		/// path, or failing that its win64 path, names an existing file; a stored path that
		/// GetFullPath rejects throws to the caller.
		/// </summary>
		public static bool IsOfficeInstalled(string tlbVersion)
		{
			string sFileName = string.Empty;
			// We should not require additional permissions to read the Registry
			using(ADXRegistry subKeyTLBs = ADXRegistry.ClassesRoot.OpenKey(@"TypeLib\{2DF8D04C-5BFA-101B-BDE5-00AA0044DE52}", false))
			{
				if (subKeyTLBs.CurrentKey != null)
				{
					using (ADXRegistry hKeyTLBHandle = ADXRegistry.OpenSubKey(subKeyTLBs, tlbVersion, false))
					{
						if (hKeyTLBHandle.CurrentKey != null)
						{
							using(ADXRegistry hlKeyChild = ADXRegistry.OpenSubKey(hKeyTLBHandle, @"0\win32", false))
							{
								if (hlKeyChild.CurrentKey != null)
								{
									sFileName = (string)hlKeyChild.CurrentKey.GetValue(string.Empty, string.Empty);
									sFileName = Path.GetFullPath(sFileName);
								}
								else
								{
									using(ADXRegistry hlKeyChild64 = ADXRegistry.OpenSubKey(hKeyTLBHandle, @"0\win64", false))
									{
										if (hlKeyChild64.CurrentKey != null)
										{
											sFileName = (string)hlKeyChild64.CurrentKey.GetValue(string.Empty, string.Empty);
											sFileName = Path.GetFullPath(sFileName);
										}
									}
								}
							}

							if (File.Exists(sFileName))
							{
								return true;
							}
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Lists framework directory names under InstallRoot that match v?.* and contain
		/// CONFIG\machine.config, for example v2.0.50727; an error returns the names found so far.
		/// </summary>
		public static ArrayList GetFrameworkVersions()
		{
			ArrayList versions = new ArrayList();
			try
			{
				//We should not require additional permissions to read the Registry
				using (ADXRegistry adxSetup = ADXRegistry.LocalMachine.OpenKey(@"SOFTWARE\Microsoft\.NETFramework", false))
				{
					if (adxSetup.CurrentKey != null)
					{
						string installRoot = (string)adxSetup.CurrentKey.GetValue("InstallRoot", string.Empty);
						if (installRoot != string.Empty)
						{
							// We should not require additional permissions to read the Registry or read file system information
							string[] frameworks = Directory.GetDirectories(installRoot, "v?.*");
							for (int i = 0; i < frameworks.Length; i++)
							{
								// We should not require additional permissions to read the Registry or read file system information
								if (File.Exists(Path.Combine(frameworks[i], @"CONFIG\machine.config")))
								{
									versions.Add(Path.GetFileName(frameworks[i]));
								}
							}
						}
					}
				}
			}
			catch 
			{
			}
			return versions;
		}

		/// <summary>
		/// Example: a system folder of C:\Windows\System32 gives C:\Windows\Microsoft.NET\ with the
		/// trailing separator kept.
		/// </summary>
		public static string GetRootFrameworkFolder()
		{
			string part = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"..\");
			return Path.GetFullPath(Path.Combine(part, @"Microsoft.NET\"));
		}

		/// <summary>
		/// Returns the integer before the first '.', or before the current culture's decimal
		/// separator when there is no dot: "14.0" gives 14, and "14,0" under a comma culture also
		/// gives 14. No separator, or a non-numeric prefix, makes the conversion throw and returns
		/// 0.
		/// </summary>
		internal static int GetMajorHostVersion(string hostVersion)
		{
			int iHost = 0;
			try
			{
				int ind = hostVersion.IndexOf('.');
				if (ind < 0)
				{
					ind = hostVersion.IndexOf(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
				}
				iHost = Convert.ToInt32(hostVersion.Substring(0, ind));
			}
			catch
			{
			}
			return iHost;
		}

		/// <summary>
		/// True when adxloader.dll.manifest beside the module's assembly has an installer element,
		/// named by installerAttributeName, with an installationUrl child; a missing manifest
		/// returns false, while a malformed one throws.
		/// </summary>
		public static bool IsNetworkDeployed(object module)
		{
			Uri uri = new Uri(module.GetType().Assembly.CodeBase);
			string strManifestFile = Path.Combine(Path.GetDirectoryName(uri.LocalPath), "adxloader.dll.manifest");
			if (File.Exists(strManifestFile))
			{
				XmlDocument  xmlDoc = new XmlDocument();
				XmlTextReader xmlTR = null;
				try
				{
					xmlTR = new XmlTextReader(strManifestFile);
					xmlTR.XmlResolver = null;
					xmlDoc.Load(xmlTR);
				}
				finally
				{
					if (xmlTR != null)
					{
						xmlTR.Close();
					}
				}

				XmlNodeList installerList = xmlDoc.GetElementsByTagName(installerAttributeName);
				if (installerList.Count > 0)
				{
					XmlNode installerNode = installerList[0];
					XmlElement installationUrl = installerNode["installationUrl"];
					if (installationUrl != null)
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Asks the installer for the product's VersionString with a 255-character buffer and
		/// counts the product as installed only on a NoError result.
		/// </summary>
		private static bool IsProductInstalled(string productCode)
		{
			uint size = 255;
			StringBuilder version = new StringBuilder((int)size + 1);
			MsiError err = MsiGetProductInfo(productCode, "VersionString", version, ref size);
			if (err == MsiError.NoError)
				return true;

			return false;

		}

		/// <summary>
		/// Reads the same loader manifest; elevated becomes false only when loaderSettings has
		/// privileges equal to "user" in any case, and is left as passed when the attribute is
		/// absent. Returns the productCode text, or an empty string.
		/// </summary>
		private static string GetProductCode(object module, ref bool elevated)
		{
			Uri uri = new Uri(module.GetType().Assembly.CodeBase);
			string strManifestFile = Path.Combine(Path.GetDirectoryName(uri.LocalPath), "adxloader.dll.manifest");
			if (File.Exists(strManifestFile))
			{
				XmlDocument  xmlDoc = new XmlDocument();
				XmlTextReader xmlTR = null;
				try
				{
					xmlTR = new XmlTextReader(strManifestFile);
					xmlTR.XmlResolver = null;
					xmlDoc.Load(xmlTR);
				}
				finally
				{
					if (xmlTR != null)
					{
						xmlTR.Close();
					}
				}

				XmlNodeList loaderList = xmlDoc.GetElementsByTagName("loaderSettings");
				if (loaderList.Count > 0)
				{
					XmlNode loaderNode = loaderList[0];
					XmlAttribute xmlAttr = loaderNode.Attributes["privileges"];
					if (xmlAttr != null)
					{
						elevated = !(CompareADXStrings(xmlAttr.Value, "user"));
					}
				}

				XmlNodeList installerList = xmlDoc.GetElementsByTagName(installerAttributeName);
				if (installerList.Count > 0)
				{
					XmlNode installerNode = installerList[0];
					XmlElement productCode = installerNode["productCode"];
					if (productCode != null && productCode.HasChildNodes == true)
						return productCode.FirstChild.Value;
				}
			}

			return string.Empty;
		}

		/// <summary>
		/// Copies version and language from the manifest's installer element into the ref arguments
		/// when present, and returns the manifest's installationUrl only when the caller passed no
		/// url; a given url comes back unchanged.
		/// </summary>
		private static string GetInstallationUrl(object module, string url, ref string version, ref string language)
		{
			Uri uri = new Uri(module.GetType().Assembly.CodeBase);
			string strManifestFile = Path.Combine(Path.GetDirectoryName(uri.LocalPath), "adxloader.dll.manifest");
			if (File.Exists(strManifestFile))
			{
				XmlDocument  xmlDoc = new XmlDocument();
				XmlTextReader xmlTR = null;
				try
				{
					xmlTR = new XmlTextReader(strManifestFile);
					xmlTR.XmlResolver = null;
					xmlDoc.Load(xmlTR);
				}
				finally
				{
					if (xmlTR != null)
					{
						xmlTR.Close();
					}
				}

				XmlNodeList installerList = xmlDoc.GetElementsByTagName(installerAttributeName);
				if (installerList.Count > 0)
				{
					XmlNode installerNode = installerList[0];
					XmlElement itemNode = installerNode["version"];
					if (itemNode != null && itemNode.HasChildNodes == true)
						version = itemNode.FirstChild.Value;

					itemNode = installerNode["language"];
					if (itemNode != null && itemNode.HasChildNodes == true)
						language = itemNode.FirstChild.Value;

					if (string.IsNullOrEmpty(url))
					{
						itemNode = installerNode["installationUrl"];
						if (itemNode != null && itemNode.HasChildNodes == true)
							return itemNode.FirstChild.Value;
					}
				}
			}

			return url;
		}

		/// <summary>
		/// Only a network-deployed module with a product code can be updatable. An administrator
		/// gets true when the machine-wide enumeration call fails and otherwise
		/// IsProductInstalled's answer; a non-administrator gets true on OS major version 6 or
		/// later, and on earlier systems only when the manifest does not require elevation.
		/// </summary>
		public static bool IsUpdatable(object module)
		{
			if (Utilities.IsNetworkDeployed(module) == true)
			{
                //we should not require additional permissions to read the current Windows identity
				WindowsIdentity identity = WindowsIdentity.GetCurrent();
				WindowsPrincipal principal = new WindowsPrincipal(identity);

				// Starts true so a manifest without a privileges attribute counts as requiring
				// elevation.
				bool elevated = true;
				string productCode = GetProductCode(module, ref elevated);
				if (string.IsNullOrEmpty(productCode) == false)
				{
                    //here we check the product registration
					if (principal.IsInRole(WindowsBuiltInRole.Administrator) == true)
					{
						// "s-1-1-0" - Everyone, all processes
						uint size = 0;
						MsiError err = MsiEnumProductsEx(productCode, "s-1-1-0", 7, 0, IntPtr.Zero, IntPtr.Zero, null, ref size);
						if (err != MsiError.NoError)
							return true;

						return Utilities.IsProductInstalled(productCode);
					}
                    else if (System.Environment.OSVersion.Version.Major >= 6) // Vista
						return true;
					else
						return !elevated;
				}
		
			}
			return false;
		}

		public static string CheckForUpdates(object module, IWebProxy proxy)
		{
			return Utilities.CheckForUpdates(module, string.Empty, proxy);
		}

		/// <summary>
		/// Takes the installation location from the manifest unless url is given, fetches or copies
		/// version_info.xml from location/version_info.xml into InternetCache\Low, lets
		/// GetLatestUpdateVersion pick the update, deletes the local copy and returns the update
		/// address, or an empty string when nothing applies.
		/// </summary>
		public static string CheckForUpdates(object module, string url, IWebProxy proxy)
		{
			// we should know the path to the .manifest
			string strVersionInformation;
			string strVersion = string.Empty;
			string strLanguage = string.Empty;
			
			strVersionInformation = Utilities.GetInstallationUrl(module, url, ref strVersion, ref strLanguage);

			if (string.IsNullOrEmpty(strVersionInformation) == false)
			{
				//	Check the InstallationUrl
				//	Pull down version_info.xml from the WEB server

				PublishType publishType = Utilities.ParseTargetLocation(ref strVersionInformation, null);
				// Only a web location is downloaded; FTP, UNC and local targets all take the
				// File.Copy branch and are treated as file-system folders.
				if (publishType == PublishType.WebSite)
				{
					strVersionInformation = PathUtil.CombineUrl(strVersionInformation, "version_info.xml");
					//very low integrity (Protected mode in IE 7)
					string path = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
					path = Path.Combine(path, "Low");
					if (!Directory.Exists(path))
						Directory.CreateDirectory(path);
					path = Path.Combine(path, "version_info.xml");

					Utilities.DownloadFile(strVersionInformation, path, proxy);
					strVersionInformation = path;
				}
				else
				{
					strVersionInformation = Path.Combine(strVersionInformation, "version_info.xml");
					//very low integrity (Protected mode in IE 7)
					string path = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
					path = Path.Combine(path, "Low");
					if (!Directory.Exists(path))
						Directory.CreateDirectory(path);
					path = Path.Combine(path, "version_info.xml");
					
					File.Copy(strVersionInformation, path, true);
					strVersionInformation = path;
				}

				if (File.Exists(strVersionInformation) == true)
				{
					//
					//	Check the version_info.xml to see if the current version is out of date
					//
					string strLatestVersion = Utilities.GetLatestUpdateVersion(strVersionInformation, strVersion, strLanguage);
					try
					{
						File.Delete(strVersionInformation);
					}
					catch {}

					//
					//	If there is a more recent version, notify the end user and take them to the WEB
					//	where they can "get the latest"
					//
					return strLatestVersion;
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Returns 0 when two three-part versions are equal, 1 when versionA is higher, and -1 when
		/// it is lower or either string lacks exactly three dot-separated parts. Example: "2.1.0"
		/// against "2.0.9" gives 1, "2.1" against anything gives -1. A non-numeric part stops
		/// parsing and leaves the remaining parts at 0.
		/// </summary>
		private static int CompareVersions(string versionA, string versionB)
		{
			// Verify the version number is valid (N.N.N format)
			string[] strVersionA = versionA.Split(new char[] {'.'});
			string[] strVersionB = versionB.Split(new char[] {'.'});

			if (strVersionA.Length == 3 && strVersionB.Length == 3) 
			{
				int iVersionAMajor = 0;
				int iVersionAMinor = 0;
				int iVersionABuild = 0;

				int iVersionBMajor = 0;
				int iVersionBMinor = 0;
				int iVersionBBuild = 0;

				try 
				{
					iVersionAMajor = Convert.ToInt32(strVersionA[0]);
					iVersionAMinor = Convert.ToInt32(strVersionA[1]);
					iVersionABuild = Convert.ToInt32(strVersionA[2]);

					iVersionBMajor = Convert.ToInt32(strVersionB[0]);
					iVersionBMinor = Convert.ToInt32(strVersionB[1]);
					iVersionBBuild = Convert.ToInt32(strVersionB[2]);

				}
				catch
				{
				}

				if (iVersionAMajor == iVersionBMajor && 
					iVersionAMinor == iVersionBMinor && 
					iVersionABuild == iVersionBBuild)
					return 0;

				if (iVersionAMajor > iVersionBMajor)
					return 1;
				else if (iVersionAMajor == iVersionBMajor)
				{
					if (iVersionAMinor > iVersionBMinor)
						return 1;
					else if (iVersionAMinor == iVersionBMinor)
					{
						if (iVersionABuild > iVersionBBuild)
							return 1;
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// Picks the product element whose language attribute matches, then its version child with
		/// the highest name above currentVersion. A webPage update with a non-empty
		/// preferences/webPage returns that page; otherwise installationUrl is extended with
		/// language, the version name and setup.exe for a bootstrapper or productname.exe for any
		/// other type. Returns an empty string when nothing newer or no needed attribute exists.
		/// </summary>
		private static string GetLatestUpdateVersion(string versionInfoPath, string currentVersion, string language)
		{
			// version_info.xml

			XmlDocument xmlDoc = new XmlDocument();
			XmlTextReader xmlTR = null;
			try
			{
				xmlTR = new XmlTextReader(versionInfoPath);
				xmlTR.XmlResolver = null;
				xmlDoc.Load(xmlTR);
			}
			finally
			{
				if (xmlTR != null)
				{
					xmlTR.Close();
				}
			}

			string strLatestProductName;

			XmlElement xmlRoot = xmlDoc.DocumentElement;
			if (xmlRoot != null)
			{
				XmlAttribute xmlElementAttribute = xmlRoot.Attributes["name"];
				strLatestProductName = xmlElementAttribute.Value;
			
				if (xmlRoot.HasChildNodes == true)
				{
					XmlNode xmlNodeProduct = null;
					XmlNode xmlNodeChild;

					XmlNodeList childList = xmlRoot.ChildNodes;
					for (int i = 0; i < childList.Count; i++)
					{
						xmlNodeChild = childList[i];
						if (CompareADXStrings(xmlNodeChild.Name, "product"))
						{
							xmlElementAttribute = xmlNodeChild.Attributes["language"];
							if (xmlElementAttribute != null && 
								CompareADXStrings(xmlElementAttribute.Value, language))
							{
								xmlNodeProduct = xmlNodeChild;
								break;
							}
						}
					}

					XmlNode xmlCurrentVersionNode = null;
					// currentlyUsedVersion rises with each newer version found, so the loop ends
					// on the highest version above the installed one whatever the element order.
					string currentlyUsedVersion = currentVersion;

					if (xmlNodeProduct != null)
					{
						if (xmlNodeProduct.HasChildNodes == true)
						{

							XmlNodeList productNodeList = xmlNodeProduct.ChildNodes;
							for (int i = 0; i < productNodeList.Count; i++)
							{
								xmlNodeChild = productNodeList[i];
								if (CompareADXStrings(xmlNodeChild.Name, "version"))
								{
									xmlElementAttribute = xmlNodeChild.Attributes["name"];
									if (xmlElementAttribute != null && 
										Utilities.CompareVersions(xmlElementAttribute.Value, currentlyUsedVersion) > 0)
									{
										xmlCurrentVersionNode = xmlNodeChild;
										currentlyUsedVersion = xmlElementAttribute.Value;
									}
								}
							}
						}

						if (xmlCurrentVersionNode != null)
						{
							xmlElementAttribute = xmlCurrentVersionNode.Attributes["updateType"];
							if (xmlElementAttribute != null)
							{
								if (CompareADXStrings(xmlElementAttribute.Value, "webPage"))
								{
									string webPage = string.Empty;
									XmlNode xmlPreferences = xmlCurrentVersionNode["preferences"];
									if (xmlPreferences != null && xmlPreferences.HasChildNodes == true)
									{
										XmlNode xmlWebPageNode = xmlPreferences["webPage"];
										if (xmlWebPageNode != null && xmlWebPageNode.HasChildNodes == true)
										{
											webPage = xmlWebPageNode.FirstChild.Value;
											if (!string.IsNullOrEmpty(webPage))
												return webPage;
										}
									}
								}


								xmlElementAttribute = xmlCurrentVersionNode.Attributes["installationUrl"];
								if (xmlElementAttribute != null)
								{
									string strUrl = xmlElementAttribute.Value;

									// Example: base location B, language en and version 2.1.0 of a
									// bootstrapper update combine in order as B, en, 2.1.0,
									// setup.exe, by URL rules for a web location and by path rules
									// otherwise.
									Utilities.PublishType publishType = Utilities.ParseTargetLocation(ref strUrl, null);
									if (publishType == PublishType.WebSite)
									{
										strUrl = PathUtil.CombineUrl(strUrl, language);

										xmlElementAttribute = xmlCurrentVersionNode.Attributes["name"];
										if (xmlElementAttribute != null)
										{
											strUrl = PathUtil.CombineUrl(strUrl, xmlElementAttribute.Value);
											xmlElementAttribute = xmlCurrentVersionNode.Attributes["updateType"];
											if (xmlElementAttribute != null)
											{
												if (CompareADXStrings(xmlElementAttribute.Value, "bootstrapper"))
													strUrl = PathUtil.CombineUrl(strUrl, "setup.exe");
												else
													strUrl = PathUtil.CombineUrl(strUrl, strLatestProductName + ".exe");

												return strUrl;
											}
										}
									}
									else
									{
										strUrl = Path.Combine(strUrl, language);

										xmlElementAttribute = xmlCurrentVersionNode.Attributes["name"];
										if (xmlElementAttribute != null)
										{
											strUrl = Path.Combine(strUrl, xmlElementAttribute.Value);
											xmlElementAttribute = xmlCurrentVersionNode.Attributes["updateType"];
											if (xmlElementAttribute != null)
											{
												if (CompareADXStrings(xmlElementAttribute.Value, "bootstrapper"))
													strUrl = Path.Combine(strUrl, "setup.exe");
												else
													strUrl = Path.Combine(strUrl, strLatestProductName + ".exe");

												return strUrl;
											}
										}
									}
								}
							}
						}
					}
				}
			}

			return string.Empty;
		}

		/// <summary>
		/// Starts the file directly, without the shell, and blocks until it exits.
		/// </summary>
		private static void RunUpdateProcess(string fullPath)
		{
			Process proc = new Process();
			proc.StartInfo.FileName = fullPath;
			proc.StartInfo.UseShellExecute = false;
			proc.Start();
			proc.WaitForExit();
		}

		/// <summary>
		/// Receives the handles and ids of a created process; both handles must be closed, which
		/// the finally blocks of CreateProcess and CreateProcessAsUser do.
		/// </summary>
		private struct PROCESS_INFORMATION
		{
			public IntPtr hProcess;
			public IntPtr hThread;
			public UInt32 dwProcessId;
			public UInt32 dwThreadId;
		};

		/// <summary>
		/// Only cb is set before use; every other field stays zero or null, so the child gets
		/// default window placement and standard handles.
		/// </summary>
		private struct STARTUPINFO 
		{
			public UInt32 cb; 
			public string lpReserved; 
			public string lpDesktop; 
			public string lpTitle; 
			public UInt32 dwX; 
			public UInt32 dwY; 
			public UInt32 dwXSize; 
			public UInt32 dwYSize; 
			public UInt32 dwXCountChars; 
			public UInt32 dwYCountChars; 
			public UInt32 dwFillAttribute; 
			public UInt32 dwFlags; 
			public Int16 wShowWindow; 
			public Int16 cbReserved2; 
			public IntPtr lpReserved2; 
			public IntPtr hStdInput; 
			public IntPtr hStdOutput; 
			public IntPtr hStdError; 
		}

		/// <summary>
		/// First entry of the version resource's translation table; GetFileVersion formats each
		/// half as four hex digits.
		/// </summary>
		struct LANGANDCODEPAGE 
		{
			public ushort wLanguage;
			public ushort wCodePage;
		}

		private static string GetDownloaderFileName(string setupEXEPath)
		{
			return string.Empty;
		}

		/// <summary>
		/// Returns true only when some Allow rule carrying the full Write right applies to the
		/// current user or one of the token's groups and no such Deny rule does; inherited rules
		/// count too. A missing directory or other error returns false, or is rethrown when
		/// throwOnError is set, the not-found case wrapped with the path in its message.
		/// </summary>
		public static bool HasWritePermissionOnDir(string path, bool throwOnError)
		{
			bool permit = false;
			bool deny = false;
			try 
			{
                //we should not require additional permissions to read file system information
				DirectorySecurity acls = Directory.GetAccessControl(path);
				if (acls == null)
					return false;

				AuthorizationRuleCollection arc = acls.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier));
				if (arc == null)
					return false;
				WindowsIdentity currentUser = WindowsIdentity.GetCurrent();
				foreach (FileSystemAccessRule rule in arc)
				{
					// FileSystemRights.Write combines several bits, so a rule granting only part
					// of them, such as WriteData alone, does not match.
					if ((FileSystemRights.Write & rule.FileSystemRights) == FileSystemRights.Write &&
						(rule.IdentityReference.Equals(currentUser.User) || currentUser.Groups.Contains(rule.IdentityReference)))
					{
						if (rule.AccessControlType == AccessControlType.Allow)
						{
							permit = true;
						}
						else if (rule.AccessControlType == AccessControlType.Deny)
						{
							deny = true;
						}
					}
				}
				return permit && !deny;
			}
			catch (System.IO.DirectoryNotFoundException ex)
			{
				if (throwOnError)
					throw new DirectoryNotFoundException("The '" + path + "' directory is not found.", ex);
			}
			catch (Exception)
			{
				if (throwOnError)
					throw;
			}

			return false;
		}

		/// <summary>
		/// Starts an update from a web URL or a file path. A web URL loses its query, must exist,
		/// and its last segment decides: an .exe is downloaded and run, anything else is opened
		/// through the shell; a local .exe is copied and run, other files opened. Error 1223
		/// returns quietly, and input matching neither kind or lacking an extension ends in an
		/// ApplicationException.
		/// </summary>
		public static void LaunchUpdates(object module, string updateUrl, string tempFolder, IWebProxy proxy)
		{
			try
			{
				if (PathUtil.IsWebUrl(updateUrl))
				{
					Uri u = new Uri(updateUrl);
					if (!String.IsNullOrEmpty(u.Query))
					{
						// Example: a URL ending in setup.exe?x=1 has Query "?x=1"; cutting
						// AbsoluteUri at its index leaves the URL ending in setup.exe, so the
						// file-name test sees setup.exe.
						int i = u.AbsoluteUri.IndexOf(u.Query);
						if (i != -1)
						{
							updateUrl = u.AbsoluteUri.Substring(0, i);
						}
					}

					if (!PathUtil.UrlExists(updateUrl))
						throw new FileNotFoundException("File '" + updateUrl + "' is not found.");

					String[] segments = PathUtil.GetPathSegments(updateUrl);
					if (segments.Length > 0)
					{
						string fileName = segments[segments.Length - 1];
						if (Path.HasExtension(fileName))
						{
							// The extension test is case-sensitive, so ".EXE" is opened through
							// the shell. Inside a process named iexplore, setup.exe goes through
							// the URL cache and other executables into InternetCache\Low;
							// elsewhere the file is saved to tempFolder or
							// LocalApplicationData\Temp.
							if(Path.GetExtension(fileName) == ".exe")
							{
								// run the setup under IE
								if (Process.GetCurrentProcess().ProcessName.Equals("iexplore", StringComparison.OrdinalIgnoreCase))
								{
									if(fileName.ToLowerInvariant() == "setup.exe")
									{
										StringBuilder path = new StringBuilder(256);
										int hresult = URLDownloadToCacheFile(null, updateUrl, path, (uint)path.Capacity, 0, null);
										if (hresult != 0)
										{
											throw new System.ComponentModel.Win32Exception(hresult);
										}
										string localPath = path.ToString();
										ProcessStartInfo psi = new ProcessStartInfo(localPath);
										psi.WorkingDirectory = Path.GetDirectoryName(localPath);
										Process.Start(psi);
									}
									else
									{
										//very low integrity level (Protected mode in IE 7)
										string iePath = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
										iePath = Path.Combine(iePath, "Low");
										if(!Directory.Exists(iePath))
											Directory.CreateDirectory(iePath);

										string filePath = Path.Combine(iePath, fileName);
										Utilities.DownloadFile(updateUrl, filePath, proxy);
										ProcessStartInfo psi = new ProcessStartInfo(filePath);
										psi.WorkingDirectory = Path.GetDirectoryName(filePath);
										Process.Start(psi);
									}
								}
                                //end run the setup under IE
								else
								{
									string sPath = tempFolder;
									if (string.IsNullOrEmpty(sPath))
										sPath = Path.Combine(
											System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
											"Temp");
										if (!Directory.Exists(sPath))
											Directory.CreateDirectory(sPath);

									string filePath = Path.Combine(sPath, fileName);
									Utilities.DownloadFile(updateUrl, filePath, proxy);
									// Run the msi/msp/msu installer to the user TEMP folder
									ProcessStartInfo psi = new ProcessStartInfo(filePath);
									psi.WorkingDirectory = Path.GetDirectoryName(filePath);
									Process.Start(psi);
								}
							}
							else
							{
								// web document
								Process.Start(updateUrl);
							}
							return;
						}
					}
				}
				else if (PathUtil.IsPath(updateUrl))
				{
					if (!File.Exists(updateUrl))
						throw new FileNotFoundException("File '" + updateUrl + "' is not found.");

					if (Path.HasExtension(updateUrl))
					{
						if(Path.GetExtension(updateUrl) == ".exe")
						{
							// run the setup under IE
							if (Process.GetCurrentProcess().ProcessName.Equals("iexplore", StringComparison.OrdinalIgnoreCase))
							{
								//very low integrity level (Protected mode in IE 7)
								string iePath = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
								// This local-path branch under iexplore copies into the
								// InternetCache folder itself rather than its Low subfolder.
								if(!Directory.Exists(iePath))
									Directory.CreateDirectory(iePath);

								string filePath = Path.Combine(iePath, Path.GetFileName(updateUrl));

								File.Copy(updateUrl, filePath, true);
								ProcessStartInfo psi = new ProcessStartInfo(filePath);
								psi.WorkingDirectory = Path.GetDirectoryName(filePath);
								Process.Start(psi);
							}
                            //end run the setup under IE
							else
							{
								string sPath = tempFolder;
								if (string.IsNullOrEmpty(sPath))
									sPath = Path.Combine(
										System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
										"Temp");
								if (!Directory.Exists(sPath))
									Directory.CreateDirectory(sPath);
												
								string filePath = Path.Combine(sPath, Path.GetFileName(updateUrl));
								File.Copy(updateUrl, filePath, true);
								// Run the msi/msp/msu installer to the user TEMP folder
								ProcessStartInfo psi = new ProcessStartInfo(filePath);
								psi.WorkingDirectory = Path.GetDirectoryName(filePath);
								Process.Start(psi);
							}
						}
						else
						{
							//open a workbook, a word document or a htm page
							Process.Start(updateUrl);
						}
						return;
					}
				}
			}
			catch (System.ComponentModel.Win32Exception ex)
			{
				if (ex.NativeErrorCode == 0x4C7)		//1223
				{
					// Cancel pressed
					// imitation of RequestRefuseException 
					return;
				}
				throw;
			}
			throw new System.ApplicationException("The update Url is not correctly formed.");
		}

		/// <summary>
		/// Starts fullPath as a command line under a primary token duplicated from this process's
		/// own token, so the child runs as the same user, and returns without waiting. Token and
		/// process handles are closed in finally, and a failure with no Win32 error code becomes an
		/// ApplicationException naming the path.
		/// </summary>
		public static void CreateProcessAsUser(string fullPath)
		{

			IntPtr hProcessToken = IntPtr.Zero;
			IntPtr hUserTokenDup = IntPtr.Zero;

			IntPtr pSID = IntPtr.Zero;

			STARTUPINFO oStartupInfo = new STARTUPINFO();// Set up the STARTUPINFO object.
			PROCESS_INFORMATION oProcessInfo = new PROCESS_INFORMATION();// Output param. for 

			try
			{	
				oProcessInfo.hProcess = IntPtr.Zero;
				oProcessInfo.hThread = IntPtr.Zero;


				// cb must hold the marshalled size of the struct before the call, since the system
				// reads it to tell which STARTUPINFO layout it was given.
				oStartupInfo.cb = (UInt32)Marshal.SizeOf(typeof(STARTUPINFO));

				// TOKEN_DUPLICATE lets DuplicateTokenEx copy the token, and TOKEN_ASSIGN_PRIMARY
				// and TOKEN_QUERY carry over to the copy that CreateProcessAsUser then uses as a
				// primary token.
				if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_QUERY | TOKEN_ADJUST_DEFAULT, 
						out hProcessToken))
					throw new System.ComponentModel.Win32Exception(
						Marshal.GetLastWin32Error());

				// Desired access 0 gives the copy the same access as the source token; the level
				// and type arguments are passed as raw numbers.
				if (!DuplicateTokenEx(hProcessToken, 0, IntPtr.Zero, 
						2, 
						1, ref hUserTokenDup))
					throw new System.ComponentModel.Win32Exception(
						Marshal.GetLastWin32Error());

				//Create the subprocess using a duplicate of this process's security token.
				if (!CreateProcessAsUser(
						hUserTokenDup,		// client's access token
						null,             // file to execute
						fullPath,            // command line
						IntPtr.Zero,      // pointer to process SECURITY_ATTRIBUTES
						IntPtr.Zero,      // pointer to thread SECURITY_ATTRIBUTES
						false,            // handles are not inheritable
						0,				  // Cannot specify CREATE_UNICODE_ENVIRONMENT
						IntPtr.Zero,	  // pointer to new environment block
						null,             // name of current directory
						ref oStartupInfo, // pointer to STARTUPINFO structure
						ref oProcessInfo)) // receives information about new process
				{
					int errorCode = Marshal.GetLastWin32Error();
					if (errorCode != 0)
 						throw new System.ComponentModel.Win32Exception(errorCode);
					else
						throw new System.ApplicationException(
							"Unable to start application (" + fullPath + ").");
				}
			}
			finally
			{
				if (oProcessInfo.hProcess != IntPtr.Zero)
					CloseHandle(oProcessInfo.hProcess);
				if (oProcessInfo.hThread != IntPtr.Zero)
					CloseHandle(oProcessInfo.hThread);
				if (pSID != IntPtr.Zero)
					LocalFree(pSID);
				if (hUserTokenDup != IntPtr.Zero)
					CloseHandle(hUserTokenDup);
				if (hProcessToken != IntPtr.Zero)
					CloseHandle(hProcessToken);
			}
		}

		/// <summary>
		/// Launches without a token so the child inherits this process's token; both returned
		/// handles are closed right away, so no wait or exit code is available to the caller.
		/// </summary>
		public static void CreateProcess(string fullPath)
		{
			STARTUPINFO oStartupInfo = new STARTUPINFO();// Set up the STARTUPINFO object.
			PROCESS_INFORMATION oProcessInfo = new PROCESS_INFORMATION();// Output param. for 

			try
			{	
				oProcessInfo.hProcess = IntPtr.Zero;
				oProcessInfo.hThread = IntPtr.Zero;
				oStartupInfo.cb = (UInt32)Marshal.SizeOf(typeof(STARTUPINFO));

				if (!CreateProcess(
					null,      // file to execute
					fullPath,     // command line
					IntPtr.Zero, // pointer to process SECURITY_ATTRIBUTES
					IntPtr.Zero, // pointer to thread SECURITY_ATTRIBUTES
					false,     // handles are not inheritable
					0,			// Cannot specify CREATE_UNICODE_ENVIRONMENT
					IntPtr.Zero, // pointer to new environment block
					null,      // name of current directory
					ref oStartupInfo, // pointer to STARTUPINFO structure
					ref oProcessInfo))// receives information about new process
				{
					int errorCode = Marshal.GetLastWin32Error();
					if (errorCode != 0)
						throw new System.ComponentModel.Win32Exception(errorCode);
					else
						throw new System.ApplicationException(
							"Unable to start application (" + fullPath + ").");
				}
			}
			finally
			{
				if (oProcessInfo.hProcess != IntPtr.Zero)
					CloseHandle(oProcessInfo.hProcess);
				if (oProcessInfo.hThread != IntPtr.Zero)
					CloseHandle(oProcessInfo.hThread);
			}
		}

		/// <summary>
		/// Deletes any existing destFile, ignoring failure, then downloads url into it with caching
		/// disabled, using proxy when given and WebClient's default otherwise; network and write
		/// errors propagate.
		/// </summary>
		public static void DownloadFile(string url, string destFile, IWebProxy proxy)
		{
            //we should not require additional permissions to clear a local cache file

			//very low integrity (Protected mode in IE 7)
			if (File.Exists(destFile) == true)
			{
				try
				{
					File.Delete(destFile);
				}
				catch {}
			}

			using (WebClient client = new WebClient())
			{
				client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
				if (proxy != null)
					client.Proxy = proxy;

				client.DownloadFile(url, destFile);
			}
		}

		/// <summary>
		/// Target kinds that ParseTargetLocation tells apart; Local also covers input that matches
		/// none of the other tests.
		/// </summary>
		[ComVisible(false)]
		public enum PublishType
		{
			Unknown = 0,
			Local,
			WebSite,
			Ftp,
			Server
		}

		/// <summary>
		/// Tests FTP before web before UNC, so input is classed by the first match; for a plain
		/// path, targetLocation is replaced by PathUtil.Resolve's result, relative to fullPath when
		/// one is given. Any other input returns Local with targetLocation unchanged.
		/// </summary>
		public static PublishType ParseTargetLocation(ref string targetLocation, string fullPath)
		{
			if (PathUtil.IsFtpUrl(targetLocation))
			{
				return Utilities.PublishType.Ftp;
			}
			else if (PathUtil.IsWebUrl(targetLocation))
			{
				return Utilities.PublishType.WebSite;
			}
			else if (PathUtil.IsUncPath(targetLocation))
			{
				return Utilities.PublishType.Server;
			}
			else if (PathUtil.IsPath(targetLocation))
			{
				if (string.IsNullOrEmpty(fullPath))
					targetLocation = PathUtil.Resolve(targetLocation);
				else
					targetLocation = PathUtil.Resolve(targetLocation, fullPath);
			}
			return Utilities.PublishType.Local;
		}

		/// <summary>
		/// Tries three registry sources in order: the versioned SDK's InstallationFolder, the SDK
		/// root's CurrentInstallFolder, then the parent of the generic bootstrapper Path. The first
		/// two count only when their BootStrapper folder exists and has at least one subfolder; an
		/// empty string means none qualified.
		/// </summary>
		public static string GetSDKRootDirectory(string sdkVersion)
		{
			string sdkInstallDir = string.Empty;
			//http://support.microsoft.com/kb/911566

			using (ADXRegistry adxLM = ADXRegistry.LocalMachine.OpenKey(@"SOFTWARE\Microsoft\Microsoft SDKs\Windows\" + sdkVersion, false))
			{
				if (adxLM.CurrentKey != null)
				{
					sdkInstallDir = (string)adxLM.CurrentKey.GetValue("InstallationFolder", string.Empty);
					if (!string.IsNullOrEmpty(sdkInstallDir))
					{
						// We should not require additional permissions to read file system information
						if (!Directory.Exists(Path.Combine(sdkInstallDir, "BootStrapper")))
						{
							sdkInstallDir = string.Empty;
						}
						else
						{
							string[] dirs = Directory.GetDirectories((Path.Combine(sdkInstallDir, "BootStrapper")));
							if (dirs.Length == 0)
							{
								sdkInstallDir = string.Empty;
							}
						}
					}
				}
			}
			if (string.IsNullOrEmpty(sdkInstallDir))
			{
				using (ADXRegistry adxLM = ADXRegistry.LocalMachine.OpenKey(@"SOFTWARE\Microsoft\Microsoft SDKs\Windows", false))
				{
					if (adxLM.CurrentKey != null)
					{
						sdkInstallDir = (string)adxLM.CurrentKey.GetValue("CurrentInstallFolder", string.Empty);
						if (!string.IsNullOrEmpty(sdkInstallDir))
						{
							// We should not require additional permissions to read file system information
							if (!Directory.Exists(Path.Combine(sdkInstallDir, "BootStrapper")))
							{
								sdkInstallDir = string.Empty;
							}
							else
							{
								string[] dirs = Directory.GetDirectories((Path.Combine(sdkInstallDir, "BootStrapper")));
								if (dirs.Length == 0)
								{
									sdkInstallDir = string.Empty;
								}
							}
						}
					}
				}
			}
			
			if (string.IsNullOrEmpty(sdkInstallDir))
			{
				// http://support.microsoft.com/kb/920005
				using (ADXRegistry adxLM = ADXRegistry.LocalMachine.OpenKey(@"SOFTWARE\Microsoft\GenericBootstrapper\3.5", false))
				{
					if (adxLM.CurrentKey != null)
					{
						sdkInstallDir = (string)adxLM.CurrentKey.GetValue("Path", string.Empty);
						// Example: Path C:\X\Bootstrapper gives C:\X\Bootstrapper\..\, which
						// GetFullPath reduces to C:\X\.
						if (!string.IsNullOrEmpty(sdkInstallDir))
							sdkInstallDir = Path.GetFullPath(Path.Combine(sdkInstallDir, @"..\"));
					}
				}
			}

			return sdkInstallDir;
		}

		/// <summary>
		/// Maps each directory name under InstallRoot that reads as v followed by digits and dots
		/// to its full path, sorted by name. v2.0.50727 passes because "2050727" parses as an int;
		/// v4.0.30319.SP1 fails on the letters and is skipped.
		/// </summary>
		public static SortedList GetAvailableFrameworks()
		{
			SortedList frameworks = new SortedList();
			//We should not require additional permissions to read the Registry
			using (ADXRegistry adxSetup = ADXRegistry.LocalMachine.OpenKey(@"SOFTWARE\Microsoft\.NETFramework", false))
			{
				// ComponentName, instalation path
				if (adxSetup.CurrentKey != null)
				{
					string installRoot = (string)adxSetup.CurrentKey.GetValue("InstallRoot", string.Empty);
					if (Directory.Exists(installRoot))
					{
                        //We should not require additional permissions to read file system information
						string[] dirs = Directory.GetDirectories(installRoot, "v*.*", SearchOption.TopDirectoryOnly);
						string currentDir;
						string sCheckedVersion;
						for (int i = 0; i < dirs.Length; i++)
						{
							currentDir = Path.GetFileName(dirs[i]);
							// Verify that the Framework version matches the 'vn.n.nnnn' template
							try
							{
								sCheckedVersion = currentDir.ToLowerInvariant().Replace("v", "");
								sCheckedVersion = sCheckedVersion.Replace(".", "");
								Convert.ToInt32(sCheckedVersion);
							}
							catch
							{
								continue;
							}
							frameworks[currentDir] = dirs[i];
						}
					}
				}
			}
			return frameworks;
		}

		/// <summary>
		/// Returns the last key of GetAvailableFrameworks, the highest by the SortedList's string
		/// comparison, so v4.0.30319 comes after v2.0.50727; an empty string when none exist.
		/// </summary>
		public static string GetLatestFrameworkVersion()
		{
			SortedList fwSorted = Utilities.GetAvailableFrameworks();
			if (fwSorted.Count > 0)
			{
				return (string)fwSorted.GetKey(fwSorted.Keys.Count - 1);
			}
			return string.Empty;
		}

		/// <summary>
		/// Returns the text of logFileLocation in the first root-level loaderSettings element that
		/// has one; a missing file or any read error gives an empty string.
		/// </summary>
		public static string GetLoaderLogPath(string manifestFile)
		{
			string logFile = string.Empty;

			if (File.Exists(manifestFile))
			{
				try
				{
					XmlDocument xdoc = new XmlDocument();
					XmlTextReader xReader = null;
					try
					{
						xReader = new XmlTextReader(manifestFile);
						xReader.XmlResolver = null;
						xdoc.Load(xReader);
					}
					finally
					{
						if (xReader != null)
						{
							xReader.Close();
						}
					}
					XmlNode xmlNode;
					XmlElement xmlRoot = xdoc.DocumentElement;
					for (int i = 0; i < xmlRoot.ChildNodes.Count; i++)
					{
						xmlNode = xmlRoot.ChildNodes[i];
						if (CompareADXStrings(xmlNode.Name, "loaderSettings"))
						{
							XmlElement xmlElement = xmlNode["logFileLocation"];
							if (xmlElement != null)
							{
								logFile = (string)xmlElement.FirstChild.Value;
								break;
							}
						}
					}
				}
				catch {}
			}

			return logFile;
		}

		/// <summary>
		/// Shorthand that centers the box, shows no application icon and passes Ok as the default
		/// button.
		/// </summary>
		public static string MessageBox(IWin32Window parent, string text, string caption, MessageBoxExButtons buttons, MessageBoxExIcon icon)
		{
			return Utilities.MessageBox(parent, FormStartPosition.CenterScreen, null ,false, text, caption, buttons, icon, MessageBoxExButtons.Ok);
		}

		/// <summary>
		/// Same as the shorthand above with a caller-chosen start position.
		/// </summary>
		public static string MessageBox(IWin32Window parent, FormStartPosition startPosition, string text, string caption, MessageBoxExButtons buttons, MessageBoxExIcon icon)
		{
			return Utilities.MessageBox(parent, startPosition, null ,false, text, caption, buttons, icon, MessageBoxExButtons.Ok);
		}
		
		/// <summary>
		/// Centered box with a caller-chosen default button.
		/// </summary>
		public static string MessageBox(IWin32Window parent, string text, string caption, MessageBoxExButtons buttons, MessageBoxExIcon icon, MessageBoxExButtons defaultButton)
		{
			return Utilities.MessageBox(parent, FormStartPosition.CenterScreen, null, false, text, caption, buttons, icon, defaultButton);
		}

		/// <summary>
		/// Centered box with an optional application icon.
		/// </summary>
		public static string MessageBox(IWin32Window parent, Icon appIcon, bool showAppIcon, string text, string caption, MessageBoxExButtons buttons, MessageBoxExIcon icon)
		{
			return Utilities.MessageBox(parent, FormStartPosition.CenterScreen, appIcon, showAppIcon, text, caption, buttons, icon, MessageBoxExButtons.Ok);
		}

		/// <summary>
		/// Creates a named box, adds buttons for the requested set, shows it and returns the string
		/// Show reports; the named box is deleted in finally. Abort/Retry/Ignore, Ok/Cancel,
		/// Retry/Cancel, Yes/No and Yes/No/Cancel each mark their last button as the cancel button;
		/// any other set gets Ok plus each flagged button with no cancel button.
		/// </summary>
		public static string MessageBox(IWin32Window parent, FormStartPosition startPosition, Icon appIcon, bool showAppIcon, string text, string caption, MessageBoxExButtons buttons, MessageBoxExIcon icon, MessageBoxExButtons defaultButton)
		{
			MessageBoxEx msBox = null;
			string buttonClicked = string.Empty;
			
			try
			{
				msBox = MessageBoxExManager.CreateMessageBox("ObroVik for Microsoft Office and .NET");
				msBox.Caption = caption;
				msBox.Font = System.Drawing.SystemFonts.MessageBoxFont;
				if (appIcon != null)
					msBox.AppIcon = appIcon;
				msBox.ShowAppIcon = showAppIcon;
				msBox.StartPosition = startPosition;

				// Order matters: Abort/Retry/Ignore is tested first, and the Ok/Cancel test
				// excludes Retry and a full Yes/No pair so those sets reach their own branches
				// below.
				if ((buttons & MessageBoxExButtons.Abort) == MessageBoxExButtons.Abort &&
					(buttons & MessageBoxExButtons.Retry) == MessageBoxExButtons.Retry &&
					(buttons & MessageBoxExButtons.Ignore) == MessageBoxExButtons.Ignore)
				{
					// A zero defaultButton makes the group's first button the default; otherwise
					// the button equal to defaultButton is.
					if (((int)defaultButton) == 0)
						msBox.AddButton(MessageBoxExButtons.Abort, true);
					else
						msBox.AddButton(MessageBoxExButtons.Abort, (defaultButton == MessageBoxExButtons.Abort));

					msBox.AddButton(MessageBoxExButtons.Retry, (defaultButton == MessageBoxExButtons.Retry));

					msBox.NativeForm.CustomCancelButton = msBox.AddButton(MessageBoxExButtons.Ignore, (defaultButton == MessageBoxExButtons.Ignore));
				}
				else if ((buttons & MessageBoxExButtons.Cancel) == MessageBoxExButtons.Cancel &&
					(buttons & MessageBoxExButtons.Retry) != MessageBoxExButtons.Retry &&
					(buttons & (MessageBoxExButtons.Yes | MessageBoxExButtons.No)) != (MessageBoxExButtons.Yes | MessageBoxExButtons.No))
				{
					// Ok is the default here only when defaultButton is zero; naming Cancel makes
					// Cancel the default instead.
					msBox.AddButton(MessageBoxExButtons.Ok, ((int)defaultButton == 0));
					msBox.NativeForm.CustomCancelButton = msBox.AddButton(MessageBoxExButtons.Cancel, (defaultButton == MessageBoxExButtons.Cancel));
				}
				else if ((buttons & MessageBoxExButtons.Retry) == MessageBoxExButtons.Retry &&
					(buttons & MessageBoxExButtons.Cancel) == MessageBoxExButtons.Cancel)
				{
					if (((int)defaultButton) == 0)
						msBox.AddButton(MessageBoxExButtons.Retry, true);
					else
						msBox.AddButton(MessageBoxExButtons.Retry, (defaultButton == MessageBoxExButtons.Retry));
					msBox.NativeForm.CustomCancelButton = msBox.AddButton(MessageBoxExButtons.Cancel, (defaultButton == MessageBoxExButtons.Cancel));
				}
				else if ((buttons & MessageBoxExButtons.Yes) == MessageBoxExButtons.Yes &&
					(buttons & MessageBoxExButtons.No) == MessageBoxExButtons.No &&
					(buttons & MessageBoxExButtons.Cancel) != MessageBoxExButtons.Cancel)
				{
					if (((int)defaultButton) == 0)
						msBox.AddButton(MessageBoxExButtons.Yes, true);
					else
						msBox.AddButton(MessageBoxExButtons.Yes, (defaultButton == MessageBoxExButtons.Yes));
					
					msBox.NativeForm.CustomCancelButton = msBox.AddButton(MessageBoxExButtons.No, (defaultButton == MessageBoxExButtons.No));
				}
				else if ((buttons & MessageBoxExButtons.Yes) == MessageBoxExButtons.Yes &&
					(buttons & MessageBoxExButtons.No) == MessageBoxExButtons.No &&
					(buttons & MessageBoxExButtons.Cancel) == MessageBoxExButtons.Cancel)
				{
					if (((int)defaultButton) == 0)
						msBox.AddButton(MessageBoxExButtons.Yes, true);
					else
						msBox.AddButton(MessageBoxExButtons.Yes, (defaultButton == MessageBoxExButtons.Yes));
					
					msBox.AddButton(MessageBoxExButtons.No, (defaultButton == MessageBoxExButtons.No));

					msBox.NativeForm.CustomCancelButton = msBox.AddButton(MessageBoxExButtons.Cancel, (defaultButton == MessageBoxExButtons.Cancel));
				}
				else
				{
					msBox.AddButton(MessageBoxExButtons.Ok, ((int)defaultButton == 0));
					if ((buttons & MessageBoxExButtons.Cancel) == MessageBoxExButtons.Cancel)
						msBox.AddButton(MessageBoxExButtons.Cancel, (defaultButton == MessageBoxExButtons.Cancel));
					if ((buttons & MessageBoxExButtons.Abort) == MessageBoxExButtons.Abort)
						msBox.AddButton(MessageBoxExButtons.Abort, (defaultButton == MessageBoxExButtons.Abort));
					if ((buttons & MessageBoxExButtons.Retry) == MessageBoxExButtons.Retry)
						msBox.AddButton(MessageBoxExButtons.Retry, (defaultButton == MessageBoxExButtons.Retry));
					if ((buttons & MessageBoxExButtons.Ignore) == MessageBoxExButtons.Ignore)
						msBox.AddButton(MessageBoxExButtons.Ignore, (defaultButton == MessageBoxExButtons.Ignore));
					if ((buttons & MessageBoxExButtons.Yes) == MessageBoxExButtons.Yes)
						msBox.AddButton(MessageBoxExButtons.Yes, (defaultButton == MessageBoxExButtons.Yes));
					if ((buttons & MessageBoxExButtons.No) == MessageBoxExButtons.No)
						msBox.AddButton(MessageBoxExButtons.No, (defaultButton == MessageBoxExButtons.No));
				}
				msBox.Icon = icon;
				msBox.Text = text;
				buttonClicked = msBox.Show(parent);
			}
			finally
			{
				if (msBox != null)
				{
					MessageBoxExManager.DeleteMessageBox("ObroVik for Microsoft Office and .NET");
				}
			}
			return buttonClicked;
		}

		/// <summary>
		/// Picks what to start from the topic: mailto: and URL topics start through the shell, 10.0
		/// starts a help protocol query, 11.0 and 12.0 start the help viewer found through the
		/// registry with a catalog query, 8.0 and 9.0 start the older explorer with a collection
		/// and keyword. Otherwise FileName stays empty and Start throws.
		/// </summary>
		public static void StartHelpProcess(string dteVersion, string topicID, string subNamespace)
		{
			Process helpProcess = null;
			try
			{
				helpProcess = new Process();

				if (topicID.StartsWith("mailto:"))
				{
					helpProcess.StartInfo.FileName = topicID;
				}
				else if (PathUtil.IsUrl(topicID))
				{
					helpProcess.StartInfo.FileName = topicID;
				}
				else if (dteVersion == "10.0")
				{
					helpProcess.StartInfo.FileName = "ms-xhelp:///?method=f1&query=" + topicID + "&product=VS&productVersion=100" + "&locale=" + "en-US";
				}
				else
				{
					// Does not work in Win7 / VS2012 if started with dexplore.exe
					if (dteVersion == "11.0")
					{
						using (ADXRegistry subKeyVS11 = ADXRegistry.LocalMachine.OpenKey(@"SOFTWARE\Microsoft\Help\v2.0", false))
						{
							if (subKeyVS11.CurrentKey != null)
							{
								string path =(string)subKeyVS11.CurrentKey.GetValue("AppRoot", string.Empty);
								if (!string.IsNullOrEmpty(path))
								{
									path = System.IO.Path.Combine(path, @"HlpViewer.exe");
									if (System.IO.File.Exists(path))
									{
										helpProcess.StartInfo.FileName = path;
										helpProcess.StartInfo.Arguments = "/catalogName VisualStudio11 /helpQuery \"ms-xhelp:///?method=toc&id=" + 
											topicID + 
											"&product=vs&productversion=100&locale=en-us\"";
									}
								}
							}
						}
					}
					else if (dteVersion == "12.0")
					{
						using (ADXRegistry subKeyVS12 = ADXRegistry.LocalMachine.OpenKey(@"SOFTWARE\Microsoft\Help\v2.1", false))
						{
							if (subKeyVS12.CurrentKey != null)
							{
								string path =(string)subKeyVS12.CurrentKey.GetValue("AppRoot", string.Empty);
								if (!string.IsNullOrEmpty(path))
								{
									path = System.IO.Path.Combine(path, @"HlpViewer.exe");
									if (System.IO.File.Exists(path))
									{
										helpProcess.StartInfo.FileName = path;
										helpProcess.StartInfo.Arguments = "/catalogName VisualStudio12 /helpQuery \"ms-xhelp:///?method=toc&id=" + 
											topicID + 
											"&product=vs&productversion=100&locale=en-us\"";
									}
								}
							}
						}
					}
					// Does not work in Win7 / VS2012.
					else if (dteVersion == "8.0" || dteVersion == "9.0")
					{
						helpProcess.StartInfo.Arguments = "/helpcol ms-help://obrovik." + subNamespace + " /LaunchFKeywordTopic " + topicID;
						helpProcess.StartInfo.FileName = "dexplore.exe";
					}
				}
				helpProcess.Start();
			}
			finally
			{
				if (helpProcess != null)
					helpProcess.Dispose();
			}
		}

		/// <summary>
		/// Inspects assemblyfile inside a temporary AppDomain based on the file's folder, filling
		/// the ref outputs through a Utilities proxy created there, and unloads the domain in
		/// finally so the inspected assembly goes with it. While the domain exists, any assembly
		/// the current domain cannot resolve is answered with this class's assembly; that handler
		/// is removed in finally.
		/// </summary>
		public static void ExamineAssembly(
			bool scanDependencies,
			string assemblyfile,
			int handle, 
			ref string processor, 
			ref string version,
			ref string publicToken, 
			ref string culture, 
			ref string dependencies,
			ref string appName,
			ref string publisher,
			ref int apps,
			ref string imageRuntimeVersion)
		{
			Evidence securityInfo = null;
			System.AppDomain newDomain = null;
			Utilities proxy;
			string friendlyName = "adxregistrator";
			string absoluteAssemblyFile = Path.GetFullPath(assemblyfile);
			AppDomain ctrlDomain = null;
			try
			{
				AppDomainSetup domainInfo = new AppDomainSetup();
				domainInfo.ShadowCopyFiles = "false";
				domainInfo.ApplicationBase = Path.GetDirectoryName(assemblyfile);

				ctrlDomain = System.AppDomain.CurrentDomain;
				ctrlDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolveEventHandler);

				newDomain = System.AppDomain.CreateDomain(friendlyName, securityInfo, domainInfo);

				if (newDomain == null) 
					throw new System.ApplicationException("Unable to create an instance of the AppDomain class.");

				// The instance is created from this assembly's own file in the new domain and
				// unwrapped into a remoting proxy, since Utilities derives from
				// MarshalByRefObject; the ref arguments are marshalled back when the call returns.
				proxy = newDomain.CreateInstanceFromAndUnwrap(
					System.Reflection.Assembly.GetAssembly(typeof(Utilities)).Location, 
					typeof(Utilities).FullName) as Utilities;
				if(proxy != null)
				{
					Exception e = proxy.GetAssemblyInfo(scanDependencies, 
						absoluteAssemblyFile, 
						ref processor, 
						ref version, 
						ref publicToken, 
						ref culture, 
						ref dependencies, 
						ref appName, 
						ref publisher, 
						ref apps, 
						ref imageRuntimeVersion);

					// The rethrown exception carries only the message, because GetAssemblyInfo
					// rebuilds it from ex.Message before returning it.
					if(e != null) 
						throw e;
				}
				else
				{
					throw new System.ApplicationException("Unable to create proxy for the Registrator class.");
				}
			}
			finally
			{
				if (ctrlDomain != null)
					ctrlDomain.AssemblyResolve -= new ResolveEventHandler(AssemblyResolveEventHandler);

				if (newDomain != null)
					System.AppDomain.Unload(newDomain);
			}
		}

		/// <summary>
		/// Ignores which assembly was requested and always answers with this class's assembly.
		/// </summary>
		private static Assembly AssemblyResolveEventHandler(object sender, ResolveEventArgs args)
		{
			return typeof(Utilities).Assembly;
		}
		
		/// <summary>
		/// Runs in the child domain: loads the assembly from bytes and fills processor, four-part
		/// version, runtime version, lower-hex token, culture (neutral when empty), product and
		/// company. It ORs host flags into apps from each class's base-type name. Errors come back
		/// as a new Exception holding only the original message, returned rather than thrown across
		/// the domain boundary.
		/// </summary>
		public Exception GetAssemblyInfo(
			bool scanDependencies,
			string assemblyfile,
			ref string processor, 
			ref string version, 
			ref string publicToken, 
			ref string culture, 
			ref string dependencies,
			ref string appName,
			ref string publisher,
			ref int apps,
			ref string imageRuntimeVersion)
		{
			Exception e = null;
			System.Reflection.Assembly asm = null;
			try
			{
				// open the assembly - don't lock it
				asm = LoadFrom(assemblyfile);
				if (asm != null)
				{
					processor = asm.GetName().ProcessorArchitecture.ToString();
					version = asm.GetName().Version.ToString(4);
					imageRuntimeVersion = asm.ImageRuntimeVersion;
					byte[] bt = asm.GetName().GetPublicKeyToken();
					
					// publicToken is appended to rather than reset, so the caller must pass it
					// empty; an unsigned assembly yields an empty token array and leaves it
					// unchanged.
					for (int i=0; i < bt.Length; i++)
					{
						if (bt[i] > 15)
							publicToken += bt[i].ToString("x");
						else
							publicToken += "0" + bt[i].ToString("x");
					}

					object[] attrs;
					culture = asm.GetName().CultureInfo.Name;
					if (IsNullOrEmpty(culture))
						culture = "neutral";
					
					attrs = asm.GetCustomAttributes(typeof(System.Reflection.AssemblyProductAttribute), false);
					if (attrs.Length > 0 && attrs[0] is System.Reflection.AssemblyProductAttribute)
						appName = (((System.Reflection.AssemblyProductAttribute)attrs[0]).Product);

					attrs = asm.GetCustomAttributes(typeof(System.Reflection.AssemblyCompanyAttribute), false);
					if (attrs.Length > 0 && attrs[0] is System.Reflection.AssemblyCompanyAttribute)
						publisher = (((System.Reflection.AssemblyCompanyAttribute)attrs[0]).Company);

					string bcName;
					object moduleObject = null;
					foreach(Type t in asm.GetTypes()) 
					{						
						// get Types
						if (t.IsClass == true && t.BaseType != null)
						{
							// Only the direct base type's name is tested, by substring; an
							// assembly with one ADXSmartTagModule class and one ADXIEModule class
							// ends with apps = 0xF | 0x40000000 = 0x4000000F.
							bcName = t.BaseType.Name;
							// if Module is found
							if (IndexOfADXString(bcName, "ADXAddinModule") >= 0)
							{
								// Creating the module runs its constructor inside the child
								// domain; Dispose is invoked by reflection even when reading
								// SupportedApps throws.
								moduleObject = System.Activator.CreateInstance(t);
								if (moduleObject != null)
								{
									try
									{
										apps |= Convert.ToInt32(moduleObject.GetType().InvokeMember("SupportedApps", System.Reflection.BindingFlags.GetProperty, null, moduleObject, null));
									}
									finally
									{
										if (moduleObject != null)
											moduleObject.GetType().InvokeMember("Dispose", System.Reflection.BindingFlags.InvokeMethod, null, moduleObject, null);
									}
								}
							}
							else if (IndexOfADXString(bcName, "ADXRTDServerModule") >= 0)
								apps |= 1;
							else if (IndexOfADXString(bcName, "ADXXLLModule") >= 0)
								apps |= 1;
							else if (IndexOfADXString(bcName, "ADXSmartTagModule") >= 0)
								apps |= 1 + 2 + 4 + 8;
							else if ((IndexOfADXString(bcName, "ADXIEModule") >= 0) ||
								(IndexOfADXString(bcName, "ADXIEToolbarModule") >= 0) ||
								(IndexOfADXString(bcName, "ADXIEBarModule") >= 0))
								apps |= 0x40000000;
						}
					}

					// References found as files in the child domain's base directory are listed
					// directly, and the rest are resolved and walked by ScanDependencies; the
					// paths are then appended to dependencies with semicolons, in the SortedList's
					// name order.
					if (scanDependencies)
					{
						string dpPath;
						SortedList dpnList = new SortedList();
						System.Reflection.AssemblyName[] refAssemblies = asm.GetReferencedAssemblies();
						string adxPath = AppDomain.CurrentDomain.BaseDirectory;
						for (int i=0; i < refAssemblies.Length; i++)
						{
							dpPath = Path.Combine(adxPath, refAssemblies[i].Name + ".dll");
							if (System.IO.File.Exists(dpPath))
								dpnList[refAssemblies[i].Name] = dpPath;
							else
								ScanDependencies(refAssemblies[i], dpnList);
						}
						
						for (int i=0; i < dpnList.Count; i++)
						{
							if (dependencies != string.Empty)
								dependencies += ";";
							
							dependencies += dpnList.GetValueList()[i];
						}
					}
				}
			}
			catch (Exception ex)
			{
				e = new System.Exception(ex.Message);
			}
			finally
			{
				//close the assembly
				asm = null;
			}

			return e;
		}
		
		/// <summary>
		/// Loads a reference by full name and records its location under its simple name when it is
		/// outside the GAC, or in the GAC with a primary interop attribute or a company not
		/// containing the fixed publisher name; that publisher's GAC assemblies stop the walk.
		/// Otherwise, the first time a name is seen its references are scanned in turn, guarded by
		/// checkList.
		/// </summary>
		private void ScanDependencies(AssemblyName assembly, SortedList dpnList)
		{			
			bool Break = false;
			object[] attributes = null;
			// A reference that cannot be loaded throws here, and GetAssemblyInfo turns that into
			// its returned exception.
			System.Reflection.Assembly assemblyObj = AppDomain.CurrentDomain.Load(assembly.FullName);
			if (assemblyObj != null)
			{
				if (assemblyObj.GlobalAssemblyCache)
				{
					attributes = assemblyObj.GetCustomAttributes(false);
					for(int i=0; i < attributes.Length; i++)
					{
						if (attributes[i] is System.Runtime.InteropServices.PrimaryInteropAssemblyAttribute)
						{
							if (!dpnList.ContainsKey(assemblyObj.GetName().Name))
								dpnList[assemblyObj.GetName().Name] = assemblyObj.Location;
						}
						else if (attributes[i] is System.Reflection.AssemblyCompanyAttribute)
						{
							if (IndexOfADXString(((System.Reflection.AssemblyCompanyAttribute)attributes[i]).Company, "Microsoft") == -1)
							{
								if (!dpnList.ContainsKey(assemblyObj.GetName().Name))
									dpnList[assemblyObj.GetName().Name] = assemblyObj.Location;
							}
							else
							{
								Break = true;
								break;
							}
						}
					}
				}
				else
				{
					if (!dpnList.ContainsKey(assemblyObj.GetName().Name))
						dpnList[assemblyObj.GetName().Name] = assemblyObj.Location;
				}
			}

			if (!Break)
			{
				if (!checkList.ContainsKey(assemblyObj.GetName().Name))
				{
					checkList[assemblyObj.GetName().Name] = assemblyObj.Location;
					AssemblyName[] refAssemblies = assemblyObj.GetReferencedAssemblies();
					for (int i=0; i < refAssemblies.Length; i++)
					{
						ScanDependencies(refAssemblies[i], dpnList);
					}
				}
			}
		}

		//
		//	Return true if the assembly has types that inherit from the specified BaseClass
		//	Do reflect type defintions only (so as to not load code libraries!)
		//
		public static bool CollectAssemblyPublicTypes(
			string assemblyfile, 
			string baseClassFullName, 
			out string types)
		{
			// Same child-domain pattern as ExamineAssembly, calling GetAssemblyPublicClasses
			// through the proxy; returns true when at least one type name came back in types.
			Evidence securityInfo = null;
			System.AppDomain newDomain = null;
			Utilities proxy;
			string friendlyName = "adxdeployment";
			string absoluteAssemblyFile = Path.GetFullPath(assemblyfile);
			types = string.Empty;

			AppDomain ctrlDomain = null;
			try
			{
				AppDomainSetup domainInfo = new AppDomainSetup();
				domainInfo.ShadowCopyFiles = "false";
				domainInfo.ApplicationBase = Path.GetDirectoryName(assemblyfile);

				ctrlDomain = System.AppDomain.CurrentDomain;
				ctrlDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolveEventHandler);

				newDomain = System.AppDomain.CreateDomain(friendlyName, securityInfo, domainInfo);

				if (newDomain == null) 
					throw new System.ApplicationException("Unable to create an instance of the AppDomain class.");

				proxy = newDomain.CreateInstanceFromAndUnwrap(
					System.Reflection.Assembly.GetAssembly(typeof(Utilities)).Location, 
					typeof(Utilities).FullName) as Utilities;
				if(proxy != null)
				{
					Exception e = proxy.GetAssemblyPublicClasses(absoluteAssemblyFile, baseClassFullName, ref types);

					if(e != null) 
						throw e;
				}
				else
				{
					throw new System.ApplicationException("Unable to create proxy for the Registrator class.");
				}
			}
			finally
			{
				if (ctrlDomain != null)
					ctrlDomain.AssemblyResolve -= new ResolveEventHandler(AssemblyResolveEventHandler);

				if (newDomain != null)
					System.AppDomain.Unload(newDomain);
			}

			return !string.IsNullOrEmpty(types);
		}
		
		//
		//	Return true if the assembly has types that inherit from the specified BaseClass
		//	Do reflect type defintions only (so as to not load code libraries!)
		//
		public Exception GetAssemblyPublicClasses(string assemblyfile, string baseClassFullName, ref string types)
		{
			// Collects full names of public top-level classes joined by semicolons, for example
			// "A.B;A.C"; with a base-class name only classes whose direct base type's full name
			// matches, case-insensitively, are kept. GetTypes loads every type of the assembly,
			// and failures come back as a returned exception with the original message.
			Exception e = null;
			System.Reflection.Assembly asm = null;
			try
			{
				// open the assembly - don't lock it
				asm = LoadFrom(assemblyfile);
				if (asm != null)
				{
					foreach(Type t in asm.GetTypes()) 
					{
						//
						//	Is type a public type in a public class?
						//	Test for types that inherit from a specific base
						//
						if (t.IsClass == true && t.IsPublic == true)
						{
							if (!string.IsNullOrEmpty(baseClassFullName))
							{
								if (t.BaseType != null && CompareADXStrings(t.BaseType.FullName, baseClassFullName))
								{
									if (!string.IsNullOrEmpty(types))
										types += ";";			
									types += t.FullName;
								}
							}
							else
							{
								if (!string.IsNullOrEmpty(types))
									types += ";";			
								types += t.FullName;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				e = new System.Exception(ex.Message);
			}
			finally
			{
				//close the assembly
				asm = null;
			}

			return e;
		}
		
		#region Ftp Utilities
		
		/// <summary>
		/// Downloads the whole file at serverUri into memory and writes it to filePath;
		/// ftpAnonimous equal to 1 logs in as anonymous with the given password, and an empty
		/// password is sent as null.
		/// </summary>
		public static void FtpDownloadFile(string serverUri, string filePath, int ftpAnonimous, string ftpUserName, string ftpPassword)
		{
			//not supporting directories download
			using (WebClient client = new WebClient())
			{
				client.Credentials = new NetworkCredential(ftpAnonimous == 1 ? "anonymous" : ftpUserName,
					string.IsNullOrEmpty(ftpPassword) ? null : ftpPassword);

				byte[] newFileData = client.DownloadData(serverUri);
				SaveDataItem(filePath, newFileData);
			}
		}

		/// <summary>
		/// Builds a one-shot FTP request without keep-alive or SSL; passive mode is used only when
		/// ftpPassiveMode is 1.
		/// </summary>
		public static FtpWebRequest FtpGetRequest(string serverUri, ICredentials credentials, int ftpPassiveMode)
		{
			FtpWebRequest result = (FtpWebRequest) WebRequest.Create(serverUri);

			result.Credentials = credentials;
			result.KeepAlive = false;
			result.EnableSsl = false;
			result.UsePassive = ftpPassiveMode == 1;
			return result;
		}

		/// <summary>
		/// Issues a rename and treats any exception as failure; the response text is read only to
		/// complete the exchange.
		/// </summary>
		public static bool FtpFileRename(string sourceUri, string newFileName, ICredentials credentials, int ftpPassiveMode)
		{
			FtpWebRequest result = Utilities.FtpGetRequest(sourceUri, credentials, ftpPassiveMode);
			result.Credentials = credentials;
			result.Method = WebRequestMethods.Ftp.Rename;
			result.RenameTo = newFileName;
			try
			{
				string responseString = Utilities.FtpGetStringResponse(result);
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Any creation error, for example a directory that already exists, is ignored.
		/// </summary>
		public static void FtpCreateDirectory(string serverUri, ICredentials credentials, int ftpPassiveMode)
		{
			FtpWebRequest ftpRequest = Utilities.FtpGetRequest(serverUri, credentials, ftpPassiveMode);
			ftpRequest.Credentials = credentials;
			ftpRequest.Method = WebRequestMethods.Ftp.MakeDirectory;
			try
			{
				string responseString = Utilities.FtpGetStringResponse(ftpRequest);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Existence is judged by whether a size request succeeds; any error reads as false.
		/// </summary>
		public static bool FtpFileExists(string serverUri, ICredentials credentials, int ftpPassiveMode)
		{
			FtpWebRequest ftpRequest = Utilities.FtpGetRequest(serverUri, credentials, ftpPassiveMode);
			ftpRequest.Credentials = credentials;
			ftpRequest.Method = WebRequestMethods.Ftp.GetFileSize;
			try
			{
				string responseString = Utilities.FtpGetStringResponse(ftpRequest);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Trailing whitespace is trimmed from the URI before the request is built.
		/// </summary>
		public static bool FtpDeleteFile(string serverUri, ICredentials credentials, int ftpPassiveMode)
		{
			string objectPath = serverUri.TrimEnd();
			FtpWebRequest ftpRequest = Utilities.FtpGetRequest(objectPath, credentials, ftpPassiveMode);
			ftpRequest.Credentials = credentials;
			ftpRequest.Method = WebRequestMethods.Ftp.DeleteFile;
			try
			{
				string responseString = Utilities.FtpGetStringResponse(ftpRequest);
			}
			catch
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// A successful listing means the directory exists; on failure a working-directory request
		/// is still sent, its result ignored, and false returned.
		/// </summary>
		public static bool FtpDirectoryExists(string serverUri, ICredentials credentials, int ftpPassiveMode)
		{
			if (Utilities.FtpGetDirectoryList(serverUri, credentials, ftpPassiveMode) == null)
			{
				FtpWebRequest ftpRequest = Utilities.FtpGetRequest(serverUri, credentials, ftpPassiveMode);
				ftpRequest.Credentials = credentials;
				ftpRequest.Method = WebRequestMethods.Ftp.PrintWorkingDirectory;
				try
				{
					string responseString = Utilities.FtpGetStringResponse(ftpRequest);
				}
				catch (Exception)
				{
				}
				return false;
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// Returns the listing split on '\n', keeping any trailing '\r' on each name and a final
		/// empty entry when the text ends in a newline, or null on any failure.
		/// </summary>
		public static string[] FtpGetDirectoryList(string serverUri, ICredentials credentials, int ftpPassiveMode)
		{
			string[] ftpDirectoryList = null;
			FtpWebRequest ftpRequest = Utilities.FtpGetRequest(serverUri, credentials, ftpPassiveMode);
			ftpRequest.Method = WebRequestMethods.Ftp.ListDirectory;
			ftpRequest.Credentials = (ICredentials) credentials;
			try
			{
				FtpWebResponse ftpResponse = (FtpWebResponse) ftpRequest.GetResponse();
				Stream responseStream = ftpResponse.GetResponseStream();
				StreamReader responseStringReader = new StreamReader(responseStream, Encoding.Default);
				ftpDirectoryList = responseStringReader.ReadToEnd().Split(new char[] {'\n'});
				ftpResponse.Close();
			}
			catch (Exception)
			{
				return null;
			}
			return ftpDirectoryList;
		}

		/// <summary>
		/// Sends the request and returns the whole response body as text; errors from GetResponse
		/// propagate, and the helpers above use them as their failure signal.
		/// </summary>
		public static string FtpGetStringResponse(FtpWebRequest ftpRequest)
		{
			string result = "";
			using (FtpWebResponse ftpResponse = (FtpWebResponse) ftpRequest.GetResponse())
			{
				using (Stream responseStream = ftpResponse.GetResponseStream())
				{
					using (StreamReader responseStringReader = new StreamReader(responseStream))
					{
						result = responseStringReader.ReadToEnd();
						responseStringReader.Close();
					}
					responseStream.Close();
				}
				ftpResponse.Close();
			}
			return result;
		}

		#endregion			//Ftp Utilities

		/// <summary>
		/// Formats a header sentence, a dash rule as long as that sentence, the exception text and
		/// the rule again. Example: header "Save" gives "Save. Detailed technical information
		/// follows &gt;&gt;", 47 characters, so each rule is 47 dashes.
		/// </summary>
		public static string ExceptionToMore(string headerText, Exception objException)
		{
			StringBuilder sb = new StringBuilder();
			string textBody = headerText + ". " + "Detailed technical information follows >>";
			sb.Append(textBody + System.Environment.NewLine);
			string lineString = string.Empty;
			for (int i = 0; i < textBody.Length; i++)
			{
				lineString += '-';
			}

			sb.Append(lineString + System.Environment.NewLine);
			sb.Append(ADXExceptionManager.GetErrorText(objException));
			sb.Append(lineString + System.Environment.NewLine);
			return sb.ToString();
		}

		/// <summary>
		/// With no exception, traces source when it is non-empty; with one, traces the
		/// ExceptionToMore text, which always contains the header sentence and so is never empty.
		/// </summary>
		public static void ReportError(string source, Exception e)
		{
			if (e == null)
			{
				if (!string.IsNullOrEmpty(source))
				{
					Trace.WriteLine(source);
				}
			}
			else
			{
				string more = Utilities.ExceptionToMore(source, e);
				// Message cannot be empty
				if (!string.IsNullOrEmpty(more))
				{
					Trace.WriteLine(more);
				}
			}
		}

		#region Clr Version

		/// <summary>
		/// Example: runtime 4.0.30319.42000 gives "4.0.30319.0".
		/// </summary>
		public static string GetClrVersion()
		{
			Version clrVersion = Environment.Version;
			clrVersion = new Version(clrVersion.Major, clrVersion.Minor, clrVersion.Build, 0);		// Elminating Revision
			return clrVersion.ToString();
		}

		public static int GetClrMajorVersion()
		{
			Version clrVersion = Environment.Version;
			return clrVersion.Major;
		}

		#endregion			// Clr Version


		/// <summary>
		/// Tries to open each adxloader* file beside the module's assembly for exclusive read-write
		/// access, clearing and restoring the read-only flag around the attempt; an IOException
		/// means another holder and returns true. Any other error, such as access denied, also
		/// returns true, while no matching files or all opens succeeding gives false.
		/// </summary>
		public static bool IsLoaderLocked(object module)
		{
			if (module == null)
				return false;

			try
			{
				FileStream stream = null;
				FileInfo finfo = null;

				Uri uri = new Uri(module.GetType().Assembly.CodeBase);
				string[] files = Directory.GetFiles(Path.GetDirectoryName(uri.LocalPath), "adxloader*");
				foreach (string file in files)
				{
					bool isReadOnly = false;
					finfo = new FileInfo(file);
					try
					{
                        //we should not require additional permissions to check whether the file is locked or not
						if (finfo.IsReadOnly)
						{
							finfo.IsReadOnly = false;
							isReadOnly = true;
						}
						stream =finfo.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
					}
					catch (IOException)
					{
						return true;
					}
					finally
					{
						if (isReadOnly)
							finfo.IsReadOnly = true;

						if (stream != null)
							stream.Close();
					}
				}
			}
			catch (Exception )
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Wraps the Guid constructor; only a FormatException returns false, so a null string
		/// throws ArgumentNullException to the caller.
		/// </summary>
		public static bool TryParseGuid(string guidString, out Guid guid)
		{
			guid = new Guid();
			try
			{
				guid = new Guid(guidString);
				return true;
			}
			catch (System.FormatException)
			{
				guid = new Guid();
				return false;
			}

		}

		#region Public fields
		/// <summary>
		/// Culture used by each comparison, search and case helper in this class; it is a mutable
		/// public static, so assigning it changes their behavior for the whole AppDomain.
		/// </summary>
		public static CultureInfo ADXCultureInfo = CultureInfo.InvariantCulture;

		/// <summary>
		/// Name of the manifest element that IsNetworkDeployed, GetProductCode and
		/// GetInstallationUrl read installer settings from.
		/// </summary>
		private static readonly string installerAttributeName = "msi";
		#endregion
	}
}
