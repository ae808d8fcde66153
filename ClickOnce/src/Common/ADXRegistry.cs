/*
 * Wraps registry access in two ways. Instances hold a chain of managed RegistryKey objects opened
 * or created from a root. Static helpers call the native registry API directly, with a redirect
 * flag chosen by their 32 or 64 entry point. An instance starts at its root; OpenKey and CreateKey
 * replace its current key and record every key they open in a list, which Free closes in reverse.
 * The static helpers that take a root enum work under that root and an optional path and close any
 * path handle they open, while the overloads taking an ADXRegistryKey return a new key object for
 * the child. RecursiveMode is copied into each instance when it is built, as is ThrowOnError for
 * the root properties.
 */
#region using

using System;
using System.Collections;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.ComponentModel;

#endregion

namespace ObroVik.Projects.Common {

    #region Interfaces

    [ComVisible(false)]
    internal class ADXRegistry : IDisposable {
        /// <summary>
        /// Native code for a missing key or value; the open paths treat it as an ordinary miss
        /// rather than an error, even when errors are to be thrown.
        /// </summary>
        private const int ERROR_FILE_NOT_FOUND = 2;

        #region Fields

        #region private

        /// <summary>
        /// Every RegistryKey this instance opened or created, in opening order; the root is never
        /// added, so Free never closes it.
        /// </summary>
        private ArrayList keys;
        /// <summary>
        /// Chosen per instance: true walks the path one segment at a time, false passes the whole
        /// path to a single call.
        /// </summary>
        public bool recursive;
        private RegistryKey rootKey;
        /// <summary>
        /// Result of the last OpenKey or CreateKey; null after a failed one, and the root until
        /// either is called.
        /// </summary>
        private RegistryKey currentKey;
        private bool throwErrors;

        #endregion

        #endregion

        /// <summary>
        /// Read only when an instance or key object is built, so changing these later does not
        /// alter existing ones.
        /// </summary>
        public static bool RecursiveMode;
        public static bool ThrowOnError;

