/*
 * Runs the built program under mono as a child process and checks its exit code and the JSON it
 * prints. The pipe tests start a Python helper that serves a named pipe and writes a service
 * record into its own SCM_DIR directory. They then compare the program's report with that
 * process's pid and executable path, the registered record, and the mode of the pipe's socket
 * file. The signer tests share one lazily built set of files and compare the per-file status list
 * the program returns for them.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Xunit;

// Runs the built program under mono with the stubs, as the README starts it.
public class PipeCheckTests
{
    /// <summary>
    /// Root is four directories above the test binary's base directory, and Exe is resolved against
    /// it.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string Exe = Path.Combine(Root, "src/bin/Debug/net48/tallerex-pipecheck.exe");

    /// <summary>
    /// An env entry with a null value removes that variable, and any other value overrides it.
    /// Entries are applied after the preload settings, so they could replace those too.
    /// </summary>
    static (int Code, string Output) Run(Dictionary<string, string?>? env, params string[] args)
    {
        var psi = new ProcessStartInfo("mono", new[] { Exe }.Concat(args)) { RedirectStandardOutput = true };
        psi.Environment["LD_PRELOAD"] = Path.Combine(Root, "stubs/libkernel32.so");
        psi.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs");
        foreach (var (key, value) in env ?? new()) if (value == null) psi.Environment.Remove(key); else psi.Environment[key] = value;
        return Start(psi);
    }

    static string Exec(string file, params string[] args)
    {
        var (code, output) = Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true });
        // Asserts a zero exit and returns the trimmed stdout.
        Assert.True(code == 0, file + " failed");
        return output.Trim();
    }

    static (int Code, string Output) Start(ProcessStartInfo psi)
    {
        using var p = Process.Start(psi)!;
        // Reading all output before WaitForExit keeps the child from blocking on a full stdout
        // pipe.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    /// <summary>
    /// The reason is inserted without escaping, so expected messages must not contain quotes or
    /// backslashes.
    /// </summary>
    static string Error(string why) => "{\"error\":\"" + why + "\"}";

    // stubs/tunnel-service.py on a pipe and service of its own, registered in a new SCM_DIR.
    sealed class Tunnel : IDisposable
    {
        /// <summary>
        /// Each instance gets a pipe name of "t" plus 32 hex digits. Service is a fixed name, but
        /// each instance has a fresh SCM_DIR, so registrations never collide.
        /// </summary>
        public readonly string Pipe = "t" + Guid.NewGuid().ToString("N"), Service = "TestTunnel";
        public readonly Dictionary<string, string?> Env = new() { ["SCM_DIR"] = Directory.CreateTempSubdirectory().FullName };
        public readonly Process Process;

        public Tunnel()
        {
            var psi = new ProcessStartInfo("python3", new[] { Path.Combine(Root, "stubs/tunnel-service.py"), Pipe, Service });
            psi.Environment["SCM_DIR"] = Env["SCM_DIR"];
            Process = Process.Start(psi)!;
            // Waits at most 100 × 100 ms = 10 s for the service file. If the file never appears,
            // the constructor returns anyway and the test's assertions fail later.
            for (int i = 0; i < 100 && !File.Exists(ServiceFile); i++) Thread.Sleep(100);
        }

        public string ServiceFile => Path.Combine(Env["SCM_DIR"]!, Service);

        /// <summary>
        /// Exec asserts that kill succeeded, and waiting afterwards makes sure the helper has
        /// exited before the next run.
        /// </summary>
        public void Dispose() { Exec("kill", Process.Id.ToString()); Process.WaitForExit(); }
    }

    [Fact]
    public void UsageErrorForWrongArgumentCountOrName()
    {
        Assert.Equal((1, Error("usage: tallerex-pipecheck <pipe> <service>")), Run(null));
        // A pipe name containing a slash gets the same usage error as a run with no arguments.
        Assert.Equal((1, Error("usage: tallerex-pipecheck <pipe> <service>")), Run(null, "a/b", "svc"));
    }

    [Fact]
    public void PipeCheckReportsThePipeServerAndTheService()
    {
        using var tunnel = new Tunnel();
        var (code, output) = Run(tunnel.Env, tunnel.Pipe, tunnel.Service);
        Assert.Equal(0, code);
        var json = JsonDocument.Parse(output).RootElement;
        int pid = tunnel.Process.Id;
        Assert.Equal(pid, json.GetProperty("pid").GetInt32());
        Assert.Equal(pid, json.GetProperty("servicePid").GetInt32());
        // Here /proc/<pid>/exe links to the helper's interpreter binary.
        Assert.Equal(new FileInfo($"/proc/{pid}/exe").LinkTarget, json.GetProperty("path").GetString());
        var registered = File.ReadAllLines(tunnel.ServiceFile);
        Assert.Contains("path=" + json.GetProperty("servicePath").GetString(), registered);
        Assert.Contains("account=" + json.GetProperty("serviceAccount").GetString(), registered);
        // The pipe server's socket file is CoreFxPipe_<name> in the temp directory, and stat
        // returns its uid, gid and octal mode.
        var stat = Exec("stat", "-c", "%u %g %a", Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + tunnel.Pipe)).Split(' ');
        string sddl = "D:";
        string[] trustees = { "S-1-22-1-" + stat[0], "S-1-22-2-" + stat[1], "WD" };
        for (int i = 0; i < 3; i++) {
            // Only the last three mode digits are used. For example, uid 1000, gid 1000 and mode
            // 644 give "D:(A;;GRGW;;;S-1-22-1-1000)(A;;GR;;;S-1-22-2-1000)(A;;GR;;;WD)". A zero
            // digit adds no entry.
            int bits = stat[2][stat[2].Length - 3 + i] - '0';
            if (bits != 0) sddl += "(A;;" + ((bits & 4) != 0 ? "GR" : "") + ((bits & 2) != 0 ? "GW" : "") + ((bits & 1) != 0 ? "GX" : "") + ";;;" + trustees[i] + ")";
        }
        Assert.Equal(sddl, json.GetProperty("sddl").GetString());
    }

    [Fact]
    public void PipeCheckErrorPaths()
    {
        using var tunnel = new Tunnel();
        Assert.Equal((1, Error("pipe not available")), Run(tunnel.Env, "nosuchpipe", tunnel.Service));
        // SCM_DIR is removed entirely here rather than pointed at an empty directory.
        Assert.Equal((1, Error("service manager not available")), Run(new() { ["SCM_DIR"] = null }, tunnel.Pipe, tunnel.Service));
        Assert.Equal((1, Error("tunnel service not found")), Run(tunnel.Env, tunnel.Pipe, "NoSuchService"));
    }

    // A self-signed code-signing certificate, a copy of the program signed with it, a tampered
    // copy of that, an unsigned copy and a text file.
    record SignerFiles(string Dir, string Cert, string Thumbprint)
    {
        public string Signed => Path.Combine(Dir, "signed.exe");
        public string Plain => Path.Combine(Dir, "plain.exe");
        public string Tampered => Path.Combine(Dir, "tampered.exe");
        public string Text => Path.Combine(Dir, "text.txt");
    }

    /// <summary>
    /// Lazy builds the key, the certificate and the signed copy once per test process, and both
    /// signer tests share them.
    /// </summary>
    static readonly Lazy<SignerFiles> Files = new(() => {
        string dir = Directory.CreateTempSubdirectory().FullName;
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=Tallerex Test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.3") }, false));
        // The certificate is valid from one day before to one day after now.
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var files = new SignerFiles(dir, Path.Combine(dir, "cert.pem"), cert.Thumbprint);
        File.WriteAllText(files.Cert, cert.ExportCertificatePem());
        File.WriteAllText(Path.Combine(dir, "key.pem"), rsa.ExportPkcs8PrivateKeyPem());
        File.Copy(Exe, files.Plain);
        Exec("osslsigncode", "sign", "-certs", files.Cert, "-key", Path.Combine(dir, "key.pem"), "-in", files.Plain, "-out", files.Signed);
        var bytes = File.ReadAllBytes(files.Signed);
        // Flips every bit of the byte at half the unsigned copy's length, so the signed copy's
        // contents change while its size stays the same.
        bytes[new FileInfo(files.Plain).Length / 2] ^= 0xff;
        File.WriteAllBytes(files.Tampered, bytes);
        File.WriteAllText(files.Text, "not a program\n");
        return files;
    });

    /// <summary>
    /// Projects each signer entry to (status, code, thumbprint) in order, so one equality check
    /// compares all three values for every file.
    /// </summary>
    static (string?, int, string?)[] Signers(string output) =>
        JsonDocument.Parse(output).RootElement.GetProperty("signers").EnumerateArray()
            .Select(e => (e.GetProperty("status").GetString(), e.GetProperty("code").GetInt32(), e.GetProperty("thumbprint").GetString())).ToArray();

    [Fact]
    public void SignersReportsEachFilesStatus()
    {
        var f = Files.Value;
        // TRUST_CAFILE names the self-signed certificate as a trusted root. The results are
        // expected in argument order, and a nonexistent path is reported as Missing rather than
        // failing the run.
        var (code, output) = Run(new() { ["TRUST_CAFILE"] = f.Cert }, "--signers", f.Signed, f.Plain, f.Tampered, Path.Combine(f.Dir, "missing.exe"), f.Text);
        Assert.Equal(0, code);
        Assert.Equal(new (string?, int, string?)[] {
            ("Valid", 0, f.Thumbprint), ("NotSigned", unchecked((int)0x800B0100), null), ("HashMismatch", unchecked((int)0x80096010), null),
            ("Missing", 0, null), ("Error", unchecked((int)0x800B0003), null) }, Signers(output));
    }

    [Fact]
    public void SignersUntrustedRootAndFileLimit()
    {
        var f = Files.Value;
        // Without TRUST_CAFILE, the same signed file is reported as NotTrusted with no thumbprint.
        Assert.Equal(new (string?, int, string?)[] { ("NotTrusted", unchecked((int)0x800B0109), null) }, Signers(Run(new() { ["TRUST_CAFILE"] = null }, "--signers", f.Signed).Output));
        // Thirty-three copies of one path exceed the 32-file limit, so repeated paths each count
        // toward it.
        Assert.Equal((1, Error("usage: at most 32 files")), Run(null, new[] { "--signers" }.Concat(Enumerable.Repeat(f.Plain, 33)).ToArray()));
    }
}
