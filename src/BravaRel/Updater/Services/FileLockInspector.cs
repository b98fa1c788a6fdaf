/*
 * Asks the Windows Restart Manager which processes hold open handles on a set of files and turns
 * the answer into readable lines. GetLockingProcesses opens a private session, registers the
 * paths, calls RmGetList once to learn the count and again to fill an array, and ends the session
 * in a finally block. The private structs and enum mirror the native layouts that RmGetList fills,
 * so field order and fixed string sizes must match the native definitions.
 */
using System.Runtime.InteropServices;

namespace BravaRel.Updater.Services;

/// <summary>Best-effort detection of which processes hold a handle to a file,
/// via the Windows Restart Manager API.</summary>
internal static class FileLockInspector
{
    private const int CCH_RM_MAX_APP_NAME = 255;
    private const int CCH_RM_MAX_SVC_NAME = 63;
    private const int ERROR_SUCCESS = 0;
    private const int ERROR_MORE_DATA = 234;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RM_UNIQUE_PROCESS
    {
        public int dwProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }

    private enum RM_APP_TYPE : int
    {
        RmUnknownApp = 0,
        RmMainWindow = 1,
        RmOtherWindow = 2,
        RmService = 3,
        RmExplorer = 4,
        RmConsole = 5,
        RmCritical = 1000,
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RM_PROCESS_INFO
    {
        public RM_UNIQUE_PROCESS Process;

        /// <summary>
        /// Inline buffer of 256 UTF-16 chars: the maximum name length plus the terminating null.
        /// Changing it shifts every later field of the struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_APP_NAME + 1)]
        public string strAppName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_SVC_NAME + 1)]
        public string strServiceShortName;

        public RM_APP_TYPE ApplicationType;
        public uint AppStatus;
        public uint TSSessionId;

        [MarshalAs(UnmanagedType.Bool)]
        public bool bRestartable;
    }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint pSessionHandle);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
        uint nApplications, [In] RM_UNIQUE_PROCESS[]? rgApplications, uint nServices, string[]? rgsServiceNames);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
        [In, Out] RM_PROCESS_INFO[]? rgAffectedApps, ref uint lpdwRebootReasons);

    /// <summary>Returns a friendly "name (pid N)" line per process that currently has a
    /// handle to any of the given paths. An empty list just means none could be
    /// identified - not that nothing is locked.</summary>
    public static List<string> GetLockingProcesses(params string[] paths)
    {
        var result = new List<string>();
        if (paths.Length == 0) return result;

        uint sessionHandle;
        // A fresh GUID string gives each call its own session key.
        var sessionKey = Guid.NewGuid().ToString();
        // If the session cannot start there is no handle to end, so this returns before the
        // try/finally.
        if (RmStartSession(out sessionHandle, 0, sessionKey) != ERROR_SUCCESS) return result;

        try
        {
            if (RmRegisterResources(sessionHandle, (uint)paths.Length, paths, 0, null, 0, null) != ERROR_SUCCESS)
                return result;

            uint needed = 0, count = 0, rebootReasons = 0;
            // Size probe with a null array and count 0. When any process holds a handle, it
            // returns ERROR_MORE_DATA and sets needed. ERROR_SUCCESS with needed 0 means no
            // holders, which ends with an empty list.
            var probe = RmGetList(sessionHandle, out needed, ref count, null, ref rebootReasons);
            if (probe != ERROR_MORE_DATA || needed == 0) return result;

            var info = new RM_PROCESS_INFO[needed];
            count = needed;
            // Any non-success result here leaves the list empty, including ERROR_MORE_DATA if more
            // holders appeared since the probe. On success, count holds the number of entries
            // actually filled.
            if (RmGetList(sessionHandle, out needed, ref count, info, ref rebootReasons) != ERROR_SUCCESS)
                return result;

            for (var i = 0; i < count; i++)
                result.Add($"{info[i].strAppName} (PID {info[i].Process.dwProcessId})");
        }
        catch { /* best-effort only */ }
        finally
        {
            RmEndSession(sessionHandle);
        }

        return result;
    }
}
