// Stand-in for the product's server, which can't be had here: it serves the three USB API paths that
// PribedexProxy calls. It checks no token; the client's Authorization header holds a placeholder.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

public class UsbApiServer : IDisposable
{
    private readonly HttpListener _listener = new HttpListener();

    public UsbApiServer(int port)
    {
        _listener.Prefixes.Add(string.Format("http://*:{0}/", port));
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public static void Main(string[] args)
    {
        using (new UsbApiServer(int.Parse(args[0])))
        {
            Console.WriteLine("Listening on port {0}", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    private void Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.GetContext();
            }
            catch (HttpListenerException)
            {
                return;
            }
            try
            {
                Answer(context.Request, context.Response);
            }
            catch (ObjectDisposedException)
            {
                // Mono answered this request itself (411 for a POST without Content-Length).
            }
        }
    }

    private static void Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
        string route = request.HttpMethod + " " + request.Url.AbsolutePath;
        string body;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
        {
            body = reader.ReadToEnd();
        }

        int status = 200;
        string answer = "";
        if (route == "GET /core/usb/currenttime/v2")
        {
            answer = string.Format("{{\"currentTime\":\"{0:yyyy-MM-dd HH:mm:ss}\"}}", DateTime.Now);
        }
        else if (route != "POST /core/usb/ping" && route != "POST /core/usb/update")
        {
            status = 404;
            answer = "{\"error\":\"not found\"}";
        }
        else if (body.Length == 0)
        {
            status = 400;
            answer = "{\"error\":\"empty request\"}";
        }
        else if (route == "POST /core/usb/update")
        {
            answer = body;
        }

        byte[] bytes = Encoding.UTF8.GetBytes(answer);
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
        response.Close();
    }

    public void Dispose()
    {
        _listener.Close();
    }
}
