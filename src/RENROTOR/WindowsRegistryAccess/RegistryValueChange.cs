/*
 * Polls one registry value on a thread-pool timer and raises an event with an empty change record
 * whenever the value read differs from the last one seen. Start takes the baseline and starts
 * polling; Stop ends it. The key is reopened on every read, so it may appear or vanish between
 * polls.
 */
using Microsoft.Win32;
using RENROTOR.FullHealthScan;
using System;
using System.Threading;

namespace RENROTOR.WindowsRegistryAccess
{
    /// <summary>
    /// Watches one registry value and raises RegistryValueChanged whenever it changes. The value
    /// is compared on a timer, which works on every platform.
    /// </summary>
    class RegistryValueChange
    {
        /// <summary>
        /// Milliseconds, so a value that changes and changes back within half a second raises
        /// nothing.
        /// </summary>
        private const int PollInterval = 500;

        private readonly RegistryKey _hive;
        private readonly string _keyPath;
        private readonly string _valueName;
        private Timer _timer;
        /// <summary>
        /// Null while the key or value is missing, so creating or deleting the value counts as a
        /// change.
        /// </summary>
        private object _lastValue;

        public event EventHandler<RegistryValueChangedEventArgs> RegistryValueChanged;

        public RegistryValueChange(RegistryKey hive, string keyPath, string valueName)
        {
            _hive = hive;
            _keyPath = keyPath;
            _valueName = valueName;
        }

        public void Start()
        {
            // The baseline is read before the timer starts, so a value already present raises no
            // event on the first tick.
            _lastValue = ReadValue();
            _timer = new Timer(Compare, null, PollInterval, PollInterval);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void Compare(object state)
        {
            object value = ReadValue();
            if (Equals(value, _lastValue))
            {
                return;
            }
            _lastValue = value;
            // Handlers run on a timer thread, so a form must marshal to its own thread.
            RegistryValueChanged?.Invoke(this, new RegistryValueChangedEventArgs(new RegistryValueChangeEvent()));
        }

        private object ReadValue()
        {
            using (RegistryKey key = _hive.OpenSubKey(_keyPath))
            {
                return key?.GetValue(_valueName);
            }
        }
    }
}
