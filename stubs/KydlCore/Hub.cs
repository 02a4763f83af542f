// Stand-in for the core mod KydlCore (com.velvemex.KydlCore): its settings hub "KyHub", where mods register tabs and pages.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using KydlCore.Common;

namespace KydlCore.Features.Hub.Contracts
{
    public sealed class KyCell
    {
        public string Text { get; private set; }
        public Action OnClick { get; private set; }
        public static KyCell Label(string text) => new KyCell { Text = text ?? "" };
        public static KyCell Button(string text, Action onClick) => new KyCell { Text = text ?? "", OnClick = onClick };
    }

    public sealed class KySection
    {
        /// <summary>One line of the section: a value, a button, a note, a table or a setting.</summary>
        public sealed class Item
        {
            public string Label, Text;
            public Action OnClick;
            public string[] Headers;
            public IList<IList<KyCell>> Rows;
            public ConfigEntryBase Entry;
        }

        public string Title { get; }
        public List<Item> Items { get; } = new List<Item>();
        public KySection(string title) { Title = title; }

        public void Value(string label, string value) { Items.Add(new Item { Label = label, Text = value }); }
        public void Button(string text, Action onClick) { Items.Add(new Item { Text = text, OnClick = onClick }); }
        public void Note(string text) { Items.Add(new Item { Text = text }); }
        public void Table(string[] headers, IList<IList<KyCell>> rows) { Items.Add(new Item { Headers = headers, Rows = rows }); }
        public void Entry(ConfigEntryBase entry) { Items.Add(new Item { Label = entry.Definition.Key, Entry = entry }); }
    }

    public sealed class KyPage
    {
        public List<KySection> Sections { get; } = new List<KySection>();
        /// <summary>A short text of what the page shows, set by the page's builder.</summary>
        public string State { get; set; } = "";
        public KySection Section(string title) { var s = new KySection(title); Sections.Add(s); return s; }
    }

    /// <summary>A registered tab of a mod's hub page.</summary>
    public sealed class KyTab
    {
        public string ModGuid, Id, Title;
        public int Order, Columns;
        public Func<KyPage> Build;
    }

    /// <summary>The settings hub: each mod's title and tabs; one tab is shown at a time while the hub is open.</summary>
    public static class KyHub
    {
        private static readonly BepInEx.Logging.ManualLogSource Log = new BepInEx.Logging.ManualLogSource("KydlCore");
        private static readonly List<KyTab> _tabs = new List<KyTab>();
        private static readonly Dictionary<string, string> _titles = new Dictionary<string, string>();
        private static KyTab _shown;

        public static event Action<string, string> TabShown;
        public static bool IsOpen { get; private set; }

        public static void SetModTitle(string modGuid, string title, string subtitle) { _titles[modGuid] = title; }
        public static string Title(string modGuid) => _titles.TryGetValue(modGuid, out string t) ? t : modGuid;

        public static KyTab AddTab(string modGuid, string id, string title, Func<KyPage> content, int order) =>
            AddPage(modGuid, id, title, content, order, 1);

        /// <summary>Registers a tab; null when the id is taken or there is nothing to build it from.</summary>
        public static KyTab AddPage(string modGuid, string id, string title, Func<KyPage> build, int order, int columns)
        {
            if (string.IsNullOrEmpty(modGuid) || string.IsNullOrEmpty(id) || build == null || HasTab(modGuid, id)) return null;
            var tab = new KyTab { ModGuid = modGuid, Id = id, Title = title, Order = order, Columns = columns, Build = build };
            _tabs.Add(tab);
            Log.LogInfo("KyHub: tab '" + id + "' added to " + Title(modGuid));
            return tab;
        }

        public static bool RemoveTab(string modGuid, string id)
        {
            KyTab tab = Find(modGuid, id);
            if (tab == null) return false;
            _tabs.Remove(tab);
            Log.LogInfo("KyHub: tab '" + id + "' removed from " + Title(modGuid));
            if (_shown == tab) _shown = null;
            return true;
        }

        public static bool HasTab(string modGuid, string id) => Find(modGuid, id) != null;
        public static IEnumerable<KyTab> Tabs(string modGuid) => _tabs.Where(t => t.ModGuid == modGuid).OrderBy(t => t.Order).ToList();
        private static KyTab Find(string modGuid, string id) => _tabs.FirstOrDefault(t => t.ModGuid == modGuid && t.Id == id);

