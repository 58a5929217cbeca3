// Stand-in for the Android signing app on the tablet (a device that cannot be had here): a
// WebSocket server on 127.0.0.1 that speaks the Controller's JSON messages
// ({"Type": ..., "Data": {...}}). On connection it sends an auth challenge and, when it is
// answered back, the AUTHENTICATED status; it reports its status when shown, hidden or asked for
// kiosk mode, answers size and visibility requests, answers the signature window with a signature
// drawn at the size of the field shown (SIG_OK, a PNG), the text window with text (TEXT_OK), and
// the camera with a picture of quality percent of a 640x480 frame (PHOTO_IMAGE, a PNG). Each
// connection has its own challenge and fields. Every message it receives is kept in Received.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TabletApp
{
    public class TabletAppStub
    {
        public const string TypedText = "typed on the tablet";
        private readonly HttpListener listener = new HttpListener();
        private readonly ConcurrentBag<Task> serving = new ConcurrentBag<Task>();
        private string text = "";

        /// <summary>One connection: its challenge, its signature fields' sizes and the field shown.</summary>
        private class Session
        {
            public readonly string Challenge = Guid.NewGuid().ToString("N");
            public readonly Dictionary<string, (int, int)> Fields = new Dictionary<string, (int, int)>();
            public (int, int) Shown = (200, 80);
        }

        public ConcurrentQueue<JObject> Received { get; } = new ConcurrentQueue<JObject>();

        /// <summary>Listens on http://127.0.0.1:port/ and serves each connection in the background.</summary>
        public TabletAppStub(int port)
        {
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    if (!context.Request.IsWebSocketRequest)
                    {
                        context.Response.StatusCode = 400;
                        context.Response.Close();
                        continue;
                    }
                    var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                    serving.Add(Task.Run(() => Serve(socket)));
                }
            });
        }

        /// <summary>Waits for the connections served to end, then stops listening.</summary>
        public void Stop()
        {
            Task.WaitAll(serving.ToArray(), TimeSpan.FromSeconds(10));
            listener.Close();
        }

        private async Task Serve(WebSocket socket)
        {
            var session = new Session();
            await Send(socket, "AUTH_CHALLENGE", new { Challenge = session.Challenge });
            var buffer = new byte[1 << 20];
            var message = new StringBuilder();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        break;
                    }
                    message.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    if (!result.EndOfMessage)
                        continue;
                    var received = JObject.Parse(message.ToString());
                    message.Clear();
                    Received.Enqueue(received);
                    await Answer(socket, session, (string)received["Type"], received["Data"] as JObject ?? new JObject());
                }
            }
            catch (Exception)
            {
                // The Controller went away.
            }
        }

        /// <summary>A signature across the field: a wave around its middle line.</summary>
        private static string Signature((int, int) size)
        {
            var (width, height) = size;
            return Convert.ToBase64String(Png(width, height, (x, y) => Math.Abs(y - height / 2.0 - height * 0.3 * Math.Sin(x / 20.0)) < 2));
        }

        private async Task Answer(WebSocket socket, Session session, string type, JObject data)
        {
            switch (type)
            {
                case "AUTH_CHALLENGE":
                    if ((string)data["Challenge"] == session.Challenge)
                        await Send(socket, "STATUS", new { Status = "AUTHENTICATED" });
                    break;
                case "SHOW": await Send(socket, "STATUS", new { Status = "CLIENT_DOC_SHOWN" }); break;
                case "HIDE": await Send(socket, "STATUS", new { Status = "CLIENT_DOC_HIDDEN" }); break;
                case "GET_KIOSK_MODE": await Send(socket, "STATUS", new { Status = "KIOSK_OFF" }); break;
                case "GET_SIG_WIDTH": await Send(socket, "GET_WIDTH", new { Value = 800.0 }); break;
                case "GET_SIG_HEIGHT": await Send(socket, "GET_HEIGHT", new { Value = 400.0 }); break;
                case "GET_SIG_IS_VISIBLE": await Send(socket, "GET_IS_VISIBLE", new { Value = true }); break;
                case "ADD_SIG_PLACEHOLDER":
                    session.Fields[(string)data["ID"]] = ((int)(double)data["Width"], (int)(double)data["Height"]);
                    break;
                case "SHOW_CLIENT_SIG":
                    // The signer draws in the field: the strokes go live, then OK with the picture.
                    session.Shown = session.Fields.TryGetValue((string)data["ID"] ?? "", out var field) ? field : (200, 80);
                    var (width, height) = session.Shown;
                    await Send(socket, "SET_LINE", new { X1 = 10.0, Y1 = height / 2.0, X2 = width - 10.0, Y2 = height / 2.0 });
                    await Send(socket, "SIG_OK", new { Image = Signature(session.Shown), BioData = $"10,{height / 2};{width - 10},{height / 2}" });
                    break;
                case "GET_SIG_CANVAS_IMAGE":
                    await Send(socket, "GET_SIG_CANVAS_IMAGE", new { Image = Signature(session.Shown), BioData = "" });
                    break;
                case "SHOW_CLIENT_TEXT":
                    text = (string)data["Text"] ?? "";
                    await Send(socket, "TEXT_OK", new { Text = TypedText });
                    break;
                case "TEXT_CHANGED":
                    if (data["Text"] == null)
                        await Send(socket, "TEXT_CHANGED", new { Text = text });
                    else
                        text = (string)data["Text"];
                    break;
                case "OPEN_CAMERA": await Send(socket, "STATUS", new { Status = "CAMERA_OPENED" }); break;
                case "CLOSE_CAMERA": await Send(socket, "STATUS", new { Status = "CAMERA_CLOSED" }); break;
                case "TAKE_PICTURE":
                    int quality = (int?)data["Quality"] ?? 100;
                    await Send(socket, "PHOTO_IMAGE", new { Image = Convert.ToBase64String(Png(640 * quality / 100, 480 * quality / 100, (x, y) => (x / 8 + y / 8) % 2 == 0)) });
                    break;
            }
        }

        private static async Task Send(WebSocket socket, string type, object data)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { Type = type, Data = data }));
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        /// <summary>A black-on-white RGB PNG of width x height; ink(x, y) tells the black pixels.</summary>
        public static byte[] Png(int width, int height, Func<int, int, bool> ink)
        {
            var raw = new MemoryStream();
            for (int y = 0; y < height; y++)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++)
                {
                    byte value = ink(x, y) ? (byte)0 : (byte)255;
                    raw.WriteByte(value);
                    raw.WriteByte(value);
                    raw.WriteByte(value);
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var header = new byte[13];
            BigEndian(header, 0, (uint)width);
            BigEndian(header, 4, (uint)height);
            header[8] = 8;
            header[9] = 2;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", ZLibCompress(raw.ToArray()));
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static byte[] ZLibCompress(byte[] data)
        {
            var output = new MemoryStream();
            using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, true))
                zlib.Write(data, 0, data.Length);
            return output.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            var length = new byte[4];
            BigEndian(length, 0, (uint)data.Length);
            png.Write(length);
            var body = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type).CopyTo(body, 0);
            data.CopyTo(body, 4);
            png.Write(body);
            var crc = new byte[4];
            BigEndian(crc, 0, Crc32(body));
            png.Write(crc);
        }

        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }

        private static void BigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        /// <summary>dotnet run -- [port ...]: one tablet on each port (8777 and the camera's 8080 by default).</summary>
        public static void Main(string[] args)
        {
            foreach (var port in args.Length > 0 ? args : new[] { "8777", "8080" })
            {
                new TabletAppStub(int.Parse(port));
                Console.WriteLine($"Tablet stand-in on ws://127.0.0.1:{port}/");
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
