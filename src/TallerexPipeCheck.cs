/*
 * Reports who serves a local named pipe and how a Windows service is configured, or checks the
 * Authenticode signatures of files, and writes the result as a single JSON object to standard
 * output. With two checked names, Main connects to the pipe, reads the server's process ID and the
 * pipe's security descriptor as SDDL, resolves that process's image path, then asks the service
 * control manager for the service's running process ID, start account and binary path. With
 * "--signers" first, Signers runs Verify on each listed file and adds the signer thumbprint for
 * valid files. Every string goes through Str, and every failure goes through Fail, which writes
 * {"error":...} and returns exit code 1.
 */
using System;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;

internal static class TallerexPipeCheck
{
    /// <summary>
    /// Both names must be 1 to 100 characters from letters, digits, dot, underscore and hyphen, so
    /// neither can contain a backslash, space or colon.
    /// </summary>
    private static readonly Regex NameRe = new Regex("^[A-Za-z0-9._-]{1,100}$");
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const uint SC_MANAGER_CONNECT = 0x0001;
    private const uint SERVICE_QUERY_CONFIG = 0x0001;
    private const uint SERVICE_QUERY_STATUS = 0x0004;
    private const int SC_STATUS_PROCESS_INFO = 0;

    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint pid);
    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(IntPtr process, uint flags, StringBuilder name, ref uint size);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);
    [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    private static extern IntPtr OpenSCManagerW(string machine, string database, uint access);
    [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    private static extern IntPtr OpenServiceW(IntPtr scm, string name, uint access);
    [DllImport("advapi32.dll", SetLastError=true)]
    private static extern bool QueryServiceStatusEx(IntPtr service, int level, byte[] buffer, int size, out int needed);
    [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    private static extern bool QueryServiceConfigW(IntPtr service, IntPtr buffer, int size, out int needed);
    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(IntPtr h);
    [DllImport("advapi32.dll")]
    private static extern uint GetSecurityInfo(IntPtr handle, int objectType, uint securityInfo, IntPtr owner, IntPtr group, IntPtr dacl, IntPtr sacl, out IntPtr sd);
    [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    private static extern bool ConvertSecurityDescriptorToStringSecurityDescriptorW(IntPtr sd, uint revision, uint securityInfo, out IntPtr text, out uint length);
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr p);
    [DllImport("wintrust.dll", CharSet=CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, IntPtr data);

    static int Main(string[] args)
    {
        try {
            // This is tested before the usage check so that "--signers a b c" is not rejected by
            // the two-argument rule; "--signers" alone falls through and fails with the usage
            // message.
            if (args.Length >= 2 && args[0] == "--signers") return Signers(args);
            if (args.Length != 2 || !NameRe.IsMatch(args[0]) || !NameRe.IsMatch(args[1])) return Fail("usage: tallerex-pipecheck <pipe> <service>");
            uint pid;
            string sddl = null;
            using (var client = new NamedPipeClientStream(".", args[0], PipeDirection.InOut)) {
                // Waits up to 3000 ms; a timeout throws TimeoutException, which the catch below
                // reports as "pipe not available".
                client.Connect(3000);
                // Both queries use the handle while the client is still open inside the using
                // block; a returned ID of 0 counts as failure too.
                if (!GetNamedPipeServerProcessId(client.SafePipeHandle.DangerousGetHandle(), out pid) || pid == 0) return Fail("GetNamedPipeServerProcessId failed");
                sddl = PipeSddl(client.SafePipeHandle.DangerousGetHandle());
            }
            string path = null;
            // Resolving the image path is best effort: if the process cannot be opened or queried,
            // path stays null and is written as JSON null.
            IntPtr process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (process != IntPtr.Zero) {
                // size goes in as the buffer's capacity in characters and comes back as the length
                // actually written.
                var sb = new StringBuilder(1024); uint size = 1024;
                if (QueryFullProcessImageNameW(process, 0, sb, ref size)) path = sb.ToString();
                CloseHandle(process);
            }
            uint servicePid = 0;
            string account = null, file = null;
            IntPtr scm = OpenSCManagerW(null, null, SC_MANAGER_CONNECT);
            // Unlike the process lookup, a missing service manager or service aborts the run; the
            // nested finally blocks still close both handles on these early returns.
            if (scm == IntPtr.Zero) return Fail("service manager not available");
            try {
                IntPtr service = OpenServiceW(scm, args[1], SERVICE_QUERY_CONFIG | SERVICE_QUERY_STATUS);
                if (service == IntPtr.Zero) return Fail("tunnel service not found");
                try {
                    var status = new byte[36];
                    int needed;
                    // The 36-byte buffer holds SERVICE_STATUS_PROCESS, whose process ID follows
                    // seven 4-byte fields at byte 28; if the query fails servicePid stays 0.
                    if (QueryServiceStatusEx(service, SC_STATUS_PROCESS_INFO, status, status.Length, out needed)) servicePid = BitConverter.ToUInt32(status, 28);
                    // This zero-size call is made only to learn the required size in needed, so
                    // its false result is ignored; a size outside 1 to 65535 skips the config,
                    // leaving file and account null.
                    QueryServiceConfigW(service, IntPtr.Zero, 0, out needed);
                    if (needed > 0 && needed < 65536) {
                        var p = Marshal.AllocHGlobal(needed);
                        try {
                            if (QueryServiceConfigW(service, p, needed, out needed)) {
                                // The string fields point into the same block p, so they are
                                // copied out before FreeHGlobal releases it.
                                var cfg = (QUERY_SERVICE_CONFIG)Marshal.PtrToStructure(p, typeof(QUERY_SERVICE_CONFIG));
                                file = Marshal.PtrToStringUni(cfg.BinaryPathName);
                                account = Marshal.PtrToStringUni(cfg.ServiceStartName);
                            }
                        } finally { Marshal.FreeHGlobal(p); }
                    }
                } finally { CloseServiceHandle(service); }
            } finally { CloseServiceHandle(scm); }
            // Numbers go in raw and strings through Str, e.g.
            // {"pid":4120,"path":"C:\\x.exe","servicePid":4120,"serviceAccount":null,...}.
            Console.Out.Write("{\"pid\":" + pid + ",\"path\":" + Str(path) + ",\"servicePid\":" + servicePid + ",\"serviceAccount\":" + Str(account) + ",\"servicePath\":" + Str(file) + ",\"sddl\":" + Str(sddl) + "}");
            return 0;
        } catch (TimeoutException) { return Fail("pipe not available"); }
        catch (Exception ex) { return Fail(ex.GetType().Name); }
    }

    /// <summary>
    /// Asks first for the DACL plus the integrity label and, if that call fails, again for the DACL
    /// alone; returns null when both fail or the text conversion fails.
    /// </summary>
    private static string PipeSddl(IntPtr handle)
    {
        const uint DACL = 0x00000004, LABEL = 0x00000010, REVISION = 1;
        IntPtr sd;
        if (GetSecurityInfo(handle, 6, DACL | LABEL, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out sd) != 0
            && GetSecurityInfo(handle, 6, DACL, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out sd) != 0)
            return null;
        try {
            IntPtr text; uint length;
            if (!ConvertSecurityDescriptorToStringSecurityDescriptorW(sd, REVISION, DACL | LABEL, out text, out length)) return null;
            // The text from the conversion is freed here and the descriptor in the outer finally,
            // so both are released on every return path.
            try { return Marshal.PtrToStringUni(text); }
            finally { LocalFree(text); }
        } finally { LocalFree(sd); }
    }

    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private static int Signers(string[] args)
    {
        // 33 arguments means "--signers" plus 32 files.
        if (args.Length > 33) return Fail("usage: at most 32 files");
        var sb = new StringBuilder("{\"signers\":[");
        for (int i = 1; i < args.Length; i++) {
            string file = args[i]; string status; string thumbprint = null; int code = 0;
            // A missing file keeps code 0 but gets status "Missing", so readers must check status,
            // not code alone.
            if (!System.IO.File.Exists(file)) status = "Missing";
            else {
                code = Verify(file);
                // Codes not named here are reported as "Error" with the raw code, which prints as
                // a signed int, e.g. 0x800B0100 appears as -2146762496.
                status = code == 0 ? "Valid" : code == unchecked((int)0x800B0100) ? "NotSigned" : code == unchecked((int)0x80096010) ? "HashMismatch" : code == unchecked((int)0x800B0109) || code == unchecked((int)0x800B010A) || code == unchecked((int)0x800B0004) ? "NotTrusted" : "Error";
                if (code == 0) {
                    // A thumbprint is read only for "Valid" files; any exception from reading the
                    // certificate leaves it null.
                    try { thumbprint = new X509Certificate2(X509Certificate.CreateFromSignedFile(file)).Thumbprint; }
                    catch (Exception) { thumbprint = null; }
                }
            }
            // A comma goes before every entry but the first, giving {"signers":[{...},{...}]}.
            if (i > 1) sb.Append(',');
            sb.Append("{\"file\":").Append(Str(file)).Append(",\"status\":").Append(Str(status)).Append(",\"code\":").Append(code).Append(",\"thumbprint\":").Append(Str(thumbprint)).Append('}');
        }
        Console.Out.Write(sb.Append("]}").ToString());
        return 0;
    }

    /// <summary>
    /// Copies the path into unmanaged UTF-16 memory, marshals WINTRUST_FILE_INFO and then
    /// WINTRUST_DATA pointing to it, and returns WinVerifyTrust's result unchanged, 0 meaning
    /// success.
    /// </summary>
    private static int Verify(string file)
    {
        var info = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)), pcwszFilePath = Marshal.StringToHGlobalUni(file) };
        IntPtr infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO))), dataPtr = IntPtr.Zero;
        try {
            Marshal.StructureToPtr(info, infoPtr, false);
            var data = new WINTRUST_DATA { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)), dwUIChoice = 2, fdwRevocationChecks = 0, dwUnionChoice = 1, pFile = infoPtr, dwStateAction = 0, dwProvFlags = 0x1010 };
            dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));
            Marshal.StructureToPtr(data, dataPtr, false);
            Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
            return WinVerifyTrust(new IntPtr(-1), ref action, dataPtr);
        } finally {
            // dataPtr stays zero until its allocation, so the check avoids freeing it when an
            // earlier step threw; the other two blocks always exist by then.
            if (dataPtr != IntPtr.Zero) Marshal.FreeHGlobal(dataPtr);
            Marshal.FreeHGlobal(infoPtr); Marshal.FreeHGlobal(info.pcwszFilePath);
        }
    }

    /// <summary>
    /// The error goes to standard output, not standard error, and the 1 becomes the process exit
    /// code through Main.
    /// </summary>
    private static int Fail(string why) { Console.Out.Write("{\"error\":" + Str(why) + "}"); return 1; }

    private static string Str(string s)
    {
        if (s == null) return "null";
        var b = new StringBuilder("\"");
        foreach (char c in s) {
            if (c == '"' || c == '\\') b.Append('\\').Append(c);
            else if (c < 0x20 || c > 0x7e) b.Append("\\u").Append(((int)c).ToString("x4"));
            else b.Append(c);
        }
        return b.Append('"').ToString();
    }

    /// <summary>
    /// Field order and types must match the native layout read by PtrToStructure; the string fields
    /// are pointers into the same buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    private struct QUERY_SERVICE_CONFIG
    {
        public uint ServiceType, StartType, ErrorControl;
        public IntPtr BinaryPathName, LoadOrderGroup;
        public uint TagId;
        public IntPtr Dependencies, ServiceStartName, DisplayName;
    }

    /// <summary>
    /// hFile and pgKnownSubject are left zero, so only the path identifies the file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath, hFile, pgKnownSubject;
    }

    /// <summary>
    /// cbStruct is filled from Marshal.SizeOf of this struct, so adding or reordering fields
    /// changes the size passed to WinVerifyTrust.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData, pSIPClientData;
        public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData, pwszURLReference;
        public uint dwProvFlags, dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
