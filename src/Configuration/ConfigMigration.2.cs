using System;
using System.Collections;
using System.Reflection;
using BepInEx.Configuration;
using KydlCore.Common;

namespace FocusFollowedPlayer.Configuration
{
    // Carries a user's saved value from an entry's old config location to the
    // new one when an entry is moved.
    internal static class ConfigMigration
    {
        // Copies an orphaned value (one nothing reads any more, see
        // ConfigFile.OrphanedEntries) from the old [oldSection] oldKey into
        // entry. Returns false (logging why) when there is nothing to move:
        // no orphan, or the entry already has its own value.
        internal static bool Move<T>(ConfigFile c, string oldSection, string oldKey, ConfigEntry<T> entry)
        {
            try
            {
                // OrphanedEntries is read by reflection, including non-public members. If the
                // property is absent, nothing is moved.
                PropertyInfo orphans = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                IDictionary dict = orphans != null ? orphans.GetValue(c, null) as IDictionary : null;
                // The lookup relies on ConfigDefinition equality over section and key.
                ConfigDefinition key = new ConfigDefinition(oldSection, oldKey);
                if (dict == null || !dict.Contains(key))
                {
                    ModLog.Verbose("ConfigMigration: nothing to move for [" + oldSection + "] " + oldKey);
                    return false;
                }
                string serialized = dict[key] as string;
                // The entry already has its own value: keep it.
                if (!object.Equals(entry.Value, entry.DefaultValue))
                {
                    ModLog.Verbose("ConfigMigration: [" + entry.Definition.Section + "] " + entry.Definition.Key + " is already set, the old [" + oldSection + "] " + oldKey + " is dropped");
                    return false;
                }
                entry.SetSerializedValue(serialized);
                ModLog.Info("Config: [" + oldSection + "] " + oldKey + " = " + serialized + " kept as [" + entry.Definition.Section + "] " + entry.Definition.Key);
                return true;
            }
            catch (TargetInvocationException e)
            {
                ModLog.Warn("Config: moving [" + oldSection + "] " + oldKey + " failed: " + (e.InnerException != null ? e.InnerException.Message : e.Message));
                return false;
            }
            catch (ArgumentException e)
            {
                ModLog.Warn("Config: moving [" + oldSection + "] " + oldKey + " failed: " + e.Message);
                return false;
            }
        }
    }
}
