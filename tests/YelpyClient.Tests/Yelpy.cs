using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Opens the real YelpyClient form, an internal class with a private constructor, through reflection.
// The registry lives under the HOME that the test command gives; each test gets its own data folder.
static class Yelpy
{
    /// <summary>
    /// Static and instance non-public members, since the form's fields and methods are private.
    /// </summary>
    const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    static readonly Type Client = Assembly.Load("BurningCrusadeEchoClient").GetType("YelpyClient", true);
    public static readonly string Site = FreeSite();

    // YELPY_SITE is read once, when the client's type starts, so every test talks to one loopback address.
    static string FreeSite()
    {
        // Port 0 lets the system pick a free port. The probe is stopped so that each site can bind
        // that port later.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string site = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        Environment.SetEnvironmentVariable("YELPY_SITE", site);
        return site;
    }

    /// <summary>A fresh folder that is the client's XDG_DATA_HOME; its data folder is Yelpy inside it.</summary>
    public static string NewHome()
    {
        // The Guid makes every call's folder unique, so no test sees another test's files.
        string home = Path.Combine(Path.GetTempPath(), "yelpy-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(home, "Yelpy"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        return home;
    }

    /// <summary>A WoW Forever folder with Wow.exe, chosen in wow-folder.txt; with the add-on 1.4.0 unless told otherwise.</summary>
    public static string Forever(string home, bool addon = true, bool companion = true)
    {
        string folder = Path.Combine(home, "World of Warcraft", "_forever_"), addons = Path.Combine(folder, "Interface", "AddOns", "DungeonEcho");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "Wow.exe"), "");
        File.WriteAllText(Path.Combine(home, "Yelpy", "wow-folder.txt"), folder + Environment.NewLine);
        if (!addon) return folder;
        Directory.CreateDirectory(addons);
        // These are the files and version behind the "1.4.0" status lines in ClientTests.
        File.WriteAllText(Path.Combine(addons, "DungeonEcho.toc"), "## Interface: 20504\n## Version: 1.4.0\n");
        if (companion) foreach (string file in new[] { "Companion.lua", "CompanionRatings.lua" }) File.WriteAllText(Path.Combine(addons, file), "");
        return folder;
    }

    /// <summary>
    /// The second argument allows the private constructor.
    /// </summary>
    public static Form Open() { return (Form)Activator.CreateInstance(Client, true); }
    public static T Field<T>(Form form, string name) { return (T)Client.GetField(name, Members).GetValue(form); }
    public static string Text(Form form, string control) { return Field<Control>(form, control).Text; }
    public static object Call(Form form, string method, params object[] args) { return Client.GetMethod(method, Members).Invoke(form, args); }

    /// <summary>Runs the form's Sync as its timer does: on the window's thread, with its messages pumped.</summary>
    public static void Sync(Form form)
    {
        // With this context, the awaits inside Sync resume on this thread, and DoEvents below runs
        // them.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var task = (Task)Call(form, "Sync");
        // Polls every 5 ms for at most 40 seconds.
        for (DateTime until = DateTime.UtcNow.AddSeconds(40); !task.IsCompleted && DateTime.UtcNow < until; Thread.Sleep(5)) Application.DoEvents();
        Assert.True(task.IsCompleted, "Sync did not finish");
        // Rethrows any exception that Sync ended with, so it fails the test.
        task.GetAwaiter().GetResult();
    }
}