        #region CTRs
        private ADXRegistry(RegistryKey rootKey, bool recursive, bool throwErrors) {
            this.rootKey = rootKey;
            this.recursive = recursive;
            this.throwErrors = throwErrors;
            keys = new ArrayList();

            // Starting at the root lets CurrentKey be used by OpenSubKey and CreateSubKey before
            // any key is opened.
            currentKey = this.rootKey;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Each access builds a new instance with its own key list, so two reads give two
        /// independent wrappers.
        /// </summary>
        public static ADXRegistry ClassesRoot { get { return new ADXRegistry(Registry.ClassesRoot, RecursiveMode, ThrowOnError); } }
        public static ADXRegistry CurrentUser { get { return new ADXRegistry(Registry.CurrentUser, RecursiveMode, ThrowOnError); } }
        public static ADXRegistry LocalMachine { get { return new ADXRegistry(Registry.LocalMachine, RecursiveMode, ThrowOnError); } }
        public static ADXRegistry Users { get { return new ADXRegistry(Registry.Users, RecursiveMode, ThrowOnError); } }

        /// <summary>
        /// The 32 and 64 variants of each root differ only in the fifth constructor argument; each
        /// access returns a new key object.
        /// </summary>
        public static ADXRegistryKey ClassesRoot32 { get { return new ADXRegistryKey(WinAPI.HKCR, ADXRegistryRootKeys.rrkClassesRoot, String.Empty, false, false, true, ThrowOnError); } }
        public static ADXRegistryKey CurrentUser32 { get { return new ADXRegistryKey(WinAPI.HKCU, ADXRegistryRootKeys.rrkCurrentUser, String.Empty, false, false, true, ThrowOnError); } }
        public static ADXRegistryKey LocalMachine32 { get { return new ADXRegistryKey(WinAPI.HKLM, ADXRegistryRootKeys.rrkLocalMachine, String.Empty, false, false, true, ThrowOnError); } }
        public static ADXRegistryKey Users32 { get { return new ADXRegistryKey(WinAPI.HKU, ADXRegistryRootKeys.rrkUsers, String.Empty, false, false, true, ThrowOnError); } }
        public static ADXRegistryKey CurrentConfig32 { get { return new ADXRegistryKey(WinAPI.HKCC, ADXRegistryRootKeys.rrkCurrentConfig, String.Empty, false, false, true, ThrowOnError); } }
        public static ADXRegistryKey DynData32 { get { return new ADXRegistryKey(WinAPI.HKDD, ADXRegistryRootKeys.rrkDynData, String.Empty, false, false, true, ThrowOnError); } }
        public static ADXRegistryKey PerformanceData32 { get { return new ADXRegistryKey(WinAPI.HKPD, ADXRegistryRootKeys.rrkPerformanceData, String.Empty, false, false, true, ThrowOnError); } }

        public static ADXRegistryKey ClassesRoot64 { get { return new ADXRegistryKey(WinAPI.HKCR, ADXRegistryRootKeys.rrkClassesRoot, String.Empty, false, true, true, ThrowOnError); } }
        public static ADXRegistryKey CurrentUser64 { get { return new ADXRegistryKey(WinAPI.HKCU, ADXRegistryRootKeys.rrkCurrentUser, String.Empty, false, true, true, ThrowOnError); } }
        public static ADXRegistryKey LocalMachine64 { get { return new ADXRegistryKey(WinAPI.HKLM, ADXRegistryRootKeys.rrkLocalMachine, String.Empty, false, true, true, ThrowOnError); } }
        public static ADXRegistryKey Users64 { get { return new ADXRegistryKey(WinAPI.HKU, ADXRegistryRootKeys.rrkUsers, String.Empty, false, true, true, ThrowOnError); } }
        public static ADXRegistryKey CurrentConfig64 { get { return new ADXRegistryKey(WinAPI.HKCC, ADXRegistryRootKeys.rrkCurrentConfig, String.Empty, false, true, true, ThrowOnError); } }
        public static ADXRegistryKey DynData64 { get { return new ADXRegistryKey(WinAPI.HKDD, ADXRegistryRootKeys.rrkDynData, String.Empty, false, true, true, ThrowOnError); } }
        public static ADXRegistryKey PerformanceData64 { get { return new ADXRegistryKey(WinAPI.HKPD, ADXRegistryRootKeys.rrkPerformanceData, String.Empty, false, true, true, ThrowOnError); } }

        /// <summary>
        /// Lets OpenSubKey and CreateSubKey give a child the parent's error setting.
        /// </summary>
        internal bool ThrowErrors { get { return throwErrors; } }
        #endregion

        #region Destructors

        /// <summary>
        /// Passes false, so the finalizer closes nothing; keys are released only through
        /// IDisposable.Dispose or the Free calls in OpenKey and CreateKey.
        /// </summary>
        ~ADXRegistry() { Dispose(false); }

        #endregion

        #region Methods

        #region Interface Members

        #region IDisposable Members

        /// <summary>
        /// Explicit implementation, so callers reach it through a using block or a cast to
        /// IDisposable.
        /// </summary>
        void IDisposable.Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing) { if (disposing) Free(); }

        #endregion

        #endregion

        private void Free() {
            //close the keys in reverse order
            RegistryKey key;
            // Reverse order closes each child before the parent it was opened from, e.g. for A\B\C
            // the list is A, B, C and C closes first.
            for (int i = keys.Count - 1; i >= 0; i--) {
                key = keys[i] as RegistryKey;
                if (key != null) {
                    key.Close();
                    ((IDisposable)key).Dispose();
                }
            }
            // Clearing lets the same instance be reused by the next OpenKey or CreateKey.
            keys.Clear();
        }
        public RegistryKey CurrentKey { get { return currentKey; } }

