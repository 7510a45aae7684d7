/*
 * Calls PribedexProxy's exported jobs directly, without a proxy, against a fresh stub server on a
 * free loopback port for each test. Call marshals the URL and request into native strings as a
 * native host would, runs the job and reads the returned pointer back, freeing all three. The
 * assembly attribute runs tests one at a time, since they share http_proxy, the console and
 * ./log.txt.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using TaltaTia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ServerJobTests : IDisposable
{
    private readonly string _url;
    private readonly UsbApiServer _server;

    public ServerJobTests()
    {
        // ProxyJobTests may leave http_proxy pointing at tinyproxy.
        Environment.SetEnvironmentVariable("http_proxy", null);
        int port = FreePort();
        _server = new UsbApiServer(port);
        _url = "http://127.0.0.1:" + port;
    }

    public void Dispose()
    {
        _server.Dispose();
    }

    /// <summary>
    /// Port 0 lets the system pick a free port, released at once, so another process could take it
    /// before it is used.
    /// </summary>
    public static int FreePort()
    {
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        int port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }

    public static string Call(Func<IntPtr, IntPtr, IntPtr> job, string url, string request)
    {
        IntPtr urlPtr = Marshal.StringToHGlobalAuto(url), requestPtr = Marshal.StringToHGlobalAuto(request);
        IntPtr result = job(urlPtr, requestPtr);
        // The result is read before FreeHGlobal releases it.
        try { return Marshal.PtrToStringAuto(result); }
        finally { Marshal.FreeHGlobal(result); Marshal.FreeHGlobal(urlPtr); Marshal.FreeHGlobal(requestPtr); }
    }

    [Fact]
    public void GetCurrentTimeWhereNothingListensGivesShiftedError()
    {
        string url = "http://127.0.0.1:" + FreePort();
        Assert.Equal("huuru", Call((u, r) => PribedexProxy.GetCurrentTime(u, 0, 3), url, ""));
    }

    [Fact]
    public void GetCurrentTimeGivesTheServersTimeShifted()
    {
        string result = Call((u, r) => PribedexProxy.GetCurrentTime(u, 0, 3), _url, "");
        Match match = Regex.Match(result, "^{\"fxuuhqwWlph\":\"([0-9: -]+)\"}$");
        Assert.True(match.Success, result);
        DateTime time = DateTime.ParseExact(match.Groups[1].Value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        // The stub server formats DateTime.Now, so the parsed time must lie within the last
        // minute.
        Assert.InRange(time, DateTime.Now.AddMinutes(-1), DateTime.Now);
    }

    [Fact]
    public void PingUsbAPIGivesSuccessAndLogsARefusedRequest()
    {
        Assert.Equal("success", Call((u, r) => PribedexProxy.PingUsbAPI(u, r, 0), _url, "{\"serial\":\"ABC123\"}"));

        // Only the log text written by the refused call is checked, from the file's earlier
        // length, or 0 when no log exists yet.
        long logged = File.Exists("./log.txt") ? new FileInfo("./log.txt").Length : 0;
        Assert.Equal("error", Call((u, r) => PribedexProxy.PingUsbAPI(u, r, 0), _url, ""));
        Assert.EndsWith("\n{\"error\":\"empty request\"}\n", File.ReadAllText("./log.txt").Substring((int)logged));
    }

    [Fact]
    public void GetUsbAPIGivesThePostedStateOrTheServersErrorShifted()
    {
        Assert.Equal("{\"vhuldo\":\"DEF123\"}", Call((u, r) => PribedexProxy.GetUsbAPI(u, r, 0, 3), _url, "{\"serial\":\"ABC123\"}"));
        Assert.Equal("{\"huuru\":\"hpswb uhtxhvw\"}", Call((u, r) => PribedexProxy.GetUsbAPI(u, r, 0, 3), _url, ""));
    }
}
