/*
 * Reports whether the current process runs with administrator or root rights. IsElevated picks a
 * check by platform and turns any exception into false. On Windows it reads the elevation flag
 * from the process token through advapi32. If opening or querying the token fails, it asks
 * WindowsPrincipal whether the user is in the Administrators role. On Unix-like systems it calls
 * geteuid from libc, and if that cannot be bound it runs id -u through a list of candidate
 * commands and parses the number they print; an id of 0 means elevated.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace NorvoRio.Helpers;

/// <summary>
/// Cross-platform elevation (root/admin) check without UAC dialogs.
/// Windows: TokenElevation P/Invoke
///          Fallback to WindowsPrincipal + WindowsBuiltInRole.Administrator
/// Unix:    Try geteuid() P/Invoke, else System.Diagnostics.Process id -u via multiple paths
/// </summary>
public static class CrossPlatformElevation
{
    public static bool IsElevated()
    {
        try
        {
            // A browser runtime is reported as not elevated before any native call is tried.
            if (OperatingSystem.IsBrowser()) return false;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return IsElevatedWindows();

            // Consider most UNIX-like platforms here (Linux, macOS, BSD, Android)
            if (IsUnixLike())
                return IsElevatedUnix();

            // Unknown OS - treat as not elevated
            return false;
        }
        catch
        {
            // Any failure during detection yields false, so callers see an unknown state as not
            // elevated.
            return false;
        }
    }

    // ---------------- Windows ----------------

    private const uint TOKEN_QUERY = 0x0008;

    [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", SetLastError = true)]
    private static extern bool OpenProcessToken(
        IntPtr ProcessHandle,
        uint DesiredAccess,
        out IntPtr TokenHandle);

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
    private static extern IntPtr GetCurrentProcess();

    private enum TOKEN_INFORMATION_CLASS
    {
        TokenUser = 1,
        TokenElevation = 20
    }

    /// <summary>
    /// Mirrors a native structure that holds a single 32-bit flag. Its marshaled size is passed as
    /// the buffer length to GetTokenInformation.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TOKEN_ELEVATION
    {
        public int TokenIsElevated;
    }

    [DllImport("advapi32.dll", EntryPoint = "GetTokenInformation", SetLastError = true)]
    private static extern bool GetTokenInformation(
        IntPtr TokenHandle,
        TOKEN_INFORMATION_CLASS TokenInformationClass,
        out TOKEN_ELEVATION TokenInformation,
        int TokenInformationLength,
        out int ReturnLength);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr hObject);

    /// <summary>
    /// The handle starts at zero so the finally block closes it only when OpenProcessToken produced
    /// one. Every failure, including an exception, ends in the role check.
    /// </summary>
    private static bool IsElevatedWindows()
    {
        IntPtr hToken = IntPtr.Zero;
        try
        {
            // Primary: TokenElevation via P/Invoke
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_QUERY, out hToken))
                return FallbackIsAdminRole();

            var elevation = new TOKEN_ELEVATION();
            int size = Marshal.SizeOf<TOKEN_ELEVATION>();

            if (GetTokenInformation(
                    hToken,
                    TOKEN_INFORMATION_CLASS.TokenElevation,
                    out elevation,
                    size,
                    out _))
            {
                // Any nonzero flag counts as elevated. Once the query succeeds, the role fallback
                // is not used.
                return elevation.TokenIsElevated != 0;
            }

            return FallbackIsAdminRole();
        }
        catch
        {
            return FallbackIsAdminRole();
        }
        finally
        {
            if (hToken != IntPtr.Zero)
                CloseHandle(hToken);
        }
    }

    /// <summary>
    /// Checks the current Windows identity's membership in the Administrators role instead of the
    /// token's elevation flag. Any exception here gives false.
    /// </summary>
    private static bool FallbackIsAdminRole()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            var pr = new WindowsPrincipal(id);
            return pr.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    // ---------------- Unix ----------------

    [DllImport("libc", EntryPoint = "geteuid")]
    private static extern uint geteuid();

    /// <summary>
    /// The native call is tried first because it needs no child process. The id commands run only
    /// if geteuid cannot be called, and if both fail the result is false.
    /// </summary>
    private static bool IsElevatedUnix()
    {
        // 1) Try P/Invoke geteuid
        if (TryGetEuid(out var euidNative))
            return euidNative == 0;

        // 2) Try 'id -u' via Process with several candidate paths
        if (TryGetUidViaProcess(out int uid))
            return uid == 0;

        // 3) No safe way? Conservatively return false
        return false;
    }

    private static bool TryGetEuid(out int euid)
    {
        euid = -1;
        try
        {
            // The unsigned id is cast to int. Root is 0 either way, and 0 is the only value
            // IsElevatedUnix compares against.
            euid = (int)geteuid();
            return true;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tries the candidates in order, and the first one that starts and prints an integer wins. If
    /// a command is missing or prints anything else, the next candidate is tried.
    /// </summary>
    private static bool TryGetUidViaProcess(out int uid)
    {
        uid = -1;

        // Candidate executables and arguments:
        // Most systems have /usr/bin/id; Android & busybox may have others.
        (string file, string args)[] candidates =
        {
            ("/usr/bin/id", "-u"),
            ("/bin/id", "-u"),
            ("/usr/bin/env", "id -u"),       // via env
            ("/bin/busybox", "id -u"),       // applets style
            ("sh", "-c \"id -u\"")           // last resort: shell -> avoid if possible
        };

        foreach (var (file, args) in candidates)
        {
            // On a failed attempt TryRunAndParseUid leaves uid at -1, so a final false result also
            // carries -1.
            if (TryRunAndParseUid(file, args, out uid))
                return true;
        }

        return false;
    }

    private static bool TryRunAndParseUid(string fileName, string args, out int uid)
    {
        uid = -1;
        try
        {
            var psi = new ProcessStartInfo(fileName, args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var p = Process.Start(psi);
            if (p is null) return false;

            // Reads stdout to the end before WaitForExit, so the child cannot stall on a full pipe
            // while this process waits for it. Trim removes the trailing newline before parsing.
            string output = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();

            // Only the printed text decides the result, and the exit code is not read.
            if (int.TryParse(output, out int parsed))
            {
                uid = parsed;
                return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    // ---------------- Platform helpers ----------------

    private static bool IsUnixLike()
    {
        // Linux and macOS are matched through the built-in platform values. Other systems go on to
        // the named-platform checks and the description check.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return true;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))   return true;

        // Try known tokens if available
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Create("ANDROID"))) return true;
        }
        catch { /* some runtimes throw for unknown OSPlatform.Create */ }

        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Create("IOS"))) return true;
        }
        catch { /* some runtimes throw for unknown OSPlatform.Create */ }

        // Fallback: description-based detection
        var desc = RuntimeInformation.OSDescription?.ToLowerInvariant() ?? "";
        // The description was lowercased first, so the match ignores case. It is a substring test,
        // so any description containing one of these words passes.
        if (desc.Contains("android") || desc.Contains("ios") || desc.Contains("darwin"))
            return true;

        return false;
    }
}