        /// <summary>
        /// The child is rooted at rootKey's current key, which stays in rootKey's list; the child
        /// never closes it, so it is valid only while rootKey has not freed or disposed its keys.
        /// The static RecursiveMode, not rootKey's own setting, decides how the child walks the
        /// path. If rootKey has no current key, the child's open fails inside its catch block.
        /// </summary>
        public static ADXRegistry OpenSubKey(ADXRegistry rootKey, string name, bool writable) {
            ADXRegistry r = new ADXRegistry(rootKey.CurrentKey, RecursiveMode, rootKey.ThrowErrors);
            return r.OpenKey(name, writable);
        }
        /// <summary>
        /// Same ownership as OpenSubKey: the new instance creates under rootKey's current key
        /// without taking ownership of it.
        /// </summary>
        public static ADXRegistry CreateSubKey(ADXRegistry rootKey, string name) {
            ADXRegistry r = new ADXRegistry(rootKey.CurrentKey, RecursiveMode, rootKey.ThrowErrors);
            return r.CreateKey(name);
        }
        /// <summary>
        /// Always returns this; success shows only as a non-null CurrentKey. Keys from an earlier
        /// call are closed first, so a RegistryKey taken from CurrentKey before this call is closed
        /// by it.
        /// </summary>
        public ADXRegistry OpenKey(string name, bool writable) {
            currentKey = null;
            Free();

            //recursively open the keys
            if (recursive) {
                // Split always yields at least one element, so the Length check always passes;
                // "Software\Vendor\App" gives three segments, each opened under the previous one.
                string[] names = name.Split('\\');
                if (names.Length > 0) {
                    try {
                        // The walk starts from the instance's root each time, not from the
                        // previous current key.
                        currentKey = rootKey;
                        for (int i = 0; i < names.Length; i++) {
                            currentKey = currentKey.OpenSubKey(names[i], writable);
                            // A missing segment stops the walk with currentKey null; the keys
                            // already opened stay in the list until the Free below.
                            if (currentKey == null) break;
                            // Intermediate keys are recorded too, so all of them are closed
                            // together by Free.
                            keys.Add(currentKey);
                        }
                    }
                    catch (Exception e) {
                        currentKey = null;
                        if (throwErrors) {
                            if (e is Win32Exception) {
                                // With throwErrors on, a missing key still ends with a null
                                // CurrentKey rather than an exception.
                                if ((e as Win32Exception).NativeErrorCode != ERROR_FILE_NOT_FOUND) {
                                    throw new Exception("OpenKey failed.", e);
                                }
                            }
                            else {
                                throw new Exception("OpenKey failed.", e);
                            }
                        }
                    }
                }
            }
            else {
                //normally open only the last one
                try {
                    // The whole path is opened under the root in one call, so only the final key
                    // is held.
                    currentKey = rootKey.OpenSubKey(name, writable);
                    if (currentKey != null) keys.Add(currentKey);
                }
                catch (Exception e) {
                    currentKey = null;
                    if (throwErrors) {
                        if (e is Win32Exception) {
                            if ((e as Win32Exception).NativeErrorCode != ERROR_FILE_NOT_FOUND) {
                                throw new Exception("OpenKey failed.", e);
                            }
                        }
                        else {
                            throw new Exception("OpenKey failed.", e);
                        }
                    }
                }
            }

            // On any failure the partially opened chain is closed at once, leaving the instance
            // with an empty list.
            if (currentKey == null) Free();
            return this;
        }
        /// <summary>
        /// Mirrors OpenKey but creates missing keys; unlike OpenKey, every exception is wrapped and
        /// rethrown when errors are to be thrown, including a not-found code.
        /// </summary>
        public ADXRegistry CreateKey(string name) {
            Free();
            currentKey = null;

            //recursively create the keys
            if (recursive) {
                string[] names = name.Split('\\');
                if (names.Length > 0) {
                    try {
                        currentKey = rootKey;
                        for (int i = 0; i < names.Length; i++) {
                            // Each segment is created or opened under the previous one, so for
                            // "A\B" both A and B are held in the list.
                            currentKey = currentKey.CreateSubKey(names[i]);
                            if (currentKey == null) break;
                            keys.Add(currentKey);
                        }
                    }
                    catch (Exception e) {
                        currentKey = null;
                        if (throwErrors) throw new Exception("CreateKey failed.", e);
                    }
                }
            }
            else {
                //normally create only the last one
                try {
                    currentKey = rootKey.CreateSubKey(name);
                    if (currentKey != null) keys.Add(currentKey);
                }
                catch (Exception e) {
                    currentKey = null;
                    if (throwErrors) throw new Exception("CreateKey failed.", e);
                }
            }

            // Frees the handles of keys created before a failure; the keys themselves remain in
            // the registry.
            if (currentKey == null) Free();

            return this;
        }
        /// <summary>
        /// Only reports whether the key could be created; the new handle is closed before
        /// returning.
        /// </summary>
        public static bool CreateKey32(ADXRegistryRootKeys hRoot, string strPath, string NewKeyName,
            bool throwErrors) {
            return CreateKeyInternal(hRoot, strPath, NewKeyName, WinAPI.KEY_WOW64_32KEY, throwErrors);
        }
        public static bool CreateKey64(ADXRegistryRootKeys hRoot, string strPath, string NewKeyName,
            bool throwErrors) {
            return CreateKeyInternal(hRoot, strPath, NewKeyName, WinAPI.KEY_WOW64_64KEY, throwErrors);
        }

