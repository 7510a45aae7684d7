/*
 * Runs PribedexProxy's proxy and credential jobs against a real tinyproxy process that forwards to
 * the stub USB API server, with console input scripted to answer the credentials prompt.
 * TinyproxyFixture is built once for the class: it reads both ports from tinyproxy.conf, points
 * the credential store at a temporary folder, and starts the server and the proxy, then removes
 * them all on Dispose. Each test first sets http_proxy and the prompt answers through UseProxy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using TaltaTia;
using Xunit;

public class TinyproxyFixture : IDisposable
{
    public readonly int ProxyPort, ServerPort;
    private readonly UsbApiServer _server;
    private readonly Process _proxy;
    /// <summary>
    /// A random folder under the temp path, created by the first credential save; Dispose deletes
    /// it only if it exists.
    /// </summary>
    private readonly string _store = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public TinyproxyFixture()
    {
        string conf = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tinyproxy.conf");
        string text = File.ReadAllText(conf);
        // Each pattern needs a newline before it, so a setting on the file's first line is missed;
        // if either is missing, Groups[1] is empty and int.Parse throws, failing the fixture.
        ProxyPort = int.Parse(Regex.Match(text, @"\nPort (\d+)").Groups[1].Value);
        ServerPort = int.Parse(Regex.Match(text, @"\nUpstream http 127\.0\.0\.1:(\d+)").Groups[1].Value);
        // A credential store of this run's own, apart from the user's (Mono reads XDG_DATA_HOME at each call).
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _store);
        _server = new UsbApiServer(ServerPort);
        _proxy = Process.Start(new ProcessStartInfo("tinyproxy", "-d -c " + conf) { UseShellExecute = false });
        // Polls up to 50 times, 100 ms apart, about 5 seconds in all, for tinyproxy to accept; if
        // it never does, the constructor still returns and the tests fail on their own calls.
        for (int i = 0; i < 50; i++)
        {
            try
            {
                new TcpClient("127.0.0.1", ProxyPort).Close();
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
    }

    public void Dispose()
    {
        _proxy.Kill();
        _proxy.WaitForExit();
        _server.Dispose();
        if (Directory.Exists(_store))
        {
            Directory.Delete(_store, true);
        }
    }
}

public class ProxyJobTests : IClassFixture<TinyproxyFixture>
{
    private readonly TinyproxyFixture _fixture;
    private readonly string _url;

    public ProxyJobTests(TinyproxyFixture fixture)
    {
        _fixture = fixture;
        // The host usbapi is only passed on: tinyproxy hands every request to its upstream, which
        // the conf sets to the stub server at ServerPort.
        _url = "http://usbapi:" + fixture.ServerPort;
    }

    private void UseProxy(string host, string answers)
    {
        Environment.SetEnvironmentVariable("http_proxy", string.Format("http://{0}:{1}", host, _fixture.ProxyPort));
        // The stub prompt reads the user name, the password and, when the save box is shown, a y/n
        // answer, one line each from this reader.
        Console.SetIn(new StringReader(answers));
    }

    private static string StoreFile(string host)
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CredentialManagement", host);
    }

    [Fact]
    public void SetProxyCppAsksForCredentialsAndKeepsThemForTheSession()
    {
        UseProxy("127.0.0.1", "proxyuser\nproxypass\nn\n");
        Assert.Equal(HttpStatusCode.ProxyAuthenticationRequired, PribedexProxy.TrialConnect(_url));

        TextWriter output = Console.Out;
        var shown = new StringWriter();
        // Console output is captured to check that the proxy address was shown; the finally block
        // restores it and frees the native string even if the call throws.
        Console.SetOut(shown);
        IntPtr url = Marshal.StringToHGlobalAuto(_url);
        try { PribedexProxy.SetProxyCpp(url, 1); }
        finally { Console.SetOut(output); Marshal.FreeHGlobal(url); }

        Assert.Contains("127.0.0.1:" + _fixture.ProxyPort, shown.ToString());
        Assert.False(File.Exists(StoreFile("127.0.0.1")));
        Assert.Equal("proxypass", PribedexProxy.GetCredential(_url).Password);
        Assert.NotEqual(HttpStatusCode.ProxyAuthenticationRequired, PribedexProxy.TrialConnect(_url));
        Assert.Matches("^{\"fxuuhqwWlph\":\"[0-9: -]+\"}$", ServerJobTests.Call((u, r) => PribedexProxy.GetCurrentTime(u, 1, 3), _url, ""));
    }

    [Fact]
    public void EmptyUserNameLeavesTheProxyWithoutCredentials()
    {
        // An empty first line makes the stub prompt cancel before it reads a password.
        UseProxy("localhost", "\n");
        WebProxy proxy = PribedexProxy.SetProxy(_url);

        Assert.Equal(new Uri("http://localhost:" + _fixture.ProxyPort), proxy.Address);
        Assert.Null(proxy.Credentials);
        // Without credentials the time call fails and gives the same shifted error as when nothing
        // listens.
        Assert.Equal("huuru", ServerJobTests.Call((u, r) => PribedexProxy.GetCurrentTime(u, 1, 3), _url, ""));
    }

    [Fact]
    public void SaveCheckedKeepsCredentialsInTheStore()
    {
        UseProxy("localhost", "proxyuser\nproxypass\ny\n");
        try
        {
            PribedexProxy.SetCredential(_url);

            Assert.True(File.Exists(StoreFile("localhost")));
            NetworkCredential credential = PribedexProxy.GetCredential(_url);
            Assert.Equal("proxyuser", credential.UserName);
            Assert.Equal("proxypass", credential.Password);
            Assert.NotEqual(HttpStatusCode.ProxyAuthenticationRequired, PribedexProxy.TrialConnect(_url));
        }
        finally
        {
            // Removed even on failure so that later localhost tests do not pick up the saved
            // credential.
            File.Delete(StoreFile("localhost"));
        }
    }

    [Fact]
    public void TrialConnectWithoutProxyGivesTheServersStatus()
    {
        // Other tests leave http_proxy set in this shared process, so it is cleared to send the
        // trial straight to the server.
        Environment.SetEnvironmentVariable("http_proxy", null);
        string server = "http://127.0.0.1:" + _fixture.ServerPort;

        Assert.Equal(HttpStatusCode.OK, PribedexProxy.TrialConnect(server + "/core/usb/currenttime/v2"));
        // A free port has no listener, and the refused connection is expected back as 500 rather
        // than as an exception.
        Assert.Equal(HttpStatusCode.InternalServerError, PribedexProxy.TrialConnect("http://127.0.0.1:" + ServerJobTests.FreePort()));
    }
}
