// Stand-in for the vendor's licensing server, NOT the server itself. It listens on 127.0.0.1 on
// the port it is given and refuses every call: keys are invalid, nothing is deactivated, no trial
// code is sent and no trial starts, and it issues no pass. It lets the Studio's licence window and
// the tests run against something real without any way past the licence check.
using System.Net;
using System.Text;

namespace DRANOTRA.Stubs;

public static class LicenseServerStub
{
    public const string RefusalMessage = "Refused by the licensing-server stand-in.";

    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
        using var listener = Start(port);
        Console.WriteLine($"Licensing-server stand-in refusing every call on http://127.0.0.1:{port}/");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }

                var answer = Answer(context.Request.Url!.AbsolutePath);
                context.Response.StatusCode = answer == null ? 404 : 200;
                context.Response.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(answer ?? "{}");
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
        return listener;
    }

    private static string? Answer(string path)
    {
        var refused = $"\"message\":\"{RefusalMessage}\"";
        if (path.EndsWith("/trial/check")) return "{\"ok\":false,\"status\":\"none\"}";
        if (path.EndsWith("/trial/request-code") || path.EndsWith("/trial/start")) return $"{{\"ok\":false,\"status\":\"refused\",{refused}}}";
        if (path.EndsWith("/deactivate")) return "{\"ok\":false}";
        if (path.EndsWith("/validate") || path.EndsWith("/revalidate")) return $"{{\"isValid\":false,{refused}}}";
        return null;
    }
}