        /// <summary>
        /// hKey starts as the root handle so that an empty strPath creates NewKeyName directly
        /// under the root; hRootKey records whether hKey was opened here and must be closed in
        /// finally. With throwErrors, a missing strPath returns false instead of throwing, while
        /// any other failure throws Win32Exception.
        /// </summary>
        private static bool CreateKeyInternal(ADXRegistryRootKeys hRoot, string strPath, string NewKeyName,
            int x64Redirect, bool throwErrors) {
            int hTargetKey;
            int res;

            var hRootKey = false;
            var hKey = (int)hRoot;

            try {
                if (!Utilities.IsNullOrEmpty(strPath)) {
                    // Reset to 0 first so that, when the open does not supply a handle, the hKey
                    // != 0 check skips the create.
                    hKey = 0;
                    res = WinAPI.RegOpenKeyEx((int)hRoot, ref strPath, 0,
                        WinAPI.KEY_READ | WinAPI.KEY_WRITE | x64Redirect, ref hKey);
                    if (res == WinAPI.ERROR_SUCCESS) hRootKey = true;
                    else if (throwErrors && res != ERROR_FILE_NOT_FOUND)
                        throw new Win32Exception(res);
                }

                if (hKey != 0) {
                    hTargetKey = 0;
                    var dwOptions = 0;
                    res = WinAPI.RegCreateKeyEx(hKey, ref NewKeyName, 0, IntPtr.Zero, WinAPI.REG_OPTION_NON_VOLATILE,
                        WinAPI.KEY_READ | WinAPI.KEY_WRITE | x64Redirect, IntPtr.Zero, ref hTargetKey, ref dwOptions);

                    if (res == WinAPI.ERROR_SUCCESS) {
                        // Only existence is wanted, so the created handle is closed right away.
                        WinAPI.RegCloseKey(hTargetKey);
                        return true;
                    }

                    if (throwErrors) throw new Win32Exception(res);
                }
            }
            finally {
                if (hRootKey) WinAPI.RegCloseKey(hKey);
            }
            return false;
        }
        /// <summary>
        /// Uses the redirect flag and error setting stored in hRoot, so a key created this way
        /// stays in the same registry view as its parent.
        /// </summary>
        public static ADXRegistryKey CreateKey(ADXRegistryKey hRoot, string NewKeyName) {
            return CreateKeyInternal(hRoot, NewKeyName, hRoot.Wow32_64, hRoot.ThrowErrors);
        }
        private static ADXRegistryKey CreateKeyInternal(ADXRegistryKey hRoot, string NewKeyName,
            int x64Redirect, bool throwErrors) {
            // A parent whose handle is 0 yields null without calling the API, even when errors are
            // to be thrown.
            var hKey = hRoot.HKey;
            if (hKey != 0) {
                int hTargetKey;
                int res;
                hTargetKey = 0;
                var dwOptions = 0;
                res = WinAPI.RegCreateKeyEx(hKey, ref NewKeyName, 0, IntPtr.Zero, WinAPI.REG_OPTION_NON_VOLATILE,
                    WinAPI.KEY_READ | WinAPI.KEY_WRITE | x64Redirect, IntPtr.Zero, ref hTargetKey, ref dwOptions);
                if (res == WinAPI.ERROR_SUCCESS) {
                    var name = NewKeyName;
                    // The child's Name is the parent's path joined with a backslash, e.g. parent
                    // "Software\Vendor" and "App" give "Software\Vendor\App"; a parent with an
                    // empty Name gives just "App".
                    if (!Utilities.IsNullOrEmpty(hRoot.Name)) name = hRoot.Name + @"\" + name;
                    // The returned key holds the new native handle; closing it is left to the
                    // returned object and its caller.
                    return new ADXRegistryKey(hTargetKey, hRoot.BaseKey, name, true, true, true, hRoot.ThrowErrors);
                }
                if (throwErrors) throw new Win32Exception(res);
            }
            return null;
        }
        public static ADXRegistryKey OpenKey(ADXRegistryKey hRoot, string subKeyName,
            bool writable) {
            return OpenKeyInternal(hRoot, subKeyName, writable, hRoot.Wow32_64, hRoot.ThrowErrors);
        }
        /// <summary>
        /// Read access is always requested and write access only when writable is true; the same
        /// flag is stored in the returned key. A missing subkey returns null without throwing, and
        /// other failures throw only when throwErrors is set.
        /// </summary>
        private static ADXRegistryKey OpenKeyInternal(ADXRegistryKey hRoot, string subKeyName,
            bool writable, int x64Redirect, bool throwErrors) {
            var hKey = hRoot.HKey;
            if (hKey != 0) {
                var hTargetKey = 0;
                var wOptions = WinAPI.KEY_READ | x64Redirect;
                if (writable) wOptions |= WinAPI.KEY_WRITE;
                var res = WinAPI.RegOpenKeyEx(hKey, ref subKeyName, 0, wOptions, ref hTargetKey);
                if (res == WinAPI.ERROR_SUCCESS) {
                    var name = subKeyName;
                    if (!Utilities.IsNullOrEmpty(hRoot.Name)) name = hRoot.Name + @"\" + name;
                    return new ADXRegistryKey(hTargetKey, hRoot.BaseKey, name, true, true, writable, hRoot.ThrowErrors);
                }
                if (throwErrors && res != ERROR_FILE_NOT_FOUND)
                    throw new Win32Exception(res);
            }
            return null;
        }
        /// <summary>
        /// Passes 512 as the redirect flag where DeleteKey64 passes 256; the value is ORed into the
        /// access masks and given to RegDeleteKeyEx.
        /// </summary>
        public static bool DeleteKey32(ADXRegistryRootKeys hRoot, string strPath, bool recursive) {
            return DeleteKeyInternal(hRoot, strPath, recursive, 512);
        }
        public static bool DeleteKey64(ADXRegistryRootKeys hRoot, string strPath, bool recursive) {
            return DeleteKeyInternal(hRoot, strPath, recursive, 256);
        }
        /// <summary>
        /// Returns 0 when the query fails, so callers treat an unreadable key as having no subkeys
        /// and do not recurse into it.
        /// </summary>
        private static int GetSubKeysCount(int hSubKey) {
            int retCode;
            int dwSubKeys = 0, dwDummy = 0, dwValues = 0, dwOptions = 0;
            retCode = WinAPI.RegQueryInfoKey(hSubKey, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                ref dwSubKeys, ref dwOptions, IntPtr.Zero, ref dwValues, ref dwDummy, ref dwDummy, IntPtr.Zero,
                IntPtr.Zero);
            if (retCode == WinAPI.ERROR_SUCCESS) return dwSubKeys;
            return 0;
        }

