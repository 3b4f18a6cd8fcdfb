using System;
using Microsoft.Win32;

namespace RENROTOR.FullHealthScan
{
    /// <summary>
    /// Event data that carries a <see cref="RegistryValueChangeEvent">RegistryValueChangeEvent</see>.
    /// </summary>
    public class RegistryValueChangedEventArgs : EventArgs
    {
        /// <summary>
        /// This holds the reference passed to the constructor.
        /// </summary>
        private RegistryValueChangeEvent data;

        public RegistryValueChangeEvent RegistryValueChangeData
        {
            get { return data; }
        }

        /// <summary>
        /// A constructor for RegistryValueChangedEventArgs;
        /// </summary>
        /// <param name="Data"></param>
        public RegistryValueChangedEventArgs(RegistryValueChangeEvent Data)
        {
            // No null check is made, so a null argument is stored and later returned as is.
            this.data = Data;
        }
    }//class RegistryValueChangedEventArgs
}
