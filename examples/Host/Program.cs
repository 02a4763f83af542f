// The start: plays the host's part for the mod (BepInEx's loader, Unity's frame loop, a Valheim world)
// and reads one command a line from standard input, as a player at the keyboard would act.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using KydlCore;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

internal static class Program
{
    /// <summary>
    /// Names the settings file under the config folder, finds the mod in Chainloader.PluginInfos
    /// for show, and keys the hub tabs that hub open and the closing count use.
    /// </summary>
    private const string ModGuid = "com.velvemex.FocusFollowedPlayer";
    private static Game _game;
    private static string CfgPath => Path.Combine(Paths.ConfigPath, ModGuid + ".cfg");

    private static int Main()
    {
        // Must come before any plugin loads, because each plugin's constructor builds its settings
        // path from Paths.ConfigPath, and SetRoot also creates that folder.
        Paths.SetRoot(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));
        Say("host: BepInEx folder " + Paths.BepInExRootPath);
        // The core goes first so its plugins are already in PluginInfos when the mod's assembly is
        // checked; a plugin whose BepInDependency is unmet is logged and skipped.
        Chainloader.LoadPlugins(typeof(KydlCorePlugin).Assembly);
        Chainloader.LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "FocusFollowedPlayer.dll")));
        _game = Game.StartWorld();
        // Half a second of frames runs before the settings file is read; ReadAllLines throws if
        // nothing has written the file by then.
        Engine.Run(0.5f);
        Say("host: settings file " + CfgPath + ", sections " + string.Join(", ", File.ReadAllLines(CfgPath).Where(l => l.StartsWith("["))));
        Say("host: Harmony patched " + string.Join(", ", HarmonyLib.Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name)));
        Say("host: world started as " + Player.m_localPlayer.GetPlayerName() + "; reading commands");

        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            // A null separator splits on any whitespace and RemoveEmptyEntries drops the gaps, so
            // "  key   F6 " gives ["key", "F6"].
            string[] w = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) continue;
            Say("> " + line.Trim());
            // Missing words, bad numbers and unknown key names (ArgumentException from Enum.Parse)
            // are reported and reading goes on; any other exception ends the program. For example,
            // "wait" alone fails at w[1].
            try { Run(w); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            { Say("host: cannot read that command (" + e.Message + ")"); }
        }

        Say("host: end of input, closing the game");
        // Shutdown runs first so the counts below show what the mod leaves behind: tabs still
        // under its GUID and methods that a patch still owns.
        Engine.Shutdown();
        Say("host: hub tabs left: " + KyHub.Tabs(ModGuid).Count() + ", patched methods left: " + HarmonyLib.Harmony.GetAllPatchedMethods().Count(m => HarmonyLib.Harmony.GetPatchInfo(m)?.Owners.Count > 0));
        return 0;
    }

    private static void Run(string[] w)
    {
        switch (w[0])
        {
            // Commands that give input or change the world run one Engine.Frame, so the mod reacts
            // before the next line is read.
            case "wait": Engine.Run(F(w[1])); break;
            case "player": _game.AddPlayer(w[1], V(w, 2)); Engine.Frame(); break;
            // The player is public only when the sixth word is exactly "public"; a missing sixth
            // word throws IndexOutOfRangeException.
            case "remote": _game.AddRemote(w[1], V(w, 2), w[5] == "public"); Engine.Frame(); break;
            case "leave": _game.RemovePlayer(w[1]); Engine.Frame(); break;
            case "key": Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true)); Engine.Frame(); break;
            case "pad": ZInput.Hold(w.Skip(1).ToArray()); Engine.Frame(); break;
            case "portal": _game.WalkIntoPortal(w[1]); Engine.Frame(); break;
            case "rpc": ZRoutedRpc.instance.Handle(_game.UserId(w[1]), w[2], w.Skip(3).Cast<object>().ToArray()); Engine.Frame(); break;
            // The key is every word between the section and the last word, so "cfg General
            // Followed Player Bob" writes Followed Player = Bob, and the value is one word. No
            // frame runs, so the edit stays on disk until a later command runs frames.
            case "cfg": EditConfig(w[1], string.Join(" ", w.Skip(2).Take(w.Length - 3)), w.Last()); break;
            case "hook": Say(TestLab.Run(w[1], w.Length > 2 ? string.Join(" ", w.Skip(2)) : null)); break;
            case "hub": Hub(w); break;
            case "show": Show(); break;
            default: Say("host: unknown command '" + w[0] + "'"); break;
        }
    }

    /// <summary>hub open TAB | hub close | hub click TEXT [ROW] | hub set KEY VALUE | hub type KEY TEXT | hub slide KEY N VALUE | hub</summary>
    private static void Hub(string[] w)
    {
        string verb = w.Length > 1 ? w[1] : "";
        switch (verb)
        {
            case "open": if (!KyHub.Open(ModGuid, w[2])) Say("host: no tab '" + w[2] + "'"); break;
            case "close": KyHub.Close(); break;
            case "click":
                // A trailing number counts as a row only after at least one word of text: "hub
                // click Save 2" clicks Save in row 2, while "hub click 2" clicks a button labelled
                // 2 in row 0.
                bool row = int.TryParse(w.Last(), out int n) && w.Length > 3;
                string text = string.Join(" ", w.Skip(2).Take(w.Length - 2 - (row ? 1 : 0)));
                if (!KyHub.Click(text, row ? n : 0)) Say("host: no button '" + text + "'");
                break;
            case "set": if (!KyHub.Set(w[2], string.Join(" ", w.Skip(3)))) Say("host: no setting '" + w[2] + "' on this tab"); break;
            case "type":
            case "slide":
                // The entry is drawn, GUI.Type or GUI.Slide applies the input, and the entry is
                // drawn again, as across two GUI passes; type targets the control named
                // ffp_hex_SECTION_KEY.
                var entry = KyHub.Setting(w[2]);
                if (entry == null) { Say("host: no setting '" + w[2] + "' on this tab"); break; }
                KyHub.Draw(entry);
                if (verb == "type") GUI.Type("ffp_hex_" + entry.Definition.Section + "_" + entry.Definition.Key, string.Join(" ", w.Skip(3)));
                else GUI.Slide(int.Parse(w[3], CultureInfo.InvariantCulture), F(w[4]));
                KyHub.Draw(entry);
                break;
        }
        Engine.Frame();
        foreach (string l in KyHub.Render()) Say(l);
    }

    /// <summary>Edits one value in the .cfg file on disk, as a user with a text editor would.</summary>
    private static void EditConfig(string section, string key, string value)
    {
        var lines = File.ReadAllLines(CfgPath).ToList();
        int start = lines.FindIndex(l => l.Trim() == "[" + section + "]");
        int end = start < 0 ? -1 : lines.FindIndex(start + 1, l => l.Trim().StartsWith("["));
        if (end < 0) end = lines.Count;
        // The key is the trimmed text before the first '='. A matching line is replaced; otherwise
        // the line goes right under the section header, or the header and the line are appended
        // when the section is missing.
        int at = start < 0 ? -1 : lines.FindIndex(start, end - start, l => l.Split('=')[0].Trim() == key);
        if (at >= 0) lines[at] = key + " = " + value;
        else if (start >= 0) lines.Insert(start + 1, key + " = " + value);
        else lines.AddRange(new[] { "[" + section + "]", key + " = " + value });
        File.WriteAllLines(CfgPath, lines);
        Say("host: wrote " + key + " = " + value + " under [" + section + "] in " + CfgPath);
    }

    private static void Show()
    {
        var cfg = Chainloader.PluginInfos[ModGuid].Instance.Config;
        Say("followed: '" + cfg[new BepInEx.Configuration.ConfigDefinition("General", "FollowedPlayer")].BoxedValue + "'");
        Say("health bars: " + string.Join(", ", EnemyHud.instance.m_shown.Select(kv => kv.Key.m_name + (kv.Value ? " shown" : " hidden"))));
        foreach (Player p in Player.GetAllPlayers())
        {
            var copies = p.GetComponentsInChildren<Renderer>(true).Where(r => r.name.StartsWith("FFP_")).ToList();
            if (copies.Count == 0) continue;
            // First throws when a player has FFP_ renderers but none named FFP_Hull.
            Material hull = copies.First(r => r.name == "FFP_Hull").sharedMaterial;
            Say("glow: " + p.GetPlayerName() + " " + copies.Count + " copies, " + copies.Count(r => r.enabled) + " enabled; hull colour " + Rgb(hull.GetColor("_Color"))
                + ", width " + hull.GetFloat("_Width") + ", ztest " + hull.GetFloat("_ZTest"));
        }
        GameObject arrow = Engine.Objects.FirstOrDefault(o => o.name == "FFP_Arrow");
        if (arrow == null || !arrow.activeSelf) Say("arrow: hidden");
        else
        {
            Transform t = arrow.transform;
            Say("arrow: at " + t.position.ToString("F1") + ", facing " + (t.rotation * Vector3.forward).ToString("F2") + ", size " + t.localScale.x.ToString("0.##", CultureInfo.InvariantCulture)
                + ", colour " + Rgb(arrow.GetComponent<MeshRenderer>().sharedMaterial.GetColor("_Color")) + ", mesh " + arrow.GetComponent<MeshFilter>().sharedMesh.name);
        }
        foreach (UIDocument doc in Engine.FindObjectsOfType<UIDocument>())
            if (doc.rootVisualElement != null) ShowLines(doc.rootVisualElement);
        // Shows the last five messages; Math.Max keeps the skip at zero, so three messages give
        // Skip(0).
        foreach (string m in Player.m_localPlayer.m_messages.Skip(Math.Max(0, Player.m_localPlayer.m_messages.Count - 5))) Say("message: " + m);
        Say("map position sharing: " + (ZNet.instance.IsReferencePositionPublic() ? "on" : "off"));
        foreach (var (target, method, args) in ZRoutedRpc.instance.m_sent)
        {
            // The target is shown as everybody, as the name of the peer with that user id, or as
            // the raw id when no peer matches.
            string to = target == ZRoutedRpc.Everybody ? "everybody" : ZNet.instance.m_peers.FirstOrDefault(p => p.UserID == target)?.Name ?? target.ToString();
            Say("sent: " + method + " to " + to + " (" + string.Join(", ", args) + ")");
        }
    }

    /// <summary>Prints the visible notification boxes: their text (bold part in *stars*), opacity, size and place.</summary>
    private static void ShowLines(VisualElement e)
    {
        if (e.style.display.value == DisplayStyle.None) return;
        // An element with a parent and exactly two labels among its grandchildren is a
        // notification box: the first label is the plain text, the second the bold part, and the
        // place comes from the parent's style. Recursion stops at a box.
        var labels = e.Children().SelectMany(c => c.Children()).OfType<Label>().ToList();
        if (labels.Count == 2 && e.parent != null)
        {
            Say("notification: \"" + labels[0].text + "*" + labels[1].text + "*\" opacity " + e.style.opacity.value.ToString("0.00", CultureInfo.InvariantCulture)
                + ", text size " + labels[0].style.fontSize + ", " + e.parent.style.right + " from the right, " + e.parent.style.top + " from the top");
            return;
        }
        foreach (VisualElement c in e.Children()) ShowLines(c);
    }

    private static string Rgb(Color c) => string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", c.r, c.g, c.b);
    /// <summary>
    /// "0.5" reads as 0.5 in any culture, while "0,5" throws FormatException, which the loop
    /// reports.
    /// </summary>
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    private static Vector3 V(string[] w, int i) => new Vector3(F(w[i]), F(w[i + 1]), F(w[i + 2]));
    private static void Say(string s) => System.Console.WriteLine(s);
}