        /// <summary>
        /// Deletes every subkey below hRootKey, depth first, but not hRootKey itself; the caller
        /// deletes that key after this returns.
        /// </summary>
        private static void DeleteKeyTree(int hRootKey, int x64Redirect, bool is64Bits) {
            string keyName;
            var hKey = 0;
            var keysCount = GetSubKeysCount(hRootKey);

            if (keysCount > 0) {
                const int MAX_SIZE = 255;
                // Room for 255 UTF-16 characters, two bytes each.
                var lpName = Marshal.AllocHGlobal(MAX_SIZE * 2);
                var lpFT = new System.Runtime.InteropServices.ComTypes.FILETIME();

                try {
                    var sizeName = 0;
                    var subKeys = new ArrayList();
                    var options = WinAPI.KEY_READ | WinAPI.KEY_WRITE | x64Redirect;
                    // Keys are only collected here and deleted in the second loop, so enumeration
                    // by index i sees an unchanged set of subkeys.
                    for (var i = 0; i < keysCount; i++) {
                        // sizeName is in-out, so it is reset to the buffer size in characters
                        // before each call.
                        sizeName = MAX_SIZE;
                        if (WinAPI.RegEnumKeyEx(hRootKey, i, lpName, ref sizeName, IntPtr.Zero, IntPtr.Zero,
                            IntPtr.Zero, ref lpFT) !=
                            WinAPI.ERROR_SUCCESS)
                            continue;
                        keyName = Marshal.PtrToStringUni(lpName);
                        if (WinAPI.RegOpenKeyEx(hRootKey, ref keyName, 0, options, ref hKey) !=
                            WinAPI.ERROR_SUCCESS) continue;
                        subKeys.Add(keyName);
                        // Recursing before the delete loop empties each subkey so that the later
                        // delete of that subkey can succeed.
                        if (GetSubKeysCount(hKey) > 0)
                            DeleteKeyTree(hKey, x64Redirect, is64Bits);

                        WinAPI.RegCloseKey(hKey);
                    }
                    // now delete them in one pass
                    for (var i = 0; i < subKeys.Count; i++) {
                        keyName = (string)subKeys[i];
                        // Return codes are ignored, so a subkey that fails to delete does not stop
                        // the others.
                        if (is64Bits)
                            WinAPI.RegDeleteKeyEx(hRootKey, ref keyName, x64Redirect, 0);
                        else
                            WinAPI.RegDeleteKey(hRootKey, ref keyName);
                    }
                }
                finally {
                    // The unmanaged name buffer is freed even if a call throws.
                    if (lpName != IntPtr.Zero) Marshal.FreeHGlobal(lpName);
                }
            }
        }

