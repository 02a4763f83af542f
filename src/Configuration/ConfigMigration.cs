/*
 * Copies a saved value from a BepInEx orphaned entry onto a bound entry. It reads ConfigFile's
 * OrphanedEntries by reflection and looks up the given section and key. It writes the stored text
 * through SetSerializedValue only while the target still holds its default, so a value already
 * given to the new entry wins. Failures are logged as warnings and reported as false instead of
 * being thrown on.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Configuration;
using KydlCore.Common;

namespace FocusFollowedPlayer.Configuration
{
    /// <summary>
    /// Keeps a setting the player changed in a previous version of the mod.
    ///
    /// BepInEx keeps a changed setting whose section or entry name no longer
    /// exists as an orphaned entry under the old section/key. This class
    /// moves its value to the renamed entry.
    /// </summary>
    internal static class ConfigMigration
    {
        /// <summary>
        /// Moves the value of an orphaned entry (left over under an OLDER
        /// section/key name) to the renamed entry, unless the user already set
        /// the new entry.
        /// </summary>
        /// <typeparam name="T">value type of the entries</typeparam>
        /// <param name="c">the plugin configuration file</param>
        /// <param name="oldSection">section the value was saved under before</param>
        /// <param name="oldKey">entry name the value was saved under before</param>
        /// <param name="entry">the renamed entry the value moves to</param>
        /// <returns><see langword="true"/> if a value was moved</returns>
        internal static Boolean Move<T>(ConfigFile c, String oldSection, String oldKey, ConfigEntry<T> entry)
        {
            // A getter that throws during reflection surfaces as TargetInvocationException; that
            // and ArgumentException are caught below, any other exception passes to the caller.
            try
            {
                // BepInEx keeps every setting it read from a file that no bound
                // entry matches under its old section/key, as an orphaned entry
                PropertyInfo orphaned = typeof(ConfigFile).GetProperty(
                    "OrphanedEntries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // If the property is missing or its value is not an IDictionary, entries stays
                // null and the method reports nothing to move.
                IDictionary entries = orphaned != null ? orphaned.GetValue(c, null) as IDictionary : null;
                ConfigDefinition definition = new ConfigDefinition(oldSection, oldKey);
                if (entries == null || !entries.Contains(definition))
                {
                    ModLog.Verbose("ConfigMigration: nothing to move for [" + oldSection + "] " + oldKey);
                    return false;
                }
                String value = entries[definition] as String;
                // Example: for an entry whose default is true, a current value of false means it
                // was set, so the orphaned value is dropped; a current value of true lets the
                // orphaned text overwrite it.
                if (!Object.Equals(entry.Value, entry.DefaultValue))
                {
                    ModLog.Verbose("ConfigMigration: [" + entry.Definition.Section + "] " + entry.Definition.Key +
                              " is already set, the old [" + oldSection + "] " + oldKey + " is dropped");
                    return false;
                }
                // The value is handed over as its saved text and converted by the entry itself, so
                // the move works for any T the entry can read.
                entry.SetSerializedValue(value);
                ModLog.Info("Config: [" + oldSection + "] " + oldKey + " = " + value +
                                " kept as [" + entry.Definition.Section + "] " + entry.Definition.Key);
                return true;
            }
            catch (TargetInvocationException e)
            {
                // Prefers the inner exception's message, since the wrapper's own message only says
                // that the invoked member threw.
                ModLog.Warn("Config: moving [" + oldSection + "] " + oldKey + " failed: " +
                                (e.InnerException != null ? e.InnerException.Message : e.Message));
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
