// Stand-in for the streaming system's gateway server and its players: serves the gateway's WebSocket JSON API
// on 127.0.0.1, answers the discovery query on UDP 127.0.0.1:5353 and listens as the players' LPEC port
// (TCP 127.0.0.1:23). Its system comes from the seed (system.json); every answer is built from the request and
// the current state, and every change is pushed to the sessions subscribed to it. The WebSocket is served with
// System.Net.WebSockets, which hands on each session's frames in order up to its close.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZaltaLioGateway
{
    public class GatewayServer
    {
        private readonly object stateLock = new object();
        private readonly JObject seed;
        private readonly JObject media;
        private readonly Dictionary<string, JObject> rooms = new Dictionary<string, JObject>();
        private readonly List<GatewaySession> sessions = new List<GatewaySession>();
        private HttpListener http;
        private UdpClient discovery;
        private TcpListener lpec;
        private int sessionCounter;
        private int queueCounter;

        public int Port { get; private set; }
        public event Action<JObject> RequestReceived;
        public event Action<string> LpecReceived;
        public event Action LpecConnected;

        public GatewayServer(JObject seed)
        {
            this.seed = seed;
            media = (JObject)seed["media"];

            foreach (JObject room in seed["rooms"])
            {
                room["queue"] = new JArray(((JArray)room["queue"] ?? new JArray()).Select(id => NewQueueEntry((string)id)));
                room["pins"] = room["pins"] ?? new JArray(seed["pins"].Select(id => PinEntry((string)id)));
                room["sources"] = room["sources"] ?? seed["sources"].DeepClone();
                room["services"] = room["services"] ?? seed["services"].DeepClone();
                rooms[(string)room["name"]] = room;
            }
        }

        public static JObject LoadSeed()
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "system.json")));
        }

        public JObject Room(string name)
        {
            lock (stateLock)
            {
                return (JObject)rooms[name].DeepClone();
            }
        }

        public List<string> RoomNames()
        {
            lock (stateLock)
            {
                return rooms.Keys.ToList();
            }
        }

        public JObject Media(string id)
        {
            lock (stateLock)
            {
                return (JObject)media[id].DeepClone();
            }
        }

        public void Start(int port)
        {
            Port = port;
            http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{port}/");
            http.Start();
            Task.Run(() => Listen(http.GetContextAsync, AcceptSession));

            discovery = new UdpClient();
            discovery.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            discovery.Client.Bind(new IPEndPoint(IPAddress.Loopback, 5353));
            Task.Run(() => Listen(discovery.ReceiveAsync, AnswerDiscovery));

            lpec = new TcpListener(IPAddress.Loopback, 23);
            lpec.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            lpec.Start();
            Task.Run(() => Listen(lpec.AcceptTcpClientAsync, AcceptLpec));
        }

        /// <summary>Stops serving: every open session is dropped as when the gateway is lost.</summary>
        public void Stop()
        {
            http?.Close();
            discovery?.Close();
            lpec?.Stop();
            lock (stateLock)
            {
                sessions.ForEach(session => session.Socket.Abort());
                sessions.Clear();
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Hands on what the listener receives, one at a time, until the listener is closed.</summary>
        private static async Task Listen<T>(Func<Task<T>> receive, Func<T, Task> handle)
        {
            while (true)
            {
                T received;
                try
                {
                    received = await receive();
                }
                catch (Exception ex) when (ex is ObjectDisposedException || ex is Win32Exception)
                {
                    return;
                }
                await handle(received);
            }
        }

        private async Task AcceptSession(HttpListenerContext context)
        {
            if (!context.Request.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                return;
            }
            var session = new GatewaySession((await context.AcceptWebSocketAsync(null)).WebSocket);
            lock (stateLock)
            {
                sessions.Add(session);
            }
            _ = Task.Run(() => Serve(session));
        }

        /// <summary>Handles the session's frames one at a time, in the order they arrive, until it closes.</summary>
        private async Task Serve(GatewaySession session)
        {
            var buffer = new byte[65536];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult frame = await session.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (frame.MessageType == WebSocketMessageType.Close)
                    {
                        await session.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        break;
                    }
                    message.Write(buffer, 0, frame.Count);
                    if (!frame.EndOfMessage)
                    {
                        continue;
                    }
                    string text = Encoding.UTF8.GetString(message.ToArray());
                    message.SetLength(0);
                    try
                    {
                        Handle(session, JObject.Parse(text));
                    }
                    catch (JsonReaderException)
                    {
                        Console.WriteLine($"[gateway] dropped a frame that is not JSON: {text}");
                    }
                }
            }
            catch (Exception ex) when (ex is WebSocketException || ex is ObjectDisposedException)
            {
            }
            lock (stateLock)
            {
                sessions.Remove(session);
            }
        }

        private async Task AnswerDiscovery(UdpReceiveResult query)
        {
            string text = Encoding.ASCII.GetString(query.Buffer);
            if (text.Contains("gateway-peldevio") || text.Contains("zaltalio"))
            {
                Console.WriteLine($"[discovery] query from {query.RemoteEndPoint}, answering with port {Port}");
                byte[] answer = Encoding.ASCII.GetBytes(new JObject { ["service"] = "zaltalio", ["address"] = "127.0.0.1", ["port"] = Port }.ToString(Formatting.None));
                await discovery.SendAsync(answer, answer.Length, query.RemoteEndPoint);
            }
        }

        private Task AcceptLpec(TcpClient client)
        {
            LpecConnected?.Invoke();
            _ = Task.Run(() => ServeLpec(client));
            return Task.CompletedTask;
        }

        private void ServeLpec(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte[] alive = Encoding.ASCII.GetBytes("ALIVE Ds\r\n");
                stream.Write(alive, 0, alive.Length);

                var reader = new StreamReader(stream, Encoding.ASCII);
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim('\r', '\n');
                        if (line.Length == 0)
                        {
                            continue;
                        }
                        Console.WriteLine($"[LPEC] received: {line}");
                        LpecReceived?.Invoke(line);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private void Handle(GatewaySession session, JObject request)
        {
            string path = (string)request["requestPath"];
            string tag = (string)request["tag"];
            string roomName = (string)request["room"];
            Console.WriteLine($"[gateway] {request.ToString(Formatting.None)}");
            RequestReceived?.Invoke(request);

            lock (stateLock)
            {
                JObject room = roomName != null && rooms.ContainsKey(roomName) ? rooms[roomName] : null;

                if (path.StartsWith("/V2/") && path.EndsWith("/status"))
                {
                    string endpoint = path.Split('/')[2];
                    string key = endpoint == "topology" ? endpoint : $"{endpoint}|{roomName}";

                    if ((int?)request["update"] == 1)
                    {
                        session.Subscriptions.Add(key);
                        session.Push(endpoint == "topology" ? Topology() : Status(room, endpoint));
                    }
                    else
                    {
                        session.Subscriptions.Remove(key);
                    }
                }
                else
                {
                    Command(session, request, path, tag, room);
                }
            }
        }

        private void Command(GatewaySession session, JObject request, string path, string tag, JObject room)
        {
            switch (path)
            {
                case "/V2/api/version":
                    session.Push(Reply(path, tag, "data", new JObject { ["currentVersion"] = seed["version"], ["onDevice"] = seed["onDevice"] }));
                    return;
                case "/session/create":
                    session.Push(Reply(path, tag, "session", $"session-{++sessionCounter}"));
                    return;
                case "/session/destroy":
                    session.PlaylistWindows.Remove(tag);
                    session.Push(Reply(path, tag, "session", request["session"]));
                    return;
                case "/media/browse":
                case "/media/list":
                    session.Push(Reply(path, tag, "data", Page((string)request["media_id"], Children((string)request["media_id"]), (int)request["index"], (int)request["count"])));
                    return;
                case "/media/match":
                    session.Push(Reply(path, tag, "data", Page((string)request["media_id"],
                        Match((string)request["media_id"], (string)request["class"], (string)request["match"]), (int)request["index"], (int)request["count"])));
                    return;
                case "/media/favourite":
                    Favourite((string)request["media_id"], (bool)request["favourite"]);
                    return;
            }

            if (room == null)
            {
                Console.WriteLine($"[gateway] no room for {path}");
                return;
            }

            switch (path)
            {
                case "/V2/product/set_standby":
                    room["standby"] = request["standby"];
                    if ((bool)room["standby"])
                    {
                        room["transport_state"] = "stop";
                    }
                    Changed(room, "product", "sources", "metadata", "transport");
                    break;
                case "/V2/volume/set_vol":
                    room["volume"] = Math.Max(0, Math.Min(100, (int)request["volume"]));
                    Changed(room, "volume");
                    break;
                case "/V2/volume/step_vol":
                    room["volume"] = Math.Max(0, Math.Min(100, ((int?)room["volume"] ?? 0) + (int)request["volume_step"]));
                    Changed(room, "volume");
                    break;
                case "/V2/volume/set_mute":
                    room["mute"] = request["mute"];
                    Changed(room, "volume");
                    break;
                case "/V2/transport/play":
                    room["transport_state"] = "play";
                    Changed(room, "transport");
                    break;
                case "/V2/transport/pause":
                    room["transport_state"] = "pause";
                    Changed(room, "transport");
                    break;
                case "/V2/transport/set_shuffle":
                    room["shuffle"] = request["shuffle"];
                    Changed(room, "transport");
                    break;
                case "/V2/transport/set_repeat":
                    room["repeat"] = request["repeat"];
                    Changed(room, "transport");
                    break;
                case "/V2/transport/skip_track":
                    Skip(room, (int)request["skip_track"]);
                    Changed(room, "metadata", "transport", "seek");
                    break;
                case "/V2/sources/set_source_by_system_name":
                    SelectSource(room, (string)request["system_name"]);
                    Changed(room, "sources", "metadata", "transport", "seek", "product");
                    break;
                case "/V2/seek/set_position":
                    room["elapsed"] = Math.Max(0, Math.Min((int)request["position"], (int?)Seek(room)["duration"] ?? 0));
                    Changed(room, "seek");
                    break;
                case "/V2/pins/set":
                    ((JArray)room["pins"])[(int)request["pin_index"] - 1] = PinEntry((string)request["media_id"]);
                    Changed(room, "pins");
                    break;
                case "/room/select":
                    RoomSelect(room, (string)request["media_id"], (string)request["queue"]);
                    Changed(room, "metadata", "sources", "transport", "queue", "seek", "playlist");
                    break;
                case "/V2/playlist/browse":
                    if ((int)request["update"] == 1)
                    {
                        session.PlaylistWindows[tag] = request;
                        session.Push(Playlist(room, request));
                    }
                    else
                    {
                        session.PlaylistWindows.Remove(tag);
                    }
                    break;
                case "/V2/playlist/move_to_top":
                case "/V2/playlist/move_up":
                case "/V2/playlist/move_down":
                case "/V2/playlist/move_to_end":
                case "/V2/playlist/remove":
                case "/V2/playlist/clear":
                    Edit(room, path.Substring("/V2/playlist/".Length), (string)request["media_id"]);
                    Changed(room, "queue", "playlist", "metadata", "transport", "seek");
                    break;
                default:
                    Console.WriteLine($"[gateway] unhandled request path {path}");
                    break;
            }
        }

        private static JObject Reply(string path, string tag, string key, JToken value)
        {
            return new JObject { ["requestPath"] = path, ["tag"] = tag, [key] = value };
        }

        private void Changed(JObject room, params string[] endpoints)
        {
            foreach (string endpoint in endpoints)
            {
                if (endpoint == "playlist")
                {
                    foreach (GatewaySession session in sessions)
                    {
                        foreach (JObject window in session.PlaylistWindows.Values.Where(w => (string)w["room"] == (string)room["name"]).ToList())
                        {
                            session.Push(Playlist(room, window));
                        }
                    }
                    continue;
                }
                JObject status = Status(room, endpoint);
                foreach (GatewaySession session in sessions.Where(s => s.Subscriptions.Contains($"{endpoint}|{room["name"]}")))
                {
                    session.Push(status);
                }
            }
        }

        private JObject Topology()
        {
            var list = new JArray(rooms.Values.Select(r => new JObject
            {
                ["name"] = r["name"],
                ["udn"] = r["udn"],
                ["Location"] = r["Location"],
                ["Listeners"] = r["Listeners"] ?? new JArray(),
                ["StaticZoneReceivers"] = r["StaticZoneReceivers"] ?? new JArray()
            }));
            return Reply("/V2/topology/status", "crestron", "data", new JObject { ["rooms"] = list });
        }

        private JObject Status(JObject room, string endpoint)
        {
            var status = Reply($"/V2/{endpoint}/status", "crestron", "room", room["name"]);
            JObject source = CurrentSource(room);

            switch (endpoint)
            {
                case "product":
                    status["data"] = new JObject { ["standby"] = (bool?)room["standby"] ?? false };
                    break;
                case "volume":
                    status["data"] = new JObject { ["volume"] = (int?)room["volume"] ?? 0, ["mute"] = (bool?)room["mute"] ?? false };
                    break;
                case "transport":
                    status["data"] = new JObject
                    {
                        ["transport_state"] = (string)room["transport_state"] ?? "stop",
                        ["shuffle"] = (bool?)room["shuffle"] ?? false,
                        ["repeat"] = (bool?)room["repeat"] ?? false
                    };
                    break;
                case "metadata":
                    JObject item = NowPlaying(room);
                    string type = (string)source["type"];
                    bool track = item != null && type == "Playlist";
                    status["metadata"] = new JObject
                    {
                        ["line_1"] = (string)item?["name"] ?? (type == "Playlist" || type == "Radio" ? "" : (string)source["display_name"]),
                        ["line_2"] = item?["artist"] != null ? string.Join(", ", item["artist"]) : (string)item?["description"] ?? "",
                        ["line_3"] = (string)item?["album"] ?? "",
                        ["art_uri"] = (string)item?["art_uri"] ?? "",
                        ["audio_format"] = track ? "FLAC" : "",
                        ["sample_rate"] = track ? "44.1kHz" : "",
                        ["bit_depth"] = track ? "16 bits" : ""
                    };
                    break;
                case "sources":
                    status["data"] = new JObject { ["visible_sources"] = room["sources"].DeepClone(), ["current_source"] = source.DeepClone() };
                    break;
                case "queue":
                    status["data"] = new JObject { ["queue_length"] = ((JArray)room["queue"]).Count };
                    break;
                case "pins":
                    status["data"] = new JObject { ["pin_list"] = room["pins"].DeepClone() };
                    break;
                case "seek":
                    status["data"] = Seek(room);
                    break;
                case "services":
                    status["data"] = new JObject { ["children"] = room["services"].DeepClone() };
                    break;
            }
            return status;
        }

        private JObject CurrentSource(JObject room)
        {
            JArray sources = (JArray)room["sources"];
            return (JObject)(sources.FirstOrDefault(s => (string)s["system_name"] == (string)room["source"]) ?? sources[0]);
        }

        private JObject NowPlaying(JObject room)
        {
            if ((bool?)room["standby"] == true)
            {
                return null;
            }
            switch ((string)CurrentSource(room)["type"])
            {
                case "Playlist":
                    JArray queue = (JArray)room["queue"];
                    int position = (int?)room["position"] ?? 0;
                    return position < queue.Count ? (JObject)queue[position] : null;
                case "Radio":
                    return room["station"] != null ? (JObject)media[(string)room["station"]] : null;
                default:
                    return null;
            }
        }

        private JObject Seek(JObject room)
        {
            JObject item = NowPlaying(room);
            bool seekable = item?["duration"] != null && (string)CurrentSource(room)["type"] == "Playlist";
            return new JObject
            {
                ["seekable"] = seekable,
                ["elapsed"] = (int?)room["elapsed"] ?? 0,
                ["duration"] = seekable ? (int)item["duration"] : 0
            };
        }

        private void Skip(JObject room, int step)
        {
            int count = ((JArray)room["queue"]).Count;
            int position = ((int?)room["position"] ?? 0) + step;

            if (position >= count)
            {
                position = (bool?)room["repeat"] == true ? 0 : count - 1;
            }
            room["position"] = Math.Max(0, position);
            room["elapsed"] = 0;
        }

        private void SelectSource(JObject room, string systemName)
        {
            room["source"] = systemName;
            room["standby"] = false;
            room["elapsed"] = 0;
            room["transport_state"] = NowPlaying(room) != null || (string)CurrentSource(room)["type"] != "Playlist" ? "play" : "stop";
        }

        private void RoomSelect(JObject room, string mediaId, string queuePosition)
        {
            JArray queue = (JArray)room["queue"];
            int queued = queue.ToList().FindIndex(entry => (string)entry["id"] == mediaId);
            JObject item = media[mediaId] as JObject;

            if (queued >= 0)
            {
                room["position"] = queued;
            }
            else if (item?["source"] != null)
            {
                SelectSource(room, (string)item["source"]);
                return;
            }
            else if (item != null && (((string)item["class"]).StartsWith("md.station") || ((string)item["class"]).StartsWith("md.episode")))
            {
                room["station"] = mediaId;
                room["source"] = room["sources"].First(s => (string)s["type"] == "Radio")["system_name"];
            }
            else if (item != null)
            {
                var tracks = Tracks(mediaId).Select(NewQueueEntry).ToList();
                int position = Math.Min((int?)room["position"] ?? 0, queue.Count);
                int insertAt = queuePosition == "last" ? queue.Count : queue.Count == 0 ? 0 : position + 1;

                for (int i = 0; i < tracks.Count; i++)
                {
                    queue.Insert(insertAt + i, tracks[i]);
                }
                if (queuePosition != "now")
                {
                    return;
                }
                room["position"] = insertAt;
                room["source"] = room["sources"].First(s => (string)s["type"] == "Playlist")["system_name"];
            }
            else
            {
                Console.WriteLine($"[gateway] unknown media id {mediaId}");
                return;
            }
            room["standby"] = false;
            room["elapsed"] = 0;
            room["transport_state"] = "play";
        }

        /// <summary>A window of the list: index and count as asked, total of all, each child as the driver reads it.</summary>
        private JObject Page(string mediaId, List<JObject> all, int index, int count)
        {
            List<JObject> window = all.Skip(index).Take(count).ToList();
            return new JObject
            {
                ["class"] = media[mediaId]?["class"],
                ["id"] = mediaId,
                ["index"] = index,
                ["count"] = window.Count,
                ["total"] = all.Count,
                ["children"] = new JArray(window)
            };
        }

        private JObject Child(string id)
        {
            var child = (JObject)media[id].DeepClone();
            child.Remove("children");
            child.Remove("source");
            child["id"] = id;
            child["isFavourite"] = (bool?)child["isFavourite"] ?? false;
            return child;
        }

        private List<JObject> Children(string mediaId)
        {
            return ((JArray)media[mediaId]?["children"] ?? new JArray()).Select(id => Child((string)id)).ToList();
        }

        private static readonly Dictionary<string, string[]> searchClasses = new Dictionary<string, string[]>
        {
            ["audio.stations"] = new[] { "md.station.", "md.container." }, ["audio.artist"] = new[] { "md.artist." },
            ["audio.tracks"] = new[] { "md.track." }, ["audio.album"] = new[] { "md.album." }, ["audio.playlist"] = new[] { "md.playlist." }
        };

        /// <summary>Every item of the service whose name, artist or album holds the text and whose class is the kind searched for.</summary>
        private List<JObject> Match(string serviceId, string searchClass, string text)
        {
            string service = "." + ((string)media[serviceId]["class"]).Substring("md.".Length);
            return media.Properties().Where(item =>
            {
                string itemClass = (string)item.Value["class"];
                string words = string.Join(" ", item.Value["name"], item.Value["album"], item.Value["album_artist"], string.Join(" ", item.Value["artist"] ?? new JArray()));
                return itemClass.EndsWith(service) && searchClasses[searchClass].Any(itemClass.StartsWith)
                    && words.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
            }).Select(item => Child(item.Name)).ToList();
        }

        private void Favourite(string mediaId, bool favourite)
        {
            if (media[mediaId] != null)
            {
                media[mediaId]["isFavourite"] = favourite;
            }
            foreach (JObject room in rooms.Values)
            {
                JToken entry = room["queue"].FirstOrDefault(e => (string)e["id"] == mediaId);
                if (entry != null)
                {
                    entry["isFavourite"] = favourite;
                    Changed(room, "playlist");
                }
            }
        }

        private JObject Playlist(JObject room, JObject window)
        {
            JArray queue = (JArray)room["queue"];
            int index = (int)window["index"];
            int position = (int?)room["position"] ?? 0;
            var children = queue.Skip(index).Take((int)window["count"]).Select((entry, i) => new JObject
            {
                ["id"] = entry["id"],
                ["class"] = entry["class"],
                ["name"] = entry["name"],
                ["artist"] = entry["artist"] ?? new JArray(),
                ["art_uri"] = entry["art_uri"] ?? "",
                ["isFavourite"] = (bool?)entry["isFavourite"] ?? false,
                ["selected"] = index + i == position
            });
            var data = new JObject { ["index"] = index, ["total"] = queue.Count, ["children"] = new JArray(children) };
            data["count"] = ((JArray)data["children"]).Count;
            var reply = Reply("/V2/playlist/browse", (string)window["tag"], "room", room["name"]);
            reply["data"] = data;
            return reply;
        }

        /// <summary>Moves or removes a queue entry (or clears the queue), keeping the playing entry where it is playing.</summary>
        private void Edit(JObject room, string edit, string entryId)
        {
            JArray queue = (JArray)room["queue"];
            int position = (int?)room["position"] ?? 0;
            JToken playing = position < queue.Count ? queue[position] : null;

            if (edit == "clear")
            {
                queue.Clear();
                room["position"] = 0;
                room["transport_state"] = "stop";
                return;
            }

            int from = queue.ToList().FindIndex(e => (string)e["id"] == entryId);
            if (from < 0)
            {
                Console.WriteLine($"[gateway] no queue entry {entryId}");
                return;
            }
            JToken entry = queue[from];
            queue.RemoveAt(from);

            int to = edit == "move_to_top" ? 0 : edit == "move_up" ? Math.Max(0, from - 1) : edit == "move_down" ? Math.Min(queue.Count, from + 1) : queue.Count;
            if (edit != "remove")
            {
                queue.Insert(to, entry);
            }

            int now = queue.ToList().FindIndex(e => e == playing);
            room["position"] = now >= 0 ? now : Math.Min(from, Math.Max(0, queue.Count - 1));
            if (queue.Count == 0)
            {
                room["transport_state"] = "stop";
            }
        }

        private IEnumerable<string> Tracks(string mediaId)
        {
            JObject item = (JObject)media[mediaId];
            return ((string)item["class"]).StartsWith("md.track") ? new[] { mediaId }
                : ((JArray)item["children"] ?? new JArray()).SelectMany(id => Tracks((string)id));
        }

        private JObject NewQueueEntry(string mediaId)
        {
            var entry = (JObject)media[mediaId].DeepClone();
            entry["id"] = $"q{++queueCounter}";
            entry["media_id"] = mediaId;
            return entry;
        }

        private JObject PinEntry(string mediaId)
        {
            if (string.IsNullOrEmpty(mediaId))
            {
                return new JObject { ["id"] = "", ["name"] = "Empty", ["art_uri"] = "" };
            }
            return new JObject { ["id"] = mediaId, ["name"] = media[mediaId]["name"], ["art_uri"] = media[mediaId]["art_uri"] ?? "" };
        }
    }

    public class GatewaySession
    {
        public WebSocket Socket { get; }

        public HashSet<string> Subscriptions { get; } = new HashSet<string>();

        /// <summary>Each tag's last playlist window asked for with update 1.</summary>
        public Dictionary<string, JObject> PlaylistWindows { get; } = new Dictionary<string, JObject>();

        public GatewaySession(WebSocket socket)
        {
            Socket = socket;
        }

        public void Push(JObject message)
        {
            lock (Socket)
            {
                try
                {
                    Socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message.ToString(Formatting.None))), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
                }
                catch (Exception ex) when (ex is WebSocketException || ex is ObjectDisposedException)
                {
                    Console.WriteLine($"[gateway] could not push to a closed session: {ex.Message}");
                }
            }
        }
    }
}