        /// <summary>
        /// An empty strPath returns false without deleting anything, so a root is never deleted.
        /// With recursive set, the subtree is emptied first and then the key itself is deleted; the
        /// result reflects only that last delete.
        /// </summary>
        private static bool DeleteKeyInternal(ADXRegistryRootKeys hRoot, string strPath, bool recursive,
            int x64Redirect) {
            var is64BitsOS = true;
            // When this returns true, the redirect-aware RegDeleteKeyEx is used here and in
            // DeleteKeyTree; otherwise RegDeleteKey is called without the flag.
            var is64Bits = Utilities.CheckSystemWow64Support(ref is64BitsOS);

            if (!Utilities.IsNullOrEmpty(strPath)) {
                if (recursive) {
                    var hKey = 0;
                    var hRootKey = (int)hRoot;
                    var res = WinAPI.RegOpenKeyEx(hRootKey, ref strPath, 0,
                        WinAPI.KEY_READ | WinAPI.KEY_WRITE | x64Redirect, ref hKey);
                    if (res == WinAPI.ERROR_SUCCESS) {
                        DeleteKeyTree(hKey, x64Redirect, is64Bits);
                        WinAPI.RegCloseKey(hKey);
                    }
                }

                // If the open above fails, the subtree is left as is and this final delete alone
                // decides the result.
                if (is64Bits) {
                    if (WinAPI.RegDeleteKeyEx((int)hRoot, ref strPath, x64Redirect, 0) == WinAPI.ERROR_SUCCESS)
                        return true;
                }
                else {
                    if (WinAPI.RegDeleteKey((int)hRoot, ref strPath) == WinAPI.ERROR_SUCCESS)
                        return true;
                }
            }
            return false;
        }
        public static bool SetValue32(ADXRegistryRootKeys hRoot, string strPath, string strValue, object value,
            bool throwErrors) {
            return SetValueInternal(hRoot, strPath, strValue, value, 512, throwErrors);
        }
        public static bool SetValue64(ADXRegistryRootKeys hRoot, string strPath, string strValue, object value,
            bool throwErrors) {
            return SetValueInternal(hRoot, strPath, strValue, value, 256, throwErrors);
        }