        /// <summary>Opens the hub on a tab: its page is built and TabShown is raised.</summary>
        public static bool Open(string modGuid, string id)
        {
            KyTab tab = Find(modGuid, id);
            if (tab == null) return false;
            IsOpen = true;
            _shown = tab;
            Redraw();
            TabShown?.Invoke(modGuid, id);
            return true;
        }

        public static void Close() { IsOpen = false; _shown = null; }

        /// <summary>Builds the shown tab's page again from its builder.</summary>
        public static KyPage Redraw() => IsOpen && _shown != null && _tabs.Contains(_shown) ? _shown.Build() : null;

        /// <summary>Clicks the button with that text (in the given table row, 1-based, when one is named) on the freshly drawn page.</summary>
        public static bool Click(string text, int row = 0)
        {
            KyPage page = Redraw();
            if (page == null) return false;
            foreach (var item in page.Sections.SelectMany(s => s.Items))
            {
                Action click = null;
                if (row > 0 && item.Rows != null && row <= item.Rows.Count)
                    click = item.Rows[row - 1].FirstOrDefault(c => c.OnClick != null && c.Text == text)?.OnClick;
                else if (row == 0 && item.OnClick != null && item.Text == text)
                    click = item.OnClick;
                if (click == null) continue;
                click();
                return true;
            }
            return false;
        }

        /// <summary>The entries of the named config sections as a page, one section each; entries marked Browsable = false are left out.</summary>
        public static KyPage ConfigEntries(ConfigFile config, params string[] sections)
        {
            var page = new KyPage();
            foreach (string name in sections)
            {
                KySection section = page.Section(name);
                foreach (var kv in config.Where(kv => kv.Key.Section == name).OrderByDescending(kv => Attributes(kv.Value)?.Order ?? 0).ThenBy(kv => kv.Key.Key, StringComparer.Ordinal))
                    if (Attributes(kv.Value)?.Browsable != false) section.Entry(kv.Value);
            }
            return page;
        }

        private static ConfigurationManagerAttributes Attributes(ConfigEntryBase e) =>
            e.Description.Tags.OfType<ConfigurationManagerAttributes>().FirstOrDefault();

        /// <summary>The setting of the shown page with that key, or null.</summary>
        public static ConfigEntryBase Setting(string key) =>
            Redraw()?.Sections.SelectMany(s => s.Items).Select(i => i.Entry).FirstOrDefault(e => e != null && e.Definition.Key == key);

        /// <summary>Changes a setting of the shown page from its value text, as its control would.</summary>
        public static bool Set(string key, string value)
        {
            ConfigEntryBase entry = Setting(key);
            if (entry == null) return false;
            entry.SetSerializedValue(value);
            return true;
        }

        /// <summary>Draws a setting's control: its custom drawer if it has one (through IMGUI), else its value text.</summary>
        public static string Draw(ConfigEntryBase entry)
        {
            var drawer = Attributes(entry)?.CustomDrawer;
            if (drawer == null) return entry.GetSerializedValue();
            UnityEngine.GUI.BeginRun();
            drawer(entry);
            return string.Join(" ", UnityEngine.GUI.Drawn);
        }

        /// <summary>The shown page as text lines, as the hub draws it.</summary>
        public static List<string> Render()
        {
            var lines = new List<string>();
            KyPage page = Redraw();
            if (page == null) { lines.Add("(hub closed)"); return lines; }
            lines.Add("== " + Title(_shown.ModGuid) + " > " + _shown.Title + " ==  tabs: " + string.Join(" | ", Tabs(_shown.ModGuid).Select(t => t.Id)));
            foreach (KySection s in page.Sections)
            {
                lines.Add("[" + s.Title + "]");
                foreach (var item in s.Items)
                {
                    if (item.Entry != null) lines.Add("  " + item.Label + " = " + Draw(item.Entry));
                    else if (item.Rows != null)
                    {
                        lines.Add("  " + string.Join(" | ", item.Headers));
                        for (int i = 0; i < item.Rows.Count; i++)
                            lines.Add("  " + (i + 1).ToString(CultureInfo.InvariantCulture) + ". " + string.Join(" | ", item.Rows[i].Select(c => c.OnClick != null ? "<" + c.Text + ">" : c.Text)));
                    }
                    else if (item.OnClick != null) lines.Add("  <" + item.Text + ">");
                    else if (item.Label != null) lines.Add("  " + item.Label + ": " + item.Text);
                    else lines.Add("  " + item.Text);
                }
            }
            return lines;
        }
    }
}
