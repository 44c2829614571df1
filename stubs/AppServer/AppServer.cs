// Stand-in for the App server and the MES file server (neither is to be had here), on 127.0.0.1:8090:
// /ws the App WebSocket, /yumpkg the upload, /sendmsg the messages; any other path answers a file from the files folder.
// Usage: dotnet run --project stubs/AppServer -- <files folder>; each line typed is sent to every WebSocket client.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using Microsoft.AspNetCore.StaticFiles;

public static class AppServer
{
    public static readonly ConcurrentQueue<string> Received = new ConcurrentQueue<string>(); // what WebSocket clients sent
    public static readonly ConcurrentQueue<string> Messages = new ConcurrentQueue<string>(); // the json fields posted to /sendmsg
    private static readonly List<WebSocket> Clients = new List<WebSocket>();
    private static Timer hello;

    public static void Main(string[] args)
    {
        Start(args[0]);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            Broadcast(line);
        }
        Thread.Sleep(Timeout.Infinite);
    }

    public static void Start(string filesFolder)
    {
        string uploads = Directory.CreateTempSubdirectory("appserver-uploads").FullName;
        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:8090");
        WebApplication app = builder.Build();
        app.UseWebSockets();
        app.Map("/ws", async context =>
        {
            using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
            lock (Clients) Clients.Add(socket);
            byte[] buffer = new byte[65536];
            try
            {
                WebSocketReceiveResult result;
                while ((result = await socket.ReceiveAsync(buffer, CancellationToken.None)).MessageType != WebSocketMessageType.Close)
                {
                    string text = Encoding.UTF8.GetString(buffer, 0, result.Count);
                    Console.WriteLine("client sent: " + text);
                    Received.Enqueue(text);
                }
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (WebSocketException)
            {
            }
            lock (Clients) Clients.Remove(socket);
        });
        app.MapPost("/yumpkg", async (HttpRequest request) =>
        {
            IFormFile file = (await request.ReadFormAsync()).Files[0];
            string id = Guid.NewGuid().ToString("N");
            using (FileStream stored = File.Create(Path.Combine(uploads, id)))
            {
                await file.CopyToAsync(stored);
            }
            Console.WriteLine("stored " + file.FileName + " as " + id);
            return Results.Json(new { pkgIDs = new[] { id } });
        });
        app.MapPost("/sendmsg", async (HttpRequest request) =>
        {
            string json = (await request.ReadFormAsync())["json"];
            Console.WriteLine("message: " + json);
            Messages.Enqueue(json);
            return "ok";
        });
        app.MapFallback("{*path}", async context =>
        {
            string path = Path.Combine(filesFolder, Path.GetFileName(context.Request.Path.Value));
            if (!File.Exists(path))
            {
                context.Response.StatusCode = 404;
                return;
            }
            new FileExtensionContentTypeProvider().TryGetContentType(path, out string type);
            context.Response.ContentType = type ?? "application/octet-stream";
            await context.Response.SendFileAsync(path);
        });
        app.StartAsync().Wait();
        hello = new Timer(_ => Broadcast("hello"), null, 5000, 5000);
    }

    public static void Broadcast(string text)
    {
        byte[] data = Encoding.UTF8.GetBytes(text);
        lock (Clients)
        {
            foreach (WebSocket socket in Clients)
            {
                try
                {
                    socket.SendAsync(data, WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
