// Stand-in for the licence server behind Online.Url, for runs and tests on this machine only.
// It listens on 127.0.0.1 at the port given as its argument, reads each request as Online.Send
// writes it, and always refuses: a PC with a licence gets it revoked, a PC on trial gets its
// trial ended today. Point the library at it with LWRFSTUDIO_LICENSE_URL=http://127.0.0.1:<port>/.
using System.Net;
using System.Text.Json;

namespace LicenseServer;

public static class Program
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static void Main(string[] args)
    {
        using var listener = Start(int.Parse(args[0]));
        Console.WriteLine($"licence server stand-in on {listener.Prefixes.First()}");
        Serve(listener);
    }

    public static HttpListener Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        return listener;
    }

    /// <summary>Answers every request until the listener is stopped.</summary>
    public static void Serve(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            using var response = context.Response;
            try
            {
                var request = JsonDocument.Parse(context.Request.InputStream).RootElement;
                bool licensed = request.GetProperty("licensed").GetBoolean();
                Console.WriteLine($"{request.GetProperty("event")} from {request.GetProperty("pcId")}: {(licensed ? "licence revoked" : "trial ended")}");
                var answer = licensed
                    ? new { blocked = false, trialEnd = (DateOnly?)null, revoked = true }
                    : new { blocked = true, trialEnd = (DateOnly?)DateOnly.FromDateTime(DateTime.Today), revoked = false };
                JsonSerializer.Serialize(response.OutputStream, answer, Json);
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                response.StatusCode = 400;
            }
        }
    }
}
