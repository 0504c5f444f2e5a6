/*
 * End-to-end tests of the driver server, run on Linux: many start the built executable as a child
 * process, write commands to its standard input and check its output and exit code, while others
 * call Program, ServiceServer, PersistentStorage, TunnelController, Service and Keypair inside the
 * test process. Service-manager effects are checked on disk, through a key=value record file under
 * WINSTUB_DIR, the registered process's /proc entries and an adapter file beside the record. The
 * record path is fixed, so each test that leaves a service running ends with disconnect or Halt,
 * keeping later tests from seeing it.
 */
using CalriFen;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Tunnel;
using Xunit;

// Run by `make test`, which builds the bundle and sets WINSTUB_DIR, MONO_EVENTLOG_TYPE and LD_LIBRARY_PATH.
public class JobTests
{
    static readonly string Exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../bin/belnerio-win32-driverserver"));
    /// <summary>
    /// If WINSTUB_DIR is unset, Path.Combine gets null and throws during static initialization,
    /// failing every test in the class.
    /// </summary>
    static readonly string ServiceFile = Path.Combine(Environment.GetEnvironmentVariable("WINSTUB_DIR"), "BelneRioVPN$wgpreconf.service");

    static Process Start(string[] args, bool withStubs = true)
    {
        // Arguments are joined with single spaces and no quoting, so each one must be free of
        // spaces to reach the child unchanged.
        var info = new ProcessStartInfo(Exe, string.Join(" ", args)) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        // Without LD_LIBRARY_PATH the child resolves native libraries only from the default paths.
        if (!withStubs) info.EnvironmentVariables.Remove("LD_LIBRARY_PATH");
        var process = Process.Start(info);
        // AutoFlush makes each write reach the child at once; tests that read a reply right after
        // writing a line would otherwise wait forever.
        process.StandardInput.AutoFlush = true;
        return process;
    }

