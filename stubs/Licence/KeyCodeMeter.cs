// STAND-IN for the CodeMeter key device library (namespace SecureKey). The key device and its
// runtime can't be had here: this class finds no key, so Online stays false and the licence is
// never active. Only the members ProductLicenseActivation calls are here.
using System;
using System.Collections.Generic;

namespace SecureKey
{
    public class KeyCodeMeter
    {
        /// <summary>
        /// Takes the key serials to search for, grouped by product code.
        /// </summary>
        public KeyCodeMeter(Dictionary<int, List<string>> productCodeToKeys)
        {
        }

        /// <summary>
        /// Called after each poll of the key device.
        /// </summary>
        public Action CacheUpdated { get; set; }

        public DateTime CurrDateTime { get { return DateTime.Now; } }

        public bool Online { get { return false; } }

        public string SearchDetails { get { return string.Empty; } }

        public string ProductCode { get { return string.Empty; } }

        public void Init() { }

        /// <summary>
        /// One poll, which finds no key device.
        /// </summary>
        public void StartPolling()
        {
            if (CacheUpdated != null)
            {
                CacheUpdated();
            }
        }

        public void StopPolling() { }

        public void DeInit() { }
    }
}
