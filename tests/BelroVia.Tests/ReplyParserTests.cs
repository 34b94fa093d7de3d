using System.Net;
using System.Net.Sockets;
using System.Text;
using AMService;
using Avalonia.Headless.XUnit;
using SecureShell;
using ZalvaniaManager.Models;

namespace BelroVia.Tests;

/// <summary>
/// The AMService reply rules of the request queue (AMProtocol over SecureShell's TCP channel),
/// against a scripted service on 127.0.66.7:667: short replies, replies to another request,
/// failed results, and a request repeated while it is pending.
/// </summary>
public class ReplyParserTests
{
    /// <summary>
    /// Answers each request it reads with the next scripted reply, and counts the requests.
    /// </summary>
    sealed class ScriptedService : IDisposable
    {
        readonly TcpListener _listener = new(IPAddress.Parse("127.0.66.7"), 667);
        readonly Queue<string> _replies;
        public int Requests;

        public ScriptedService(params string[] replies)
        {
            _replies = new Queue<string>(replies);
            _listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            using var client = await _listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var buffer = new byte[1024];
            while (await stream.ReadAsync(buffer) > 0)
            {
                Interlocked.Increment(ref Requests);
                if (_replies.TryDequeue(out var reply))
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(reply));
            }
        }

        public void Dispose() => _listener.Stop();
    }

    static (RequestResult result, List<string> values) Send(AMProtocol protocol, TRequest request)
    {
        (RequestResult, List<string>)? outcome = null;
        protocol.SendRequest(request, AMProtocol.PrepareRequest(request), (r, result, values, _, _) => outcome = (result, values));
        Assert.True(ControlInterfaceTests.WaitFor(() => outcome != null, 10), $"no reply to {request}");
        return outcome!.Value;
    }

    static AMProtocol Open()
    {
        string message = "";
        long key = EthernetType.Connect("127.0.66.7", 0, "", "", ref message, CS_CONNECT_TYPE.TCP_FTP, null);
        Assert.True(key != 0, message);
        return new AMProtocol(key);
    }

    [AvaloniaFact]
    public void RepliesAreCheckedForCodeAndResultBeforeTheirValuesAreHandedOn()
    {
        using var service = new ScriptedService(
            "3\0",                  // no result field
            "4\00\0/x/\0",          // the reply of another request
            "3\0127\0busy\0",       // the control reports a failure
            "3\00\0/a/\0");         // success
        using var protocol = Open();

        var (result, values) = Send(protocol, TRequest.REQ_GetAppDir);
        Assert.Equal(RequestResult.INPUT_UNDERFLOW, result);
        Assert.Equal(new[] { "" }, values);

        (result, _) = Send(protocol, TRequest.REQ_GetAppDir);
        Assert.Equal(RequestResult.CMD_FAILED, result);

        (result, values) = Send(protocol, TRequest.REQ_GetAppDir);
        Assert.Equal(RequestResult.CMD_FAILED, result);
        Assert.Equal(new[] { "busy", "" }, values);

        (result, values) = Send(protocol, TRequest.REQ_GetAppDir);
        Assert.Equal(RequestResult.REQ_SUCCESS, result);
        Assert.Equal(new[] { "/a/", "" }, values);
    }

    [AvaloniaFact]
    public void ARequestIdenticalToThePendingOneIsNotSentAgain()
    {
        using var service = new ScriptedService("3\00\0/a/\0", "3\00\0/b/\0");
        using var protocol = Open();
        int answered = 0;
        var request = AMProtocol.PrepareRequest(TRequest.REQ_GetAppDir);
        protocol.SendRequest(TRequest.REQ_GetAppDir, request, (_, _, _, _, _) => answered++);
        protocol.SendRequest(TRequest.REQ_GetAppDir, request, (_, _, _, _, _) => answered++);

        Assert.True(ControlInterfaceTests.WaitFor(() => answered > 0 && !protocol.Busy, 10));
        Thread.Sleep(300);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal(1, answered);
        Assert.Equal(1, service.Requests);
    }
}
