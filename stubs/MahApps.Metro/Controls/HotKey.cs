// Stand-in for MahApps.Metro's HotKey: a key with its modifier keys, compared by value and stored
// by System.Text.Json through its Key and ModifierKeys properties.
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Windows.Input;

namespace MahApps.Metro.Controls
{
    public class HotKey
    {
        [JsonConstructor]
        public HotKey(Key key, ModifierKeys modifierKeys = ModifierKeys.None)
        {
            Key = key;
            ModifierKeys = modifierKeys;
        }

        public Key Key { get; init; }

        public ModifierKeys ModifierKeys { get; init; }

        public override bool Equals(object obj)
        {
            return obj is HotKey other && Key == other.Key && ModifierKeys == other.ModifierKeys;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Key, ModifierKeys);
        }

        /// <summary>
        /// For example "Ctrl + Shift + F7".
        /// </summary>
        public override string ToString()
        {
            // Unlike MahApps, which asks Windows for the keyboard layout's key names, this stub
            // writes the fixed English names shown here and the Key enum name.
            var parts = new List<string>();
            if (ModifierKeys.HasFlag(ModifierKeys.Control))
            {
                parts.Add("Ctrl");
            }
            if (ModifierKeys.HasFlag(ModifierKeys.Alt))
            {
                parts.Add("Alt");
            }
            if (ModifierKeys.HasFlag(ModifierKeys.Shift))
            {
                parts.Add("Shift");
            }
            if (ModifierKeys.HasFlag(ModifierKeys.Windows))
            {
                parts.Add("Win");
            }
            parts.Add(Key >= Key.D0 && Key <= Key.D9 ? ((int)(Key - Key.D0)).ToString() : Key.ToString());
            return string.Join(" + ", parts);
        }
    }
}
