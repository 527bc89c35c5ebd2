/*
 * Reads and writes the stored routing-mode choice, which defaults to enabled. It can change only
 * while GEO files are ready and no connection is active or starting.
 */
using Newtonsoft.Json.Linq;
using System;

namespace Renmenia.Globals
{
    internal static class RoutingModeSettings
    {
        internal static event Action Changed;
        internal static bool CanEdit { get { return GeoFileManager.ShouldShowRoutingToggle && !Global.IsConnect && !Global.IsConnecting; } }
        internal static bool Enabled { get { return (int)RegistryTools.GetSetting("Zalrilio 20.20.0", "RoutingMode", 1) == 1; } }
        /// <summary>
        /// Returns false without changes when editing is blocked; otherwise updates the global and
        /// the stored setting, then notifies Changed subscribers.
        /// </summary>
        internal static bool SetEnabled(bool enabled) {
            if (!CanEdit) return false;
            Global.user_routing_mode = enabled ? 1 : 0;
            RegistryTools.SaveSetting("Zalrilio 20.20.0", "RoutingMode", enabled ? 1 : 0);
            Changed?.Invoke();
            return true;
        }
    }
}