    static (int, string) Run(string input, params string[] args)
    {
        var process = Start(args);
        process.StandardInput.Write(input);
        // Closing input is what makes a background child finish, so ReadToEnd can return;
        // WaitForExit must come before ExitCode is read.
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    static string Key()
    {
        var bytes = new byte[32];
        new Random().NextBytes(bytes);
        return Convert.ToBase64String(bytes);
    }

    static string Config(string name = "wgpreconf")
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), name + ".conf");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Two peers, which ServiceRunsTheTunnelUntilTerminated counts through the adapter; the
        // keys are independent random values, each 44 base64 characters.
        File.WriteAllText(path, $"[Interface]\nPrivateKey = {Key()}\n\n[Peer]\nPublicKey = {Key()}\n\n[Peer]\nPublicKey = {Key()}\n");
        return path;
    }

    static Dictionary<string, string> Store() =>
        File.Exists(ServiceFile) ? File.ReadAllLines(ServiceFile).ToDictionary(l => l.Split('=')[0], l => l.Substring(l.IndexOf('=') + 1)) : null;

    /// <summary>
    /// In /proc/&lt;pid&gt;/stat the state letter follows the parenthesised command name, so an
    /// exited but unreaped zombie counts as not alive.
    /// </summary>
    static bool Alive(string pid) => File.Exists($"/proc/{pid}/stat") && !File.ReadAllText($"/proc/{pid}/stat").Contains(") Z");

    static void Until(Func<bool> condition)
    {
        // Polls up to 100 times at 200 ms, about 20 seconds, then asserts the condition once more.
        for (int i = 0; i < 100 && !condition(); ++i) Thread.Sleep(200);
        Assert.True(condition());
    }

    static string[] Lines(string output) => output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

    [Fact]
    public void NoArgumentsPrintsUsageThenServesInBackground()
    {
        var (code, output) = Run("stats\n");
        Assert.Equal(0, code);
        Assert.Contains("Usage: belnerio-win32-driverserver.exe <action> <configFile>", output);
        // With no arguments the usage is printed, then input is served as in background mode, and
        // "stats" without a tunnel answers ERR.
        Assert.EndsWith("Defaulting to background mode\n<|ERR|>\n", output);
    }

    [Theory]
    [InlineData("/background")]
    [InlineData("a b /background")]
    public void BackgroundAnswersEachLineAndExitsAtEndOfInput(string args)
    {
        // Four lines, including an empty one and one ending in CR, each get ERR; "a b /background"
        // shows the flag still works after other arguments.
        var (code, output) = Run("stats\n\nfoo\nconnect\r\n", args.Split(' '));
        Assert.Equal(0, code);
        Assert.Equal(Enumerable.Repeat("<|ERR|>", 4), Lines(output));
        // Called in-process: a disconnect carrying the EOM marker and CR LF is answered ACK even
        // with no tunnel running.
        Assert.Equal("<|ACK|>", new ServiceServer().Respond("disconnect<|EOM|>\r\n"));
    }

    [Theory]
    [InlineData("Action is specified, but missing config file", "connect")]
    [InlineData("Unknown action", "foo")]
    [InlineData("Unknown action", "foo", "x")]
    public void CommandLineErrorsExitWithOne(string message, params string[] args)
    {
        var output = new StringWriter();
        Console.SetOut(output);
        Assert.Equal(1, Program.Main(args));
        Assert.Equal(message + Environment.NewLine, output.ToString());
    }

    [Fact]
    public void EventLogHoldsEachStartAndTheExceptionMainCatches()
    {
        string log = Path.Combine(Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE").Substring(6), "BelneRio");
        int before = Directory.Exists(log) ? Directory.GetFiles(log).Length : 0;
        string config = Config();
        // Without the library path the child cannot load advapi32.dll; Main catches the exception,
        // logs it and exits 1.
        var process = Start(new[] { "connect", config }, withStubs: false);
        process.WaitForExit();
        Assert.Equal(1, process.ExitCode);
        // Entries are numbered files, sorted numerically and skipping those present before, so
        // entries[0] is this run's first.
        var entries = Directory.GetFiles(log).OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f))).Skip(before).Select(File.ReadAllText).ToArray();
        Assert.Contains("Helper service is initializing", entries[0]);
        Assert.Contains("connect," + config, entries[1]);
        Assert.Contains("DllNotFoundException: advapi32.dll", entries[2]);
    }

    [Fact]
    public void PersistentStorageValueIsReadByANewInstance()
    {
        string directory = Environment.CurrentDirectory;
        // PersistentStorage writes persistentstorage.json relative to the current directory, so a
        // fresh temp directory isolates it; the finally restores the process-wide setting.
        Environment.CurrentDirectory = Path.GetDirectoryName(Config());
        try
        {
            new PersistentStorage().SetValue("server", "nl-1");
            Assert.Equal("nl-1", new PersistentStorage().GetValue("server"));
            Assert.True(File.Exists("persistentstorage.json"));
        }
        finally
        {
            Environment.CurrentDirectory = directory;
        }
    }

    [Fact]
    public void ConnectRegistersAndStartsTheService()
    {
        string config = Config();
        Assert.Equal(0, Run("", "connect", config).Item1);
        var service = Store();
        Assert.Equal("BelneRio VPN Driver: wgpreconf", service["display"]);
        Assert.Equal($"\"{Exe}\" /service \"{config}\"", service["binpath"]);
        // "3" and "1" equal the Demand start type and the Unrestricted SID type values in Win32.
        Assert.Equal("3", service["start"]);
        Assert.Equal("Nsi TcpIp", service["dependencies"]);
        Assert.StartsWith("BelneRio VPN service allows", service["description"]);
        Assert.Equal("1", service["sidtype"]);
        Assert.Equal("1", service["deleted"]);
        // /proc cmdline separates arguments with NUL, so the quoted binpath parts must arrive as
        // two separate arguments.
        Until(() => File.ReadAllText($"/proc/{service["pid"]}/cmdline") == $"{Exe}\0/service\0{config}\0");
        Run("", "disconnect", config);
    }

    [Fact]
    public void SecondConnectReplacesTheRunningService()
    {
        Run("", "connect", Config());
        string first = Store()["pid"], config = Config("other");
        Run("", "connect", config);
        // A second connect ends the first service process and rewrites the single record with the
        // new config.
        Assert.False(Alive(first));
        Assert.Contains(config, Store()["binpath"]);
        Assert.True(Alive(Store()["pid"]));
        Run("", "disconnect", config);
    }

    [Fact]
    public void DisconnectStopsAndRemovesTheServiceAndDeletesTheConfig()
    {
        string config = Config();
        Run("", "connect", config);
        string pid = Store()["pid"];
        Assert.Equal(0, Run("", "disconnect", config).Item1);
        Assert.False(Alive(pid));
        Assert.Null(Store());
        // Disconnect deletes the config file, while Halt below keeps it.
        Assert.False(File.Exists(config));
    }

    [Fact]
    public void HaltStopsAndRemovesTheServiceButKeepsTheConfig()
    {
        string config = Config();
        Run("", "connect", config);
        string pid = Store()["pid"];
        TunnelController.Halt();
        Assert.False(Alive(pid));
        Assert.Null(Store());
        Assert.True(File.Exists(config));
    }

    [Fact]
    public void BackgroundConnectStatsAndDisconnect()
    {
        string config = Config();
        var process = Start(new[] { "/background" });
        Func<string, string> ask = line => { process.StandardInput.WriteLine(line); return process.StandardOutput.ReadLine(); };
        File.WriteAllText(config, "");
        // An empty config is refused with ERR, and the same connection then accepts a valid one.
        Assert.Equal("<|ERR|>", ask("connect " + config));
        config = Config();
        Assert.Equal("<|ACK|>", ask("connect " + config));
        Assert.Contains(config, Store()["binpath"]);
        // Polled because the service starts asynchronously; stats reports two totals over all
        // peers.
        Until(() => ask("stats") == "0 0");
        string adapter = Path.Combine(Path.GetDirectoryName(ServiceFile), "wgpreconf.adapter");
        var lines = File.ReadAllLines(adapter);
        lines[1] = lines[1].Split(' ')[0] + " 100 7";
        lines[2] = lines[2].Split(' ')[0] + " 20 1";
        // Each peer line keeps its first token and gets new counters: 100 + 20 = 120 and 7 + 1 =
        // 8, summed by column.
        File.WriteAllLines(adapter, lines);
        Assert.Equal("120 8", ask("stats"));
        Assert.Equal("<|ACK|>", ask("disconnect"));
        Assert.Null(Store());
        Assert.False(File.Exists(config));
        Assert.Equal("<|ERR|>", ask("stats"));
        process.StandardInput.Close();
        process.WaitForExit();
    }

    [Fact]
    public void ServiceRunsTheTunnelUntilTerminated()
    {
        string config = Config();
        var process = Start(new[] { "/service", config });
        // Opening the adapter throws Win32Exception until the service has created it, so such
        // failures count as not ready yet.
        Until(() => { try { return Service.GetAdapter(config).GetConfiguration().Peers.Length == 2; } catch (Win32Exception) { return false; } });
        Process.Start("kill", process.Id.ToString()).WaitForExit();
        process.WaitForExit();
        Assert.Throws<Win32Exception>(() => Service.GetAdapter(config));
        // A /service run whose config file is missing still exits 0.
        Assert.Equal(0, Run("", "/service", config + ".missing").Item1);
    }

    [Fact]
    public void KeypairIsAFreshX25519Pair()
    {
        Keypair first = Keypair.Generate(), second = Keypair.Generate();
        Assert.Equal(44, first.Public.Length);
        Assert.Equal(44, first.Private.Length);
        Assert.NotEqual(first.Private, second.Private);
        var openssl = Process.Start(new ProcessStartInfo("openssl", "pkey -inform DER -pubout -outform DER") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        var der = new byte[] { 0x30, 0x2e, 2, 1, 0, 0x30, 5, 6, 3, 0x2b, 0x65, 0x6e, 4, 0x22, 4, 0x20 }.Concat(Convert.FromBase64String(first.Private)).ToArray();
        openssl.StandardInput.BaseStream.Write(der, 0, der.Length);
        openssl.StandardInput.Close();
        var publicKey = new MemoryStream();
        openssl.StandardOutput.BaseStream.CopyTo(publicKey);
        // openssl derives the public key from the private one; after its first 12 output bytes the
        // rest must equal Public.
        Assert.Equal(first.Public, Convert.ToBase64String(publicKey.ToArray().Skip(12).ToArray()));
    }
}
