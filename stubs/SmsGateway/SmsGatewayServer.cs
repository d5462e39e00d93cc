// Stand-in for the outside SMS gateway (an SMS provider's HTTP API, or a WhatsApp gateway) that SmsService
// reaches through the URLs in the SMS settings. It answers the request shapes of the presets in SmsCore:
// GET /api/sendsms?user&pass&to&message&sender, POST /api/sendsms (form fields), POST /api/v1/messages
// (JSON, "Authorization: Bearer <key>"), POST /api/send (WhatsApp JSON with a token), GET /api/balance?user&pass.
// It checks the credentials, the number and the balance, charges one unit per recipient and answers
// "OK:<id>" (JSON endpoints: {"status":"OK","id":n}), or an error status with "ERROR:<reason>".
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace PriroNor.Stubs.SmsGateway;

/// <summary>
/// Start must be called after construction before any request is served, and an exception while
/// handling a request becomes a 500 text reply. Paths are lower-cased with any trailing slash
/// removed, and form and query keys match case-insensitively. Send rejects an empty message, then
/// any recipient that is not 10 to 15 digits, before it takes the lock. Inside the lock it checks
/// the balance, charges it and assigns one id shared by all of the request's recipients. For
/// example, two ten-digit numbers sent with a balance of 100 leave a balance of 98 and record two
/// messages, both with id 1001. Received returns a copy.
/// </summary>
public sealed record ReceivedMessage(long Id, string Path, string? Sender, string To, string Text);

public sealed class SmsGatewayServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _user;
    private readonly string _password;
    private readonly List<ReceivedMessage> _received = [];
    private long _nextId = 1000;

    public SmsGatewayServer(int port, string user, string password, int balance)
    {
        _user = user;
        _password = password;
        Balance = balance;
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseAddress.ToString());
    }

    public Uri BaseAddress { get; }

    public int Balance { get; private set; }

    /// <summary>Messages accepted so far, one per recipient.</summary>
    public IReadOnlyList<ReceivedMessage> Received { get { lock (_received) return _received.ToList(); } }

    public void Start()
    {
        _listener.Start();
        Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            try { Handle(context); }
            catch (Exception ex) { Reply(context, 500, "ERROR:" + ex.Message, json: false); }
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath.TrimEnd('/').ToLowerInvariant();
        var isPost = request.HttpMethod == "POST";
        string body;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            body = reader.ReadToEnd();
        var query = ParseForm(request.RawUrl!.Contains('?') ? request.RawUrl.Substring(request.RawUrl.IndexOf('?') + 1) : "");

        switch (path)
        {
            case "/api/sendsms":
            {
                var f = isPost ? ParseForm(body) : query;
                if (!SignedIn(f.Get("user"), f.Get("pass"))) { Reply(context, 401, "ERROR:AUTH", json: false); return; }
                Send(context, path, f.Get("sender"), f.Get("to"), f.Get("message"), json: false);
                return;
            }
            case "/api/v1/messages" when isPost:
            {
                var auth = request.Headers["Authorization"] ?? "";
                var key = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : "";
                if (key != _password) { Reply(context, 401, "ERROR:AUTH", json: true); return; }
                var m = ReadJson<JsonMessage>(body);
                Send(context, path, m?.Sender, m?.Recipients is { } r ? string.Join(",", r) : null, m?.Body, json: true);
                return;
            }
            case "/api/send" when isPost:
            {
                var m = ReadJson<WhatsAppMessage>(body);
                if (m?.Token != _password) { Reply(context, 401, "ERROR:AUTH", json: true); return; }
                Send(context, path, null, m.Phone, m.Message, json: true);
                return;
            }
            case "/api/balance":
                if (!SignedIn(query.Get("user"), query.Get("pass"))) { Reply(context, 401, "ERROR:AUTH", json: false); return; }
                Reply(context, 200, "balance=" + Balance, json: false);
                return;
            default:
                Reply(context, 404, "ERROR:NOT_FOUND", json: false);
                return;
        }
    }

    private bool SignedIn(string? user, string? password) => user == _user && password == _password;

    private void Send(HttpListenerContext context, string path, string? sender, string? to, string? text, bool json)
    {
        var numbers = (to ?? "").Split([','], StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()).ToList();
        if (string.IsNullOrWhiteSpace(text)) { Reply(context, 400, "ERROR:EMPTY_MESSAGE", json); return; }
        if (numbers.Count == 0 || numbers.Any(n => !Regex.IsMatch(n, @"^\d{10,15}$")))
        {
            Reply(context, 400, "ERROR:INVALID_NUMBER " + to, json);
            return;
        }

        long id;
        lock (_received)
        {
            if (Balance < numbers.Count) { Reply(context, 402, "ERROR:NO_BALANCE", json); return; }
            Balance -= numbers.Count;
            id = ++_nextId;
            foreach (var number in numbers)
                _received.Add(new ReceivedMessage(id, path, sender, number, text!));
        }
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {path} #{id} → {string.Join(",", numbers)}: {text}");
        Reply(context, 200, "OK:" + id, json);
    }

    private static void Reply(HttpListenerContext context, int status, string text, bool json)
    {
        var colon = text.IndexOf(':');
        var body = !json ? text
            : status == 200 ? $"{{\"status\":\"OK\",\"id\":{text.Substring(colon + 1)}}}"
            : $"{{\"status\":\"ERROR\",\"error\":\"{text.Substring(colon + 1)}\"}}";
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = (json ? "application/json" : "text/plain") + "; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    private static Dictionary<string, string> ParseForm(string text)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in text.Split('&'))
        {
            var eq = pair.IndexOf('=');
            if (eq <= 0) continue;
            fields[Decode(pair.Substring(0, eq))] = Decode(pair.Substring(eq + 1));
        }
        return fields;
    }

    private static string Decode(string value) => Uri.UnescapeDataString(value.Replace('+', ' '));

    private static T? ReadJson<T>(string json) where T : class
    {
        try
        {
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
            return (T?)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }
        catch (SerializationException) { return null; }
    }

    public void Dispose()
    {
        if (_listener.IsListening) _listener.Stop();
        _listener.Close();
    }

    [DataContract]
    private sealed class JsonMessage
    {
        [DataMember(Name = "sender")] public string? Sender { get; set; }
        [DataMember(Name = "recipients")] public string[]? Recipients { get; set; }
        [DataMember(Name = "body")] public string? Body { get; set; }
    }

    [DataContract]
    private sealed class WhatsAppMessage
    {
        [DataMember(Name = "token")] public string? Token { get; set; }
        [DataMember(Name = "phone")] public string? Phone { get; set; }
        [DataMember(Name = "message")] public string? Message { get; set; }
    }
}

internal static class FormFields
{
    public static string? Get(this Dictionary<string, string> fields, string name) =>
        fields.TryGetValue(name, out var value) ? value : null;
}
