// Stand-in for the licence server (the App's API origin), for runs and tests on this machine. It
// listens on 127.0.0.1 and refuses every request the way the real service refuses: a non-2xx
// answer {"error":"code"}, "license_not_found" for licence requests (v2/license) and
// "invalid_license" for offline, template, weather and any other request. It always refuses: it
// holds no key, signs nothing and grants nothing.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AlraTia.Stubs.LicenseServer;

public sealed class LicenseServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private Task? _serving;

    public Uri Origin { get; private set; } = new("http://127.0.0.1/");

    /// <summary>Port 0 takes a free port.</summary>
    public void Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Origin = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Origin.ToString());
        _listener.Start();
        _serving = ServeAsync();
    }

    public void Stop()
    {
        if (_listener.IsListening) _listener.Stop();
        _serving?.GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        Stop();
        _listener.Close();
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException
                or InvalidOperationException)
            {
                return;
            }
            try
            {
                Refuse(context);
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException
                or IOException)
            {
                // A request the listener already answered (e.g. 411) or a client that went away.
            }
        }
    }

    private static void Refuse(HttpListenerContext context)
    {
        using var response = context.Response;
        // The request is read whole and the connection closed with the answer: the listener may drop a
        // kept-alive connection that the client posts its next request on, which then gets no answer.
        context.Request.InputStream.CopyTo(Stream.Null);
        string code = context.Request.Url?.AbsolutePath.TrimEnd('/') == "/v2/license"
            ? "license_not_found"
            : "invalid_license";
        byte[] body = Encoding.UTF8.GetBytes($"{{\"error\":\"{code}\"}}");
        response.StatusCode = (int)HttpStatusCode.Forbidden;
        response.ContentType = "application/json";
        response.KeepAlive = false;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }
}
