/*
 * Drives the client form through the reflection helpers in Yelpy, each test against a fresh data
 * folder from Yelpy.NewHome: the add-on status line as files appear, how a single outbox line is
 * parsed or refused, the autostart registry value and the tray close behaviour.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class ClientTests
{
    [Fact]
    public void AddonLineFollowsTheFolderFromWowFolderTxt()
    {
        string home = Yelpy.NewHome(), addon = Path.Combine(home, "World of Warcraft", "_forever_", "Interface", "AddOns", "DungeonEcho");
        var seen = new List<string>();
        // Each look constructs and disposes a new form, so every reading reflects the files
        // present at that moment.
        Action look = () => { using (var form = Yelpy.Open()) seen.Add(Yelpy.Text(form, "addonStatus")); };
        look();
        // With addon false only the game folder, Wow.exe and wow-folder.txt exist; the next call
        // writes the 1.4.0 toc without the two companion files, which reads as needing an update
        // until both are written.
        Yelpy.Forever(home, addon: false); look();
        Yelpy.Forever(home, companion: false); look();
        File.WriteAllText(Path.Combine(addon, "Companion.lua"), ""); look();
        File.WriteAllText(Path.Combine(addon, "CompanionRatings.lua"), ""); look();
        Assert.Equal(new[] { "WoW-Ordner fehlt", "Yelpy-Add-on fehlt", "1.4.0 · Update nötig", "1.4.0 · Update nötig", "1.4.0 · Bereit" }, seen);
    }

    [Fact]
    public void OutboxEntriesBecomeRequestsOrAreRefused()
    {
        // Sixty-four lowercase hex characters; the first refused line uppercases it and is
        // rejected.
        const string proof = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
        // Parse is static, so the form argument is null; it gives the field dictionary or null.
        Func<string, Dictionary<string, object>> parse = payload => (Dictionary<string, object>)Yelpy.Call(null, "Parse", payload);
        // The percent escapes are decoded, and %7C lets a pipe sit inside the comment without
        // splitting the line; of the last four fields 5|0|3|6, only the 5 and the 3 become keys in
        // the expected ratings.
        var review = parse("YELPY2|R|" + proof + "|J%C3%BCrgen%20Ewigwacht|Mara%20Ewigwacht|Die%20Dampfkammer|1765400000|Heiler|4|Sehr%20ruhig%7Cklar|5|0|3|6");
        Assert.Equal("Jürgen Ewigwacht", review["actor"]);
        Assert.Equal("Mara Ewigwacht", review["peer"]);
        Assert.Equal(proof, review["proof"]);
        Assert.Equal("Die Dampfkammer", review["instance"]);
        // Seconds become milliseconds as a long: 1765400000 × 1000.
        Assert.Equal(1765400000000L, review["observedAt"]);
        var rating = (Dictionary<string, object>)review["review"];
        Assert.Equal(4, rating["stars"]);
        Assert.Equal("Heiler", rating["role"]);
        Assert.Equal("Sehr ruhig|klar", rating["comment"]);
        Assert.Equal(new Dictionary<string, int> { { "instanzkenntnis", 5 }, { "team", 3 } }, rating["ratings"]);
        // A witness carries only the seven fields and yields exactly these five keys with no
        // review.
        var witness = parse("YELPY2|W|" + proof + "|Mara%20Ewigwacht|J%C3%BCrgen%20Ewigwacht|Die%20Dampfkammer|1765400000");
        Assert.Equal(new[] { "actor", "peer", "proof", "instance", "observedAt" }, witness.Keys);
        // Rejected: uppercase proof, a witness with an extra field, a review without its review
        // fields, stars of 6, a one-word actor name, and a witness that differs from an accepted
        // one only in its time.
        foreach (string refused in new[] {
            "YELPY2|W|" + proof.ToUpperInvariant() + "|Mara%20Ewigwacht|Jo%20Ewigwacht|Die%20Dampfkammer|1765400000",
            "YELPY2|W|" + proof + "|Mara%20Ewigwacht|Jo%20Ewigwacht|Die%20Dampfkammer|1765400000|Heiler",
            "YELPY2|R|" + proof + "|Mara%20Ewigwacht|Jo%20Ewigwacht|Die%20Dampfkammer|1765400000",
            "YELPY2|R|" + proof + "|Mara%20Ewigwacht|Jo%20Ewigwacht|Die%20Dampfkammer|1765400000|Heiler|6|Gut|5|5|5|5",
            "YELPY2|W|" + proof + "|Mara|Jo%20Ewigwacht|Die%20Dampfkammer|1765400000",
            "YELPY2|W|" + proof + "|Mara%20Ewigwacht|Jo%20Ewigwacht|Die%20Dampfkammer|4102444801" })
            Assert.Null(parse(refused));
    }

    [Fact]
    public void StartWithWindowsSetsAndRemovesTheRunValue()
    {
        Yelpy.NewHome();
        const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        // Null when either the Run key or its Yelpy value is missing.
        Func<object> value = () => { using (var key = Registry.CurrentUser.OpenSubKey(runKey)) return key?.GetValue("Yelpy"); };
        // Checking the box alone writes the value; the form is disposed without any further call.
        using (var form = Yelpy.Open()) Yelpy.Field<CheckBox>(form, "start").Checked = true;
        Assert.Equal("\"" + Application.ExecutablePath + "\" --tray", value());
        // A second form starts with the box checked from the stored value, and unchecking it
        // deletes the value.
        using (var form = Yelpy.Open())
        {
            var start = Yelpy.Field<CheckBox>(form, "start");
            Assert.True(start.Checked);
            start.Checked = false;
        }
        Assert.Null(value());
    }

    [Fact]
    public void ClosingHidesToTheTrayAndTheMenuEnds()
    {
        Yelpy.NewHome();
        var form = Yelpy.Open();
        form.Show();
        // Close only hides the window, so the form stays usable.
        form.Close();
        Assert.False(form.Visible);
        Assert.False(form.IsDisposed);
        var menu = Yelpy.Field<NotifyIcon>(form, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>();
        // The tray menu's quit item is the way to actually dispose the form.
        menu.Single(item => item.Text == "Yelpy beenden").PerformClick();
        Assert.True(form.IsDisposed);
    }
}
