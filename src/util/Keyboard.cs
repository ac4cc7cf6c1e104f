/*
 * Synthesizes system-wide keyboard events through Win32 SendInput, one key down or up per call.
 * Type presses a key and then releases it. The string overload maps each character to a virtual
 * key and wraps it in Left Shift when needed. Reset releases every key that WPF currently reports
 * as held.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows.Input;

namespace lorverel.util
{
    public static class Keyboard
    {
        /// <summary>
        /// Events for these keys carry the extended-key flag, because they share scan codes with
        /// numeric-keypad or left-side keys.
        /// </summary>
        private static readonly Key[] ExtendedKeys = new[]
        {
            Key.RightAlt,
            Key.RightCtrl,
            Key.NumLock,
            Key.Insert,
            Key.Delete,
            Key.Home,
            Key.End,
            Key.Prior, // Page Up
            Key.Next, // Page Down
            Key.Up,
            Key.Down,
            Key.Left,
            Key.Right,
            Key.Apps,
            Key.RWin,
            Key.LWin
        };
        public static void Press(Key key)
        {
            SendKeyboardInput(key, true);
        }

        public static void Release(Key key)
        {
            SendKeyboardInput(key, false);
        }

        public static void Reset()
        {
            foreach (Key key in Enum.GetValues(typeof(Key)))
            {
                if (key == Key.None)
                {
                    continue;
                }
                // Only keys whose state includes Down get a release, so keys that are not held
                // produce no events.
                if ((System.Windows.Input.Keyboard.GetKeyStates(key) & KeyStates.Down) > 0)
                {
                    Release(key);
                }
            }
        }
        
        public static void Type(Key key)
        {
            Press(key);
            Release(key);
        }

        public static void Type(string text)
        {
            // http://stackoverflow.com/a/1521035/41071
            foreach (char c in text)
            {
                // VkKeyScan puts the virtual key in the low byte and the shift state in the high
                // byte. On a US layout 'A' gives 0x0141, so Shift is pressed around key 0x41.
                int keyCode = NativeMethods.VkKeyScan(c);
                bool isShiftPressed = (keyCode & 0x0100) == 0x0100;
                Key key = KeyInterop.KeyFromVirtualKey(keyCode & 0x00FF);

                if (isShiftPressed)
                {
                    Type(key, new[] { Key.LeftShift });
                }
                else
                {
                    Type(key);
                }
            }
        }

        private static void Type(Key key, Key[] modifierKeys)
        {
            foreach (var k in modifierKeys)
            {
                Press(k);
            }

            Type(key);

            foreach (var k in modifierKeys.Reverse())
            {
                Release(k);
            }
        }

        [PermissionSet(SecurityAction.Assert, Name="FullTrust")]
        private static void SendKeyboardInput(Key key, bool press)
        {
            // Demands unrestricted permission from callers on the stack before injecting any
            // input.
            var permission = new System.Security.PermissionSet(System.Security.Permissions.PermissionState.Unrestricted);
            permission.Demand();
            var inputs = new NativeMethods.INPUT[]
            {
                new NativeMethods.INPUT
                {
                    type = NativeMethods.INPUT_KEYBOARD,
                    union = new NativeMethods.InputUnion
                    {
                        keyboardInput = new NativeMethods.KEYBDINPUT
                        {
                            wVk = (short)KeyInterop.VirtualKeyFromKey(key),
                            
                        }
                    }
                }
            };
            // The scan code comes from the current layout. When one exists, the event is sent by
            // scan code, which targets that physical key.
            inputs[0].union.keyboardInput.wScan =
                (short) NativeMethods.MapVirtualKey(inputs[0].union.keyboardInput.wVk, NativeMethods.MAPVK_VK_TO_VSC);
            var flags = 0;
            if (inputs[0].union.keyboardInput.wScan > 0)
            {
                flags |= NativeMethods.KEYEVENTF_SCANCODE;
            }

            if (!press)
            {
                flags |= NativeMethods.KEYEVENTF_KEYUP;
            }
            inputs[0].union.keyboardInput.dwFlags = flags;
            if (ExtendedKeys.Contains(key))
            {
                inputs[0].union.keyboardInput.dwFlags |= NativeMethods.KEYEVENTF_EXTENDEDKEY;
            }

            inputs[0].union.keyboardInput.time = 0;
            inputs[0].union.keyboardInput.dwExtraInfo = new IntPtr(0);
            // SendInput returns how many events it inserted, so zero means the single event was
            // rejected and the Win32 error is thrown.
            if (NativeMethods.SendInput(1, ref inputs[0], Marshal.SizeOf(inputs[0])) == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
    }
}
