using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using TaltaTia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ServerJobTests
{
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
        try { return Marshal.PtrToStringAuto(result); }
        finally { Marshal.FreeHGlobal(result); Marshal.FreeHGlobal(urlPtr); Marshal.FreeHGlobal(requestPtr); }
    }

    [Fact]
    public void GetCurrentTimeWhereNothingListensGivesShiftedError()
    {
        Environment.SetEnvironmentVariable("http_proxy", null);
        string url = "http://127.0.0.1:" + FreePort();
        Assert.Equal("huuru", Call((u, r) => PribedexProxy.GetCurrentTime(u, 0, 3), url, ""));
    }
}