        /// <summary>
        /// Opens strPath, or uses the root handle when strPath is empty, converts value to native
        /// bytes by its type, and writes it under strValue. The buffer and any handle opened here
        /// are released in finally.
        /// </summary>
        private static bool SetValueInternal(ADXRegistryRootKeys hRoot, string strPath, string strValue, object value,
            int x64Redirect, bool throwErrors) {
            int res;

            var hRootKey = false;
            var hKey = (int)hRoot;
            var ptr = IntPtr.Zero;

            try {
                if (!Utilities.IsNullOrEmpty(strPath)) {
                    hKey = 0;
                    res = WinAPI.RegOpenKeyEx((int)hRoot, ref strPath, 0,
                        WinAPI.KEY_READ | WinAPI.KEY_WRITE | x64Redirect, ref hKey);
                    if (res == WinAPI.ERROR_SUCCESS) hRootKey = true;
                    else if (throwErrors && res != ERROR_FILE_NOT_FOUND)
                        throw new Win32Exception(res);
                }

                if (hKey != 0) {
                    int valueSize = 0, valueType = 0;

                    // string, byte[], int, uint, long and ulong are handled; any other value
                    // leaves valueType 0, so nothing is written and false is returned.
                    if (value is string) {
                        valueType = WinAPI.REG_SZ;
                        ptr = Marshal.StringToHGlobalUni((string)value);
                        // The byte count includes the terminating null: "abc" gives (3 + 1) * 2 =
                        // 8 bytes of UTF-16.
                        valueSize = (((string)value).Length + 1) * sizeof(byte) * 2;
                    }
                    else if (value is byte[]) {
                        valueType = WinAPI.REG_BINARY;
                        valueSize = ((byte[])value).Length * sizeof(byte);
                        ptr = Marshal.AllocHGlobal(valueSize);
                        Marshal.Copy((byte[])value, 0, ptr, valueSize);
                    }
                    else if (value is int || value is uint) {
                        valueType = WinAPI.REG_DWORD;
                        valueSize = Marshal.SizeOf(typeof(int));
                        ptr = Marshal.AllocHGlobal(valueSize);
                        // A boxed uint must be unboxed as uint before converting to int, since
                        // unboxing it directly as int throws InvalidCastException; the long branch
                        // below does the same for ulong.
                        Marshal.WriteInt32(ptr, value is uint ? (int)(uint)value : (int)value);
                    }
                    else if (value is long || value is ulong) {
                        valueType = WinAPI.REG_QWORD;
                        valueSize = Marshal.SizeOf(typeof(long));
                        ptr = Marshal.AllocHGlobal(valueSize);
                        Marshal.WriteInt64(ptr, value is ulong ? (long)(ulong)value : (long)value);
                    }

                    if (valueType != 0) {
                        res = WinAPI.RegSetValueEx(hKey, ref strValue, 0, valueType, ptr, valueSize);

                        // A failed write returns false, or throws Win32Exception with the native
                        // code when errors are to be thrown.
                        if (res == WinAPI.ERROR_SUCCESS) return true;

                        if (throwErrors) throw new Win32Exception(res);
                    }
                }
            }
            finally {
                if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr);
                if (hRootKey) WinAPI.RegCloseKey(hKey);
            }
            return false;
        }
        public static bool GetValue32(ADXRegistryRootKeys hRoot, string strPath, string strValue, ref object value) {
            return GetValueInternal(hRoot, strPath, strValue, ref value, 512);
        }
        public static bool GetValue64(ADXRegistryRootKeys hRoot, string strPath, string strValue, ref object value) {
            return GetValueInternal(hRoot, strPath, strValue, ref value, 256);
        }

