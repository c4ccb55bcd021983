/*
 * Describes a keyboard shortcut as a key plus modifier set that can be stored through
 * data-contract serialization, turned into display text, and tested against a key event. Every
 * constructor with arguments ends in the four-argument one, which checks the key and the display
 * string before storing them. Matches compares the gesture's key with the event's key fields and
 * its modifiers with the current keyboard state. The static helpers decide whether a key and
 * modifier pair is allowed, and split semicolon-separated resource strings into WPF KeyGesture
 * objects through one shared KeyGestureConverter.
 */
using System;
using System.Windows.Input;
using System.Windows.Markup;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.Serialization;

namespace GifMake.Util
{
    [DataContractAttribute]
    [ValueSerializer(typeof(KeyGestureValueSerializer))]
    [TypeConverter(typeof(KeyGestureConverter))]
    public class SimpleKeyGesture
    {
        /// <summary>
        /// Serialized under the name Mod and left out of the output when it equals the default
        /// value, ModifierKeys.None.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "Mod")]
        public ModifierKeys Modifiers { get; set; }

        [DataMember]
        public Key Key { get; set; }
        [DataMember]
        public bool IsUppercase { get; set; }
        /// <summary>
        /// Set only by the four-argument constructor and not serialized, so after the parameterless
        /// constructor or deserialization it is null and GetDisplayStringForCulture builds the text
        /// instead.
        /// </summary>
        [IgnoreDataMember]
        public string DisplayString { get; }
        public SimpleKeyGesture() { }
        public SimpleKeyGesture(Key key) : this(key, ModifierKeys.None)
        { }
        public SimpleKeyGesture(Key key, ModifierKeys modifiers) : this(key, modifiers, String.Empty, false)
        { }
        public SimpleKeyGesture(Key key, ModifierKeys modifiers, bool isUppercase = false) : this(key, modifiers, String.Empty, isUppercase)
        {
            // The chained constructor has already stored the modifiers, so for any of the eight
            // left or right Ctrl, Shift, Alt or Windows keys they are cleared afterwards; for
            // example LeftCtrl with Control is kept as LeftCtrl with None.
            if (key == Key.LeftCtrl || key == Key.LeftShift || key == Key.LeftAlt || key == Key.LWin || key == Key.RightCtrl || key == Key.RightShift || key == Key.RightAlt || key == Key.RWin)
            {
                Modifiers = ModifierKeys.None;
            }
        }
        public SimpleKeyGesture(Key key, ModifierKeys modifiers, string displayString, bool isUppercase = false)
        {
            // Rejects values outside the range tested by IsDefinedKey, such as an integer above
            // Key.OemClear cast to Key.
            if (!IsDefinedKey(key))
                throw new System.ComponentModel.InvalidEnumArgumentException("key", (int)key, typeof(Key));

            Modifiers = modifiers;
            Key = key;
            IsUppercase = isUppercase;

            // A null display string is refused, while an empty one is accepted and makes
            // GetDisplayStringForCulture build the text from the key and modifiers.
            if (displayString == null)
                throw new ArgumentNullException("displayString");
            DisplayString = displayString;
        }

        public string GetDisplayStringForCulture(CultureInfo culture)
        {
            if (!string.IsNullOrEmpty(DisplayString))
                return DisplayString;
            // KeyGestureConverter takes only a KeyGesture, so the text is built from the modifier
            // and key converters in the same "Ctrl+A" form.
            string key = (string)new KeyConverter().ConvertTo(null, culture, Key, typeof(string));
            string modifiers = (string)new ModifierKeysConverter().ConvertTo(null, culture, Modifiers, typeof(string));
            // ModifierKeysConverter turns None into an empty string, so a gesture with no
            // modifiers shows only the key name; otherwise the two are joined, for example Control
            // with Key.A gives Ctrl+A.
            return string.IsNullOrEmpty(modifiers) ? key : modifiers + "+" + key;
        }

