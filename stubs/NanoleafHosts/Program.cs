/*
 * Stand-in for the hosts that the module talks to and that can't be had here: one Nanoleaf panel
 * (its local API, its event stream and its mDNS answer), the Nanoleaf cloud (sign-in and device
 * list) and the licence server, which refuses every check. It listens on 127.0.0.1 only.
 *
 * dotnet run --project stubs/NanoleafHosts -- [--name "Living Room"] [--token panel-token]
 *   [--user user@example.com] [--password secret] [--client-id client] [--client-secret secret]
 *   [--panel-port 16021] [--cloud-port 8080] [--licence-port 8081] [--mdns-port 5353]
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var options = new Dictionary<string, string>
{
    ["name"] = "Living Room", ["token"] = "panel-token", ["user"] = "user@example.com", ["password"] = "secret",
    ["client-id"] = "client", ["client-secret"] = "client-secret", ["panel-port"] = "16021",
    ["cloud-port"] = "8080", ["licence-port"] = "8081", ["mdns-port"] = "5353",
};
for (int i = 0; i + 1 < args.Length; i += 2)
{
    options[args[i].TrimStart('-')] = args[i + 1];
}

string name = options["name"], token = options["token"], accessToken = Guid.NewGuid().ToString("N");
const string Mac = "00:55:da:50:12:34", Serial = "S19124C8036";
string[] effects = { "Forest", "Nemo", "Northern Lights", "Sunset" };
var state = new Dictionary<string, int> { ["brightness"] = 100, ["hue"] = 0, ["sat"] = 0, ["ct"] = 4000 };
var limits = new Dictionary<string, (int Min, int Max, int Attr)>
{
    ["brightness"] = (0, 100, 2), ["hue"] = (0, 360, 3), ["sat"] = (0, 100, 4), ["ct"] = (1200, 6500, 5),
};
string colorMode = "ct", selected = effects[0];
var streams = new List<Stream>();

// Writes one id/data pair to every open event stream, dropping the streams that have closed.
void SendEvent(int id, int attr, object value)
{
    byte[] line = Encoding.UTF8.GetBytes($"id: {id}\ndata: {JsonSerializer.Serialize(new { events = new[] { new { attr, value } } })}\n\n");
    lock (streams)
    {
        foreach (Stream stream in streams.ToArray())
        {
            try
            {
                stream.Write(line);
                stream.Flush();
            }
            catch (Exception)
            {
                streams.Remove(stream);
            }
        }
    }
}

void SetColorMode(string mode)
{
    if (colorMode != mode)
    {
        colorMode = mode;
        SendEvent(1, 6, mode);
    }
}

void Reply(HttpListenerResponse response, int status, object body = null)
{
    response.StatusCode = status;
    if (body != null)
    {
        response.ContentType = "application/json";
        response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(body));
    }

    response.Close();
}

void Panel(HttpListenerContext context, string body)
{
    string path = context.Request.Url.AbsolutePath, prefix = "/api/v1/" + token;
    if (!path.StartsWith(prefix))
    {
        Reply(context.Response, 401);
    }
    else if (path == prefix + "/events")
    {
        context.Response.ContentType = "text/event-stream";
        context.Response.SendChunked = true;
        context.Response.OutputStream.Write("\n"u8);
        context.Response.OutputStream.Flush();
        lock (streams)
        {
            // Every open stream gets every event that SendEvent writes, whatever event ids its
            // query asks for, unlike a real Nanoleaf panel, which streams only the event types
            // listed in the id parameter of its events request.
            streams.Add(context.Response.OutputStream);
        }
    }
    else if (path == prefix + "/state" && context.Request.HttpMethod == "PUT")
    {
        // Only brightness, hue, sat and ct are applied and any duration is ignored, so on is
        // skipped and GET always reports it true, unlike a real panel's local API, which switches
        // power on that key and fades brightness over a duration.
        foreach (var (key, change) in JsonNode.Parse(body).AsObject())
        {
            if (!limits.TryGetValue(key, out var limit))
            {
                continue;
            }

            int value = change["value"]?.GetValue<int>() ?? state[key] + change["increment"].GetValue<int>();
            state[key] = Math.Clamp(value, limit.Min, limit.Max);
            if (key != "brightness")
            {
                SetColorMode(key == "ct" ? "ct" : "hs");
            }

            SendEvent(1, limit.Attr, state[key]);
        }

        Reply(context.Response, 204);
    }
    else if (path == prefix + "/effects" && context.Request.HttpMethod == "PUT")
    {
        string effect = JsonNode.Parse(body)["select"]?.GetValue<string>();
        if (!effects.Contains(effect))
        {
            Reply(context.Response, 404);
            return;
        }

        selected = effect;
        SetColorMode("effect");
        SendEvent(3, 1, effect);
        Reply(context.Response, 204);
    }
    else if (path == prefix && context.Request.HttpMethod == "GET")
    {
        object Range(string key) => new { value = state[key], min = limits[key].Min, max = limits[key].Max };
        Reply(context.Response, 200, new
        {
            name, serialNo = Serial, manufacturer = "Nanoleaf", model = "NL29",
            state = new { on = new { value = true }, brightness = Range("brightness"), hue = Range("hue"), sat = Range("sat"), ct = Range("ct"), colorMode },
            effects = new { select = selected, effectsList = effects },
        });
    }
    else
    {
        Reply(context.Response, 404);
    }
}

void Cloud(HttpListenerContext context, string body)
{
    string path = context.Request.Url.AbsolutePath;
    if (path == "/api/v2/partner/token")
    {
        JsonNode sign = JsonNode.Parse(body);
        bool known = (string)sign["username"] == options["user"] && (string)sign["password"] == options["password"]
            && (string)sign["client_id"] == options["client-id"] && (string)sign["client_secret"] == options["client-secret"];
        Reply(context.Response, known ? 200 : 401, known ? new { access_token = accessToken } : null);
    }
    else if (path == "/api/v1/crestron/intents" && context.Request.Headers["Authorization"] == "Bearer " + accessToken)
    {
        var device = new
        {
            id = Serial, type = "action.devices.types.LIGHT", otherDeviceIds = new[] { new { deviceId = Serial } },
            name = new { name }, willReportState = true,
            deviceInfo = new { manufacturer = "Nanoleaf", model = "NL29", swVersion = "1.0.0" },
            customData = new { ip_address = "127.0.0.1", openAPIAuthToken = token, mac_address = Mac },
        };
        Reply(context.Response, 200, new { requestId = (string)JsonNode.Parse(body)["requestId"], payload = new { agentUserId = options["user"], devices = new[] { device } } });
    }
    else
    {
        Reply(context.Response, 401);
    }
}

void Licence(HttpListenerContext context, string body)
{
    Reply(context.Response, 403, new { status = "LicenceInvalid", data = new { count = 0, valid_to = (long?)null } });
}

void Serve(string port, Action<HttpListenerContext, string> handle)
{
    var listener = new HttpListener();
    listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    listener.Start();
    Task.Run(() =>
    {
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            Task.Run(() =>
            {
                try
                {
                    handle(context, new StreamReader(context.Request.InputStream).ReadToEnd());
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Reply(context.Response, 400);
                }
            });
        }
    });
}

// The panel's mDNS answer: PTR, SRV, TXT and A records, with names written out in full.
byte[] MdnsAnswer()
{
    var bytes = new List<byte>();
    void UShort(int value) => bytes.AddRange(new[] { (byte)(value >> 8), (byte)value });
    void Name(string dotted)
    {
        foreach (string label in dotted.Split('.'))
        {
            bytes.Add((byte)Encoding.UTF8.GetByteCount(label));
            bytes.AddRange(Encoding.UTF8.GetBytes(label));
        }

        bytes.Add(0);
    }

    void Record(string owner, int type, Action data)
    {
        Name(owner);
        UShort(type);
        UShort(0x8001);
        UShort(0);
        UShort(120);
        int lengthAt = bytes.Count;
        UShort(0);
        data();
        int length = bytes.Count - lengthAt - 2;
        bytes[lengthAt] = (byte)(length >> 8);
        bytes[lengthAt + 1] = (byte)length;
    }

    string service = "_nanoleafapi._tcp.local", instance = name + "." + service, host = "nanoleaf-stand-in.local";
    foreach (int value in new[] { 0, 0x8400, 0, 1, 0, 3 })
    {
        UShort(value);
    }

    Record(service, 12, () => Name(instance));
    Record(instance, 33, () =>
    {
        UShort(0);
        UShort(0);
        UShort(int.Parse(options["panel-port"]));
        Name(host);
    });
    Record(instance, 16, () =>
    {
        foreach (string entry in new[] { "id=" + Mac.ToUpperInvariant(), "md=NL29", "srcvers=1.0.0" })
        {
            bytes.Add((byte)entry.Length);
            bytes.AddRange(Encoding.ASCII.GetBytes(entry));
        }
    });
    Record(host, 1, () => bytes.AddRange(new byte[] { 127, 0, 0, 1 }));
    return bytes.ToArray();
}

Serve(options["panel-port"], Panel);
Serve(options["cloud-port"], Cloud);
Serve(options["licence-port"], Licence);
Console.WriteLine($"Panel \"{name}\" on 127.0.0.1:{options["panel-port"]}, cloud on {options["cloud-port"]}, licence server on {options["licence-port"]}");
using var mdns = new UdpClient();
byte[] answer = MdnsAnswer();
while (true)
{
    mdns.Send(answer, answer.Length, "127.0.0.1", int.Parse(options["mdns-port"]));
    Thread.Sleep(5000);
}
