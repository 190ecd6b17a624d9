/*
 * Runs the real client against RunFeedbackSite in the same process. xUnit makes a new class
 * instance per test, so each test gets its own site on the fixed Yelpy.Site prefix and its own
 * home folder, and Dispose releases the prefix for the next test. Helpers act as the site's pages
 * and as the game add-on: confirming devices, unlocking names, uploading JSON and writing
 * SavedVariables outboxes. The tests then run Connect and Sync and read the form's labels and the
 * files it writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

// The client joined to the site stand-in in stubs/ by YELPY_SITE, each test with a fresh stand-in.
public class SiteTests : IDisposable
{
    /// <summary>
    /// Shared by every upload and outbox entry, so a review and a witness match on it at the site.
    /// </summary>
    const string Proof = "5f1c0d2a9b8e7f6a5f1c0d2a9b8e7f6a5f1c0d2a9b8e7f6a5f1c0d2a9b8e7f6a";
    readonly RunFeedbackSite site = new RunFeedbackSite(Yelpy.Site);
    readonly string home = Yelpy.NewHome();
    /// <summary>
    /// Closing the listener ends the site's serve loop; left open, the next test could not register
    /// the same prefix.
    /// </summary>
    public void Dispose() { site.Stop(); }

    // What the site's pages do after the Battle.net sign-in, sent as curl would.
    static void Post(string path, string body, string key = null)
    {
        using (var web = new WebClient())
        {
            if (key != null) web.Headers.Add("Authorization", "Bearer " + key);
            // UploadString sends a POST, and WebClient throws on an error status, so a 401 or 403
            // fails the test here.
            web.UploadString(Yelpy.Site + path, body);
        }
    }
    static string Upload(string actor, string peer, string review = "")
    {
        // Review text is appended raw inside the object, so it must begin with a comma, as in
        // ,"review":{"stars":5}.
        return "{\"actor\":\"" + actor + "\",\"peer\":\"" + peer + "\",\"proof\":\"" + Proof + "\"" + review + "}";
    }
    static void Confirm(string key)
    {
        // The site stores the path suffix and later compares it with its own SHA-256 hex of the
        // Bearer key, so this works only if the client's Digest gives the same text.
        Post("client/" + Yelpy.Call(null, "Digest", key), "");
    }
    static string Entry(string kind, string actor, string peer, long observed, string review = "")
    {
        // Names are escaped as the add-on writes them, e.g. "Mara Ewigwacht" becomes
        // Mara%20Ewigwacht; a review suffix must start with a pipe.
        return "YELPY2|" + kind + "|" + Proof + "|" + Uri.EscapeDataString(actor) + "|" + Uri.EscapeDataString(peer) + "|Die%20Dampfkammer|" + observed + review;
    }
    static void Outbox(string folder, string account, params string[] entries)
    {
        string saved = Path.Combine(folder, "WTF", "Account", account, "SavedVariables");
        Directory.CreateDirectory(saved);
        // Each entry becomes a quoted element followed by a comma, with an empty settings table
        // after it.
        File.WriteAllText(Path.Combine(saved, "DungeonEcho.lua"), "DungeonEchoOutbox = {\n\t\"" + string.Join("\",\n\t\"", entries) + "\",\n}\nDungeonEchoSettings = {\n}\n");
    }

    [Fact]
    public void ConnectWaitsForTheBrowserThenShowsTheUnlockedCharacters()
    {
        using (var form = Yelpy.Open())
        {
            // Called as a click handler, with a null sender and empty event arguments.
            Yelpy.Call(form, "Connect", null, EventArgs.Empty);
            Assert.True(File.Exists(Path.Combine(home, "Yelpy", "device.dat")));
            Assert.Matches("^[a-f0-9]{64}$", Yelpy.Field<string>(form, "token"));
            // Right after Connect the label shows the expected failure to open a browser or
            // connection file; Sync replaces it.
            Assert.Equal("Browser oder Verbindungsdatei konnte nicht geöffnet werden", Yelpy.Text(form, "accountStatus"));
            Yelpy.Sync(form);
            // The token is not yet confirmed, so the site answers 401.
            Assert.Equal("Verbindung bestätigen", Yelpy.Text(form, "accountStatus"));
            Confirm(Yelpy.Field<string>(form, "token"));
            Post("freischalten", "Mara Ewigwacht");
            Yelpy.Sync(form);
            Assert.Equal("Verbunden", Yelpy.Text(form, "accountStatus"));
            // After confirming and unlocking, the GET to api/companion lists the unlocked names
            // that the label shows.
            Assert.Equal("Freigeschaltet: Mara Ewigwacht", Yelpy.Text(form, "receivingStatus"));
        }
    }

    [Fact]
    public void PublicStarsAreWrittenAndAnUnreachableSiteIsShown()
    {
        string ratings = Path.Combine(Yelpy.Forever(home), "Interface", "AddOns", "DungeonEcho", "CompanionRatings.lua");
        // Seeding goes through a separate device key, straight to the site.
        Confirm("seed");
        foreach (string name in new[] { "Mara Ewigwacht", "Jo Ewigwacht", "Ilse Ewigwacht" }) Post("freischalten", name);
        // The witnesses go first: each review then finds Mara's witness with the roles swapped and
        // the same proof, so both are saved and Mara averages (5 + 4) / 2 = 4.5; a review sent
        // before its witness would only be answered as pending.
        foreach (string body in new[] { Upload("Mara Ewigwacht", "Jo Ewigwacht"), Upload("Mara Ewigwacht", "Ilse Ewigwacht"),
            Upload("Jo Ewigwacht", "Mara Ewigwacht", ",\"review\":{\"stars\":5}"), Upload("Ilse Ewigwacht", "Mara Ewigwacht", ",\"review\":{\"stars\":4}") })
            Post("api/companion", body, "seed");
        using (var form = Yelpy.Open())
        {
            // The client's own token is never confirmed here; the site serves ratings.lua without
            // checking authorization.
            Yelpy.Call(form, "Connect", null, EventArgs.Empty);
            Yelpy.Sync(form);
        }
        // Taken after Sync, so the site's expiry is at most this value; the range allows one
        // minute.
        long expires = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds();
        string lua = File.ReadAllText(ratings);
        // The expiry appears twice, in the guard and in the setScores call, which the \1
        // backreference checks.
        Match written = Regex.Match(lua, "^local _, addon = \\.\\.\\.\nlocal scores = \\{\n    \\[\"Mara Ewigwacht\"\\] = 4\\.5,\n\\}\nif addon\\.scoreExpires < (\\d+) then addon\\.setScores\\(scores, \\1\\) end\n$");
        Assert.True(written.Success, lua);
        Assert.InRange(long.Parse(written.Groups[1].Value), expires - 60, expires);
        site.Stop();
        using (var form = Yelpy.Open())
        {
            Yelpy.Sync(form);
            Assert.Equal("Bewertungsdatei konnte nicht aktualisiert werden.", Yelpy.Text(form, "status"));
            Assert.Equal("Yelpy-Server nicht erreichbar", Yelpy.Text(form, "accountStatus"));
        }
        // A failed fetch leaves the previous ratings file untouched.
        Assert.Equal(lua, File.ReadAllText(ratings));
    }

    [Fact]
    public void UploadSendsWitnessesAndReviewsOnce()
    {
        // The client records one marker per entry it has handled in synced.txt.
        string folder = Yelpy.Forever(home), synced = Path.Combine(home, "Yelpy", "synced.txt");
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The 49-hour-old witness and the review of Udo, who has no witness yet, are the Mara
        // entries absent from the expected markers.
        string[] mara = {
            Entry("R", "Mara Ewigwacht", "Jo Ewigwacht", now, "|Heiler|5|Sehr%20ruhig|5|5|4|4"),
            Entry("W", "Mara Ewigwacht", "Jo Ewigwacht", now),
            Entry("R", "Mara Ewigwacht", "Udo Ewigwacht", now, "|Tank|2||2|2|2|2"),
            Entry("W", "Mara Ewigwacht", "Ilse Ewigwacht", now - 49 * 3600) };
        // Kai is never unlocked, so the site refuses his review with 403, yet its marker is still
        // expected among the sent.
        string[] jo = {
            Entry("R", "Jo Ewigwacht", "Mara Ewigwacht", now, "|Schaden|4|Gern%20wieder|4|4|4|4"),
            Entry("W", "Jo Ewigwacht", "Mara Ewigwacht", now),
            Entry("R", "Kai Ewigwacht", "Mara Ewigwacht", now, "|Tank|1||1|1|1|1") };
        Outbox(folder, "MARA", mara);
        // Outboxes of both accounts are read in the same Sync.
        Outbox(folder, "JO", jo);
        foreach (string name in new[] { "Mara Ewigwacht", "Jo Ewigwacht", "Udo Ewigwacht" }) Post("freischalten", name);
        using (var form = Yelpy.Open())
        {
            Yelpy.Call(form, "Connect", null, EventArgs.Empty);
            string token = Yelpy.Field<string>(form, "token");
            Confirm(token);
            Yelpy.Sync(form);
            // The single waiting review is Mara's review of Udo.
            Assert.Equal("1 Bewertung(en) warten auf den Mitspieler.", Yelpy.Text(form, "status"));
            Assert.StartsWith("Letzte Bewertung übertragen um ", Yelpy.Text(form, "activity"));
            // Each marker is the Digest of the token joined to the raw outbox line; the comparison
            // ignores order.
            var sent = new[] { mara[0], mara[1], jo[0], jo[1], jo[2] }.Select(entry => (string)Yelpy.Call(form, "Digest", token + entry));
            Assert.Equal(sent.OrderBy(marker => marker), File.ReadAllLines(synced).OrderBy(marker => marker));

            // Udo's witness arrives, but his review waits two minutes before it is asked again.
            Confirm("udo");
            Post("api/companion", Upload("Udo Ewigwacht", "Mara Ewigwacht"), "udo");
            Yelpy.Sync(form);
            Assert.Equal("1 Bewertung(en) warten auf den Mitspieler.", Yelpy.Text(form, "status"));
            // Nothing further was sent or marked.
            Assert.Equal(5, File.ReadAllLines(synced).Length);
        }
        string lua = File.ReadAllText(Path.Combine(folder, "Interface", "AddOns", "DungeonEcho", "CompanionRatings.lua"));
        // Jo got a 5 from Mara; Mara keeps 4.0 from Jo alone, because Kai's 1 was refused.
        Assert.Contains("[\"Jo Ewigwacht\"] = 5.0,", lua);
        Assert.Contains("[\"Mara Ewigwacht\"] = 4.0,", lua);
    }
}
