using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace BelroVia.Tests;

/// <summary>
/// A stand-in AMService (stubs/control/amservice.py) of a test's own: its address, name, files
/// root (Root) and the further arguments given (accounts, protocol, ...), with the lines it prints
/// (the requests it answered) kept in Log; ServeFtp adds Debian's pyftpdlib on the same address
/// over the same root. Disposing stops them and removes the root.
/// </summary>
class StandInAMService : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "BelroVia.Tests." + Guid.NewGuid().ToString("N"));
    public readonly List<string> Log = new();
    readonly string _ip;
    readonly List<Process> _processes = new();

    public StandInAMService(string ip, string name, params string[] arguments)
    {
        _ip = ip;
        string folder = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(folder, "stubs", "control"))) folder = Path.GetDirectoryName(folder)!;
        Start("python3", new[] { Path.Combine(folder, "stubs", "control", "amservice.py"), "--host", ip, "--name", name,
            "--root", Root, "--beacon", "off" }.Concat(arguments), line => { lock (Log) Log.Add(line); });
        WaitUntilListening(667, "the stand-in AMService did not start");
    }

    /// <summary>
    /// An FTP server on the control's address (port 21) over its root, for the accounts given as
    /// "name:password".
    /// </summary>
    public void ServeFtp(params string[] accounts)
    {
        Start("/usr/bin/python3", new[] { "-c",
            "import sys\nfrom pyftpdlib.authorizers import DummyAuthorizer\nfrom pyftpdlib.handlers import FTPHandler\nfrom pyftpdlib.servers import FTPServer\n" +
            "a = DummyAuthorizer()\nfor u in sys.argv[3:]: a.add_user(*u.split(':', 1), sys.argv[1], perm='elradfmwMT')\n" +
            "FTPHandler.authorizer = a\nFTPServer((sys.argv[2], 21), FTPHandler).serve_forever()", Root, _ip }.Concat(accounts), _ => { });
        WaitUntilListening(21, "pyftpdlib did not start");
    }

    /// <summary>
    /// Requests of the test's own to the control at the address, on one connection, to read what
    /// the control itself holds; returns the last reply's fields (code, result, values).
    /// </summary>
    public static string[] Ask(string ip, params string[][] requests)
    {
        using var client = new TcpClient(ip, 667);
        client.ReceiveTimeout = 5000;
        var stream = client.GetStream();
        string[] reply = Array.Empty<string>();
        foreach (var request in requests)
        {
            stream.Write(Encoding.ASCII.GetBytes(string.Concat(request.Select(f => f + "\0"))));
            var buffer = new byte[8192];
            reply = Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer)).Split('\0');
        }
        return reply;
    }

    /// <summary>Starts a process whose output lines go to the handler (its errors are read and dropped).</summary>
    void Start(string program, IEnumerable<string> arguments, Action<string> output)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        var process = Process.Start(start)!;
        _processes.Add(process);
        process.OutputDataReceived += (_, e) => { if (e.Data != null) output(e.Data); };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    void WaitUntilListening(int port, string failure)
    {
        if (ControlInterfaceTests.WaitFor(() =>
            {
                try { using var client = new TcpClient(_ip, port); return true; }
                catch (SocketException) { return false; }
            }, 10))
            return;
        Dispose();
        Assert.Fail(failure);
    }

    public void Dispose()
    {
        foreach (var process in _processes.Where(p => !p.HasExited))
        {
            process.Kill();
            process.WaitForExit();
        }
        _processes.Clear();
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
    }
}
