using System;
using System.Collections.Generic;

namespace ZenraRo.Shortcuts
{
    /// <summary>
    /// Which tool has which shortcut: a tool has at most one, and a
    /// shortcut belongs to at most one tool.
    /// </summary>
    public sealed class ShortcutList
    {
        /// <summary>Kept sorted by tool id, so All always comes in the same order.</summary>
        private readonly SortedDictionary<string, ShortcutKey> keys =
            new SortedDictionary<string, ShortcutKey>(StringComparer.Ordinal);

        /// <summary>
        /// Every tool that has a shortcut, with its keys, in the order of the
        /// tool ids. It is a copy, so the list can change while it is read.
        /// </summary>
        public IEnumerable<KeyValuePair<string, ShortcutKey>> All
        {
            get { return new List<KeyValuePair<string, ShortcutKey>>(keys); }
        }

        /// <summary>
        /// Gives the tool these keys; any other tool that had them has none
        /// then. Null keys take the tool's shortcut away.
        /// </summary>
        public void Set(string id, ShortcutKey key)
        {
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }
            if (key == null)
            {
                Clear(id);
                return;
            }
            string holder = CommandOf(key);
            if (holder != null)
            {
                keys.Remove(holder);
            }
            keys[id] = key;
        }

        /// <summary>The tool's keys, or null when it has none.</summary>
        public ShortcutKey KeyOf(string id)
        {
            ShortcutKey key;
            return id != null && keys.TryGetValue(id, out key) ? key : null;
        }

        /// <summary>The id of the tool that has these keys, or null.</summary>
        public string CommandOf(ShortcutKey key)
        {
            if (key == null)
            {
                return null;
            }
            foreach (KeyValuePair<string, ShortcutKey> shortcut in keys)
            {
                if (shortcut.Value.Equals(key))
                {
                    return shortcut.Key;
                }
            }
            return null;
        }

        /// <summary>Takes the tool's shortcut away; true when it had one.</summary>
        public bool Clear(string id)
        {
            return id != null && keys.Remove(id);
        }

        /// <summary>Takes every tool's shortcut away.</summary>
        public void ClearAll()
        {
            keys.Clear();
        }
    }
}
