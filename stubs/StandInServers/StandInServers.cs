// Stand-in servers (not the real services), on loopback. Every reply is computed from its request.
//   StandInServers [OUTSIDE_PORT [OLLAMA_PORT]]      OpenAI, the licence server and the download hosts on
//                                                    OUTSIDE_PORT (18080), Ollama on OLLAMA_PORT (11434)
//   StandInServers llama -m MODEL --port PORT ...    llama-server (what the downloaded engine zip starts)
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

public static class StandInServers
{
    public const int DefaultOutsidePort = 18080;
    public const int DefaultOllamaPort = 11434;
    private const int GgufBytes = 3 * 1048576;

    private static readonly Lazy<byte[]> GgufFile = new Lazy<byte[]>(() =>
    {
        var file = new byte[GgufBytes];
        Encoding.ASCII.GetBytes("GGUF").CopyTo(file, 0);
        for (var i = 4; i < file.Length; i++)
        {
            file[i] = (byte)(i % 251);
        }

        return file;
    });

    private static readonly List<string> OllamaModels = new List<string> { "phi3:mini", "moondream" };

    /// <summary>The body of the last chat request that any role received.</summary>
    public static string LastChatRequest { get; private set; }

    public static void Main(string[] args)
    {
        if (args.FirstOrDefault() == "llama")
        {
            var model = Path.GetFileName(ArgAfter(args, "-m"));
            Serve(int.Parse(ArgAfter(args, "--port")), context => Llama(context, model));
            Console.Error.WriteLine("llama-server stand-in for " + model);
        }
        else
        {
            var outsidePort = args.Length > 0 ? int.Parse(args[0]) : DefaultOutsidePort;
            var ollamaPort = args.Length > 1 ? int.Parse(args[1]) : DefaultOllamaPort;
            Start(outsidePort, ollamaPort);
            Console.WriteLine("Stand-in servers: outside addresses on http://127.0.0.1:" + outsidePort + ", Ollama on http://127.0.0.1:" + ollamaPort);
        }

        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Starts the outside roles (OpenAI, licence, downloads) and Ollama in this process.</summary>
    public static void Start(int outsidePort, int ollamaPort)
    {
        Serve(outsidePort, Outside);
        Serve(ollamaPort, Ollama);
    }

    private static string ArgAfter(string[] args, string name) => args[Array.IndexOf(args, name) + 1];

    private static void Serve(int port, Func<HttpListenerContext, Task> handle)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Prefixes.Add("http://localhost:" + port + "/");
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await handle(context);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("[stand-in] " + e.Message);
                    }
                    finally
                    {
                        context.Response.Close();
                    }
                });
            }
        });
    }

    private static async Task Outside(HttpListenerContext context)
    {
        var path = context.Request.Url.AbsolutePath;
        if (path == "/v1/chat/completions")
        {
            var auth = context.Request.Headers["Authorization"] ?? string.Empty;
            if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || auth.Length <= 7)
            {
                await Json(context, 401, new { error = new { message = "You didn't provide an API key.", type = "invalid_request_error", code = "invalid_api_key" } });
                return;
            }

            await OpenAiChat(context, null);
        }
        else if (path == "/api/verify.php")
        {
            await Json(context, 404, new { active = false, message = "License key not recognised." });
        }
        else if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            await Bytes(context, 200, EngineZip(), "application/zip");
        }
        else if (path.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase))
        {
            await Gguf(context);
        }
        else
        {
            await Json(context, 404, new { error = new { message = "Not found: " + path } });
        }
    }

    private static async Task Llama(HttpListenerContext context, string model)
    {
        switch (context.Request.Url.AbsolutePath)
        {
            case "/health":
                await Json(context, 200, new { status = "ok" });
                break;
            case "/v1/models":
                await Json(context, 200, new { data = new[] { new { id = model } } });
                break;
            case "/v1/chat/completions":
                await OpenAiChat(context, model);
                break;
            default:
                await Json(context, 404, new { error = new { message = "Not found" } });
                break;
        }
    }

    // Chat Completions: SSE with "stream": true, else one JSON body.
    private static async Task OpenAiChat(HttpListenerContext context, string servedModel)
    {
        var request = await ReadChat(context);
        var reply = Reply(servedModel ?? (string)request["model"], request, null);
        if (request["stream"]?.GetValue<bool>() != true)
        {
            await Json(context, 200, new { choices = new[] { new { message = new { role = "assistant", content = reply } } } });
            return;
        }

        context.Response.ContentType = "text/event-stream";
        foreach (var piece in Pieces(reply))
        {
            await Write(context, "data: " + JsonSerializer.Serialize(new { choices = new[] { new { delta = new { content = piece } } } }) + "\n\n");
        }

        await Write(context, "data: [DONE]\n\n");
    }

    private static async Task Ollama(HttpListenerContext context)
    {
        switch (context.Request.Url.AbsolutePath)
        {
            case "/api/tags":
                await Json(context, 200, new { models = OllamaModels.Select(name => new { name }).ToArray() });
                break;
            case "/api/pull":
                await OllamaPull(context);
                break;
            case "/api/chat":
                await OllamaChat(context);
                break;
            default:
                await Json(context, 404, new { error = "not found" });
                break;
        }
    }

    // NDJSON: a line a piece of message.content, the last line done:true.
    private static async Task OllamaChat(HttpListenerContext context)
    {
        var request = await ReadChat(context);
        var model = (string)request["model"];
        if (!OllamaModels.Contains(model) && !OllamaModels.Contains(model + ":latest"))
        {
            await Json(context, 404, new { error = "model \"" + model + "\" not found, try pulling it first" });
            return;
        }

        var images = request["messages"].AsArray().Last()["images"]?.AsArray();
        var png = images?.Count > 0 ? Convert.FromBase64String((string)images[0]) : null;
        context.Response.ContentType = "application/x-ndjson";
        foreach (var piece in Pieces(Reply(model, request, png)))
        {
            await Write(context, JsonSerializer.Serialize(new { model, message = new { role = "assistant", content = piece }, done = false }) + "\n");
        }

        await Write(context, JsonSerializer.Serialize(new { model, message = new { role = "assistant", content = string.Empty }, done = true }) + "\n");
    }

    private static async Task OllamaPull(HttpListenerContext context)
    {
        var name = (string)JsonNode.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync())["name"];
        context.Response.ContentType = "application/x-ndjson";
        await Write(context, "{\"status\":\"pulling manifest\"}\n");
        const long total = 4096;
        for (long done = 1024; done <= total; done += 1024)
        {
            await Write(context, JsonSerializer.Serialize(new { status = "pulling " + name, completed = done, total }) + "\n");
        }

        lock (OllamaModels)
        {
            OllamaModels.Add(name.Contains(':') ? name : name + ":latest");
        }

        await Write(context, "{\"status\":\"success\"}\n");
    }

    private static async Task<JsonNode> ReadChat(HttpListenerContext context)
    {
        var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
        LastChatRequest = body;
        return JsonNode.Parse(body);
    }

    // Names the model, counts the messages (system prompt and history included), gives back the last user message.
    private static string Reply(string model, JsonNode request, byte[] png)
    {
        var messages = request["messages"].AsArray();
        var lastUser = messages.LastOrDefault(m => (string)m["role"] == "user");
        var seen = png == null ? string.Empty
            : " It sees a " + System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)) + "x"
                + System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)) + " image.";
        return "Stand-in " + model + " got " + messages.Count + " messages." + seen + " You said: " + (string)lastUser?["content"];
    }

    private static IEnumerable<string> Pieces(string reply) => reply.Split(' ').Select((word, i) => i == 0 ? word : " " + word);

    private static async Task Write(HttpListenerContext context, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        await context.Response.OutputStream.WriteAsync(bytes);
        await context.Response.OutputStream.FlushAsync();
        await Task.Delay(10);
    }

    private static Task Json(HttpListenerContext context, int status, object body) =>
        Bytes(context, status, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body)), "application/json");

    private static async Task Bytes(HttpListenerContext context, int status, byte[] body, string type)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = type;
        context.Response.ContentLength64 = body.Length;
        await context.Response.OutputStream.WriteAsync(body);
    }

    // A zip whose llama-server.exe is a launcher script (run bit set) for the llama role of this program.
    private static byte[] EngineZip()
    {
        var self = typeof(StandInServers).Assembly.Location;
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            var entry = archive.CreateEntry("llama-bin/llama-server.exe");
            entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
            using var writer = new StreamWriter(entry.Open());
            writer.Write("#!/bin/sh\nexec dotnet \"" + self + "\" llama \"$@\"\n");
        }

        return zip.ToArray();
    }

    // A few MiB; honours "Range: bytes=N-" with 206, and 416 past the end.
    private static async Task Gguf(HttpListenerContext context)
    {
        var file = GgufFile.Value;
        var range = context.Request.Headers["Range"];
        if (range == null)
        {
            await Bytes(context, 200, file, "application/octet-stream");
            return;
        }

        var from = long.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
        if (from >= file.Length)
        {
            context.Response.AddHeader("Content-Range", "bytes */" + file.Length);
            await Bytes(context, 416, Array.Empty<byte>(), "application/octet-stream");
            return;
        }

        context.Response.AddHeader("Content-Range", "bytes " + from + "-" + (file.Length - 1) + "/" + file.Length);
        await Bytes(context, 206, file.AsSpan((int)from).ToArray(), "application/octet-stream");
    }
}
