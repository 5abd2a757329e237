/*
 * Defines the data types for a keyboard shortcut: the key and modifiers, the event arguments that
 * carry it, and an exception that names a shortcut already registered. The types hold data only
 * and do no registration themselves.
 */
using System;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace Utils
{
    /// <summary>
    /// The setters are private, so a HotKey is fixed once constructed.
    /// </summary>
    public class HotKey
    {
        public Key Key { get; private set; }
        public ModifierKeys ModifierKeys { get; private set; }

        public HotKey(Key key, ModifierKeys modifierKeys)
        {
            Key = key;
            ModifierKeys = modifierKeys;
        }
    }

    #region EVENTS
    public class HotKeyEventArgs : EventArgs
    {
        public HotKey HotKey { get; private set; }

        public HotKeyEventArgs(HotKey hotKey)
        {
            HotKey = hotKey;
        }
    }
	#endregion

	#region Exceptions
    /// <summary>
    /// Marked serializable with the protected serialization constructor that the exception pattern
    /// requires.
    /// </summary>
    [Serializable]
    public class HotKeyAlreadyRegisteredException : Exception
    {
        public HotKey HotKey { get; private set; }
    
        public HotKeyAlreadyRegisteredException(string message, HotKey hotKey)
			: base(message)
        {
            HotKey = hotKey;
        }

        public HotKeyAlreadyRegisteredException(string message, HotKey hotKey, Exception inner)
			: base(message, inner)
        {
            HotKey = hotKey;
        }

        protected HotKeyAlreadyRegisteredException(
          SerializationInfo info,
          StreamingContext context) : base(info, context)
        { }
    }
    #endregion
}
