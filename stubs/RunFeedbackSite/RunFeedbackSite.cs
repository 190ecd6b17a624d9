// Stand-in for the Yelpy site (runfeedback.example), which cannot be had here. It serves what YelpyClient calls:
// api/companion (device check and outbox upload) and api/ratings.lua, and keeps its state in memory.
// The browser pages behind the Battle.net sign-in are a plain stand-in with the sign-in taken as done:
// POST client/<digest> confirms a device and POST freischalten with a character's name unlocks it,
// all for the one signed-in account that this stand-in knows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public sealed class RunFeedbackSite
{
    readonly HttpListener listener = new HttpListener();
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    readonly HashSet<string> devices = new HashSet<string>(), announced = new HashSet<string>(), unlocked = new HashSet<string>();
    readonly List<Dictionary<string, object>> witnesses = new List<Dictionary<string, object>>();
    readonly Dictionary<string, List<int>> stars = new Dictionary<string, List<int>>();

    static void Main(string[] args)
    {
        string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
        new RunFeedbackSite(prefix);
        Console.WriteLine("Yelpy site stand-in listening on " + prefix);
        Thread.Sleep(Timeout.Infinite);
    }

    public RunFeedbackSite(string prefix)
    {
        listener.Prefixes.Add(prefix);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Stop() { listener.Close(); }

    void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception error) when (error is HttpListenerException || error is ObjectDisposedException) { return; }
            try
            {
                using (var response = context.Response)
                {
                    object answer = Answer(context.Request, out int code);
                    response.StatusCode = code;
                    if (answer == null) continue;
                    byte[] body = Encoding.UTF8.GetBytes(json.Serialize(answer));
                    response.ContentType = "application/json; charset=utf-8";
                    response.OutputStream.Write(body, 0, body.Length);
                }
            }
            // A request that the listener has already answered itself: 411 for a POST without a length.
            catch (ObjectDisposedException) { }
        }
    }

    object Answer(HttpListenerRequest request, out int code)
    {
        string path = request.Url.AbsolutePath.TrimStart('/'), body;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
        bool post = request.HttpMethod == "POST";
        code = 200;
        if (post && path.StartsWith("client/", StringComparison.Ordinal)) { devices.Add(path.Substring(7)); return new { ok = true }; }
        if (post && path == "freischalten") { unlocked.Add(body.Trim()); return new { ok = true }; }
        if (!post && path == "api/ratings.lua" && request.QueryString["format"] == "text") return new { text = Ratings() };
        if (path != "api/companion") { code = 404; return null; }
        string authorization = request.Headers["Authorization"] ?? "";
        string device = authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? Digest(authorization.Substring(7)) : null;
        if (device == null || !devices.Contains(device))
        {
            if (device != null && announced.Add(device)) Console.WriteLine("Device waiting for confirmation: " + device);
            code = 401; return null;
        }
        if (!post) return new { receiving = unlocked.OrderBy(name => name, StringComparer.Ordinal).ToArray() };
        return Upload(body, ref code);
    }

    object Upload(string body, ref int code)
    {
        Dictionary<string, object> entry;
        try { entry = json.Deserialize<Dictionary<string, object>>(body); }
        catch (ArgumentException) { entry = null; }
        catch (InvalidOperationException) { entry = null; }
        string actor = Field(entry, "actor"), peer = Field(entry, "peer"), proof = Field(entry, "proof");
        object review = null, given = null;
        bool rated = entry != null && entry.TryGetValue("review", out review);
        var rating = review as Dictionary<string, object>;
        if (actor == null || peer == null || proof == null || (rated && (rating == null || !rating.TryGetValue("stars", out given) || !(given is int)))) { code = 400; return null; }
        if (!unlocked.Contains(actor)) { code = 403; return null; }
        if (!rated) { witnesses.Add(entry); return new { ok = true }; }
        if (!witnesses.Any(witness => Field(witness, "actor") == peer && Field(witness, "peer") == actor && Field(witness, "proof") == proof)) return new { pending = true };
        if (!stars.ContainsKey(peer)) stars[peer] = new List<int>();
        stars[peer].Add((int)given);
        return new { saved = true };
    }

    string Ratings()
    {
        var text = new StringBuilder("YELPY1\t" + DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds() + "\n");
        foreach (var pair in stars) text.Append(pair.Key + "\t" + pair.Value.Average().ToString("0.0", CultureInfo.InvariantCulture) + "\n");
        return text.Append("ENDE").ToString();
    }

    static string Field(Dictionary<string, object> entry, string name)
    {
        object value;
        return entry != null && entry.TryGetValue(name, out value) ? value as string : null;
    }

    static string Digest(string value)
    {
        using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
    }
}
