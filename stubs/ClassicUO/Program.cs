// Stand-in for the game client ClassicUO.exe: records in ran.txt beside it that it ran, with its
// arguments and the ip/port from the settings.json beside it, and exits.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

static class Program
{
    static void Main(string[] args)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        var s = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(dir, "settings.json")));
        string line = "ClassicUO ran with [" + string.Join(" ", args) + "] ip " + s["ip"] + " port " + s["port"];
        File.AppendAllText(Path.Combine(dir, "ran.txt"), line + Environment.NewLine);
        Console.WriteLine(line);
    }
}