        /// <summary>
        /// Reads in two calls: the first passes a null buffer to learn the type and byte size, the
        /// second fills a buffer of that size. Failures never throw; they return false and leave
        /// value unchanged.
        /// </summary>
        public static bool GetValueInternal(ADXRegistryRootKeys hRoot, string strPath, string strValue, ref object value,
            int x64Redirect) {
            var hRootKey = false;
            var hKey = (int)hRoot;
            var ptr = IntPtr.Zero;
            try {
                if (!Utilities.IsNullOrEmpty(strPath)) {
                    hKey = 0;
                    // No error setting applies here; a failed open leaves hKey 0 and the method
                    // returns false.
                    if (WinAPI.RegOpenKeyEx((int)hRoot, ref strPath, 0,
                        WinAPI.KEY_READ | x64Redirect, ref hKey) == WinAPI.ERROR_SUCCESS)
                        hRootKey = true;
                }

                if (hKey != 0) {
                    int pSizeBytes = 0, pType = 0;
                    if (WinAPI.RegQueryValueEx(hKey, ref strValue, 0, ref pType, IntPtr.Zero, ref pSizeBytes) ==
                        WinAPI.ERROR_SUCCESS)
                        ptr = Marshal.AllocHGlobal(pSizeBytes);

                    // A zero type or a failed size query skips the read.
                    if (pType != 0 && ptr != IntPtr.Zero)
                        if (WinAPI.RegQueryValueEx(hKey, ref strValue, 0, ref pType, ptr, ref pSizeBytes) ==
                            WinAPI.ERROR_SUCCESS) {
                            // PtrToStringAuto stops at the first null character, so for a
                            // multi-string value only the first string is returned.
                            if (pType == WinAPI.REG_SZ || pType == WinAPI.REG_EXPAND_SZ || pType == WinAPI.REG_MULTI_SZ)
                                value = Marshal.PtrToStringAuto(ptr);
                            else if (pType == WinAPI.REG_BINARY) {
                                // The array length is the byte size reported by the query, e.g. a
                                // 16-byte binary value yields a 16-element array.
                                value = new byte[pSizeBytes];
                                Marshal.Copy(ptr, (byte[])value, 0, pSizeBytes);
                            }
                            else if (pType == WinAPI.REG_DWORD)
                                value = Marshal.ReadInt32(ptr, 0);
                            else if (pType == WinAPI.REG_QWORD)
                                value = Marshal.ReadInt64(ptr, 0);

                            // Types other than those listed still return true, with value left as
                            // it was passed in.
                            return true;
                        }
                }
            }
            finally {
                if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr);
                if (hRootKey) WinAPI.RegCloseKey(hKey);
            }

            return false;
        }

        /// <summary>
        /// Passes 512 as the redirect flag where DeleteValue64 passes 256, matching the other
        /// paired wrappers in this class.
        /// </summary>
        public static bool DeleteValue32(ADXRegistryRootKeys hRoot, string strPath, string strValue) {
            return DeleteValueInternal(hRoot, strPath, strValue, 512);
        }
        public static bool DeleteValue64(ADXRegistryRootKeys hRoot, string strPath, string strValue) {
            return DeleteValueInternal(hRoot, strPath, strValue, 256);
        }

        /// <summary>
        /// Deletes the value strValue from strPath, or from the root itself when strPath is empty;
        /// any failure, including a missing key or value, returns false without throwing.
        /// </summary>
        private static bool DeleteValueInternal(ADXRegistryRootKeys hRoot, string strPath, string strValue,
            int x64Redirect) {
            var hRootKey = false;
            var hKey = (int)hRoot;
            try {
                if (!Utilities.IsNullOrEmpty(strPath)) {
                    hKey = 0;
                    if (WinAPI.RegOpenKeyEx((int)hRoot, ref strPath, 0,
                        WinAPI.KEY_READ | WinAPI.KEY_WRITE | x64Redirect, ref hKey) == WinAPI.ERROR_SUCCESS)
                        hRootKey = true;
                }

                if (hKey != 0 && WinAPI.RegDeleteValue(hKey, ref strValue) == WinAPI.ERROR_SUCCESS) return true;
            }
            finally {
                if (hRootKey) WinAPI.RegCloseKey(hKey);
            }

            return false;
        }

        #endregion
    }
    #endregion
}