        /// <summary>
        /// targetElement is not read, and only KeyEventArgs can match.
        /// </summary>
        public bool Matches(object targetElement, InputEventArgs inputEventArgs)
        {
            KeyEventArgs keyEventArgs = inputEventArgs as KeyEventArgs;
            if (keyEventArgs != null && IsDefinedKey(keyEventArgs.Key))
            {
                // The key may match the event's plain, system, dead-character or IME key, so a key
                // delivered as a system key while Alt is held still counts; the modifiers must
                // then equal Keyboard.Modifiers exactly, so holding Ctrl+Shift does not match a
                // Ctrl gesture.
                if (Key == keyEventArgs.Key || Key == keyEventArgs.SystemKey || Key == keyEventArgs.DeadCharProcessedKey || Key == keyEventArgs.ImeProcessedKey)
                {
                    return Modifiers == Keyboard.Modifiers;
                }
            }
            return false;
        }



        /// <summary>
        /// Shared parser used by CreateFromResourceStrings.
        /// </summary>
        [IgnoreDataMember]
        static readonly TypeConverter KeyGestureConverter = new KeyGestureConverter();

        internal static bool IsDefinedKey(Key key)
        {
            return key >= Key.None && key <= Key.OemClear;
        }

        /// <summary>
        /// Function keys F1 to F24 and the keypad range NumPad0 to Divide skip every check, so
        /// Ctrl+F1 and a bare NumPad5 are both valid.
        /// </summary>
        internal static bool IsValid(Key key, ModifierKeys modifiers)
        {
            // 功能键和小键盘按键总是有效
            if (!((key >= Key.F1 && key <= Key.F24) || (key >= Key.NumPad0 && key <= Key.Divide)))
            {
                // Shift is not in this mask, so Shift+A skips this branch and is rejected below
                // like a bare letter.
                if ((modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != 0)
                {
                    // 修饰键本身不能作为按键
                    switch (key)
                    {
                        case Key.LeftCtrl:
                        case Key.RightCtrl:
                        case Key.LeftAlt:
                        case Key.RightAlt:
                        case Key.LWin:
                        case Key.RWin:
                            return false;

                        default:
                            // With Ctrl, Alt or Windows held, letters and digits pass as well, for
                            // example Ctrl+A.
                            return true;
                    }
                }

                // 没有修饰键时不能是数字或字母
                if ((key >= Key.D0 && key <= Key.D9) || (key >= Key.A && key <= Key.Z))
                {
                    // A bare A or Shift+5 returns false here, while a bare Space or Shift+Tab
                    // reaches the final true.
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Walks both semicolon lists in step, pairing the n-th gesture with the n-th display
        /// string; once displayStrings runs out, later gestures get an empty display string. For
        /// example "Ctrl+A;Ctrl+B" with "Copy" gives (Ctrl+A, Copy) and (Ctrl+B, empty). A trailing
        /// semicolon ends the loop because the remainder is empty.
        /// </summary>
        internal static void AddGesturesFromResourceStrings(string keyGestures, string displayStrings, InputGestureCollection gestures)
        {
            while (!string.IsNullOrEmpty(keyGestures))
            {
                int pos = keyGestures.IndexOf(";", StringComparison.Ordinal);
                String keyGestureToken;
                if (pos >= 0)
                {
                    keyGestureToken = keyGestures.Substring(0, pos);
                    keyGestures = keyGestures.Substring(pos + 1);
                }
                else
                {
                    keyGestureToken = keyGestures;
                    keyGestures = string.Empty;
                }

                int p1 = displayStrings.IndexOf(";", StringComparison.Ordinal);
                String keyDisplayString;
                if (p1 >= 0)
                {
                    keyDisplayString = displayStrings.Substring(0, p1);
                    displayStrings = displayStrings.Substring(p1 + 1);
                }
                else
                {
                    keyDisplayString = displayStrings;
                    displayStrings = String.Empty;
                }

                KeyGesture gesture = CreateFromResourceStrings(keyGestureToken, keyDisplayString);
                if (gesture != null)
                    gestures.Add(gesture);
            }
        }


        /// <summary>
        /// Adds the display text after a comma, the gesture-then-display form KeyGestureConverter
        /// reads, so Ctrl+S and Save become "Ctrl+S,Save"; the as cast yields null when the result
        /// is not a KeyGesture, and the caller then skips it.
        /// </summary>
        internal static KeyGesture CreateFromResourceStrings(string keyGestureToken, string keyDisplayString)
        {
            if (!string.IsNullOrEmpty(keyDisplayString))
                keyGestureToken = keyGestureToken + "," + keyDisplayString;

            return KeyGestureConverter.ConvertFromInvariantString(keyGestureToken) as KeyGesture;
        }
    }
}
