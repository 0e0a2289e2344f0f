using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MelveLin;

/// <summary>
/// Reads, once, the settings file of the older standalone Quick Actions plug-in, so its choices
/// seed the merged Actions entries that are not yet in the config. The file is a BepInEx .cfg:
/// "[Section]" headers, "Name = Value" entries and '#' comments. Enabled is taken from an
/// "Enabled" entry (the [General] or [Actions] one first); each action's key from "Key" in
/// "[Actions.&lt;action&gt;]", or from an entry named after the action ("WateringCan",
/// "WateringCanKey" or "Watering Can"). Values are KeyCode names or numbers; "None" is
/// unassigned. A null path or a missing file gives the defaults (enabled, every key unassigned)
/// and no warning.
/// </summary>
internal sealed class QuickActionsImport
{
    internal readonly bool Enabled = true;
    /// <summary>
    /// One entry for every action in ActionCatalog.All.
    /// </summary>
    internal readonly Dictionary<HotkeyAction, KeyCode> Keys = new Dictionary<HotkeyAction, KeyCode>();
    /// <summary>
    /// Null unless the file exists but could not be read, or some of its entries were unusable.
    /// </summary>
    internal readonly string Warning;

    internal QuickActionsImport(string legacyPath)
    {
        foreach (HotkeyAction action in ActionCatalog.All) Keys[action] = KeyCode.None;
        if (string.IsNullOrEmpty(legacyPath) || !File.Exists(legacyPath)) return;
        List<Entry> entries;
        try { entries = Read(legacyPath); }
        catch (Exception exception)
        {
            Warning = "Standalone Quick Actions settings could not be imported from " + legacyPath + ": " +
                exception.Message + " Defaults are used.";
            return;
        }
        List<string> problems = new List<string>();
        string enabled = Find(entries, "General", "Enabled") ?? Find(entries, "Actions", "Enabled") ?? Find(entries, null, "Enabled");
        if (enabled != null)
        {
            if (bool.TryParse(enabled, out bool value)) Enabled = value;
            else problems.Add("Enabled = " + enabled);
        }
        int found = enabled == null ? 0 : 1;
        foreach (HotkeyAction action in ActionCatalog.All)
        {
            string name = action.ToString(), label = ActionCatalog.Name(action);
            string text = Find(entries, "Actions." + name, "Key") ?? Find(entries, null, name, name + "Key", label, label + " Key");
            if (text == null) continue;
            found++;
            if (TryKey(text, out KeyCode key)) Keys[action] = key;
            else problems.Add(label + " = " + text);
        }
        if (found == 0)
            Warning = "Standalone Quick Actions settings in " + legacyPath + " had no entries to import; defaults are used.";
        else if (problems.Count > 0)
            Warning = "Standalone Quick Actions import skipped unusable entries (" + string.Join(", ", problems) + ").";
    }

    private struct Entry { internal string Section, Name, Value; }

    private static List<Entry> Read(string path)
    {
        List<Entry> entries = new List<Entry>();
        string section = "";
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
            if (line[0] == '[' && line[line.Length - 1] == ']') { section = line.Substring(1, line.Length - 2).Trim(); continue; }
            int equals = line.IndexOf('=');
            if (equals <= 0) continue;
            entries.Add(new Entry { Section = section, Name = line.Substring(0, equals).Trim(), Value = line.Substring(equals + 1).Trim() });
        }
        return entries;
    }

    /// <summary>
    /// The value of the last entry with one of the names (compared without case) in the section,
    /// or in any section when section is null; the names are tried in order.
    /// </summary>
    private static string Find(List<Entry> entries, string section, params string[] names)
    {
        foreach (string name in names)
            for (int i = entries.Count - 1; i >= 0; i--)
                if ((section == null || string.Equals(entries[i].Section, section, StringComparison.OrdinalIgnoreCase)) &&
                    string.Equals(entries[i].Name, name, StringComparison.OrdinalIgnoreCase))
                    return entries[i].Value;
        return null;
    }

    private static bool TryKey(string text, out KeyCode key)
    {
        if (Enum.TryParse(text, true, out key) && Enum.IsDefined(typeof(KeyCode), key)) return true;
        key = KeyCode.None;
        return false;
    }
}
