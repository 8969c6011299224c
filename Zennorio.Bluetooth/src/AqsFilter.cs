/*
 * Builds Windows Advanced Query Syntax filter strings for device enumeration: Protocol makes a
 * clause on System.Devices.Aep.ProtocolId, and And and Not join clauses as plain text.
 */
namespace Zennorio.Bluetooth
{
    internal static class AqsFilter
    {
        internal static class ProtocolId
        {
            internal const string BluetoothClassic = "e0cbf06c-cd8b-4647-bb8a-263b43f0f974";
            internal const string BLE = "bb7bb05e-5972-42b5-94fc-76eaa7084d49";
        }

        internal static string And(params string[] parts)
        {
            return string.Join(" AND ", parts);
        }

        internal static string Not(string part)
        {
            return "NOT " + part;
        }

        internal static string Protocol(string protocolId)
        {
            // The tripled braces put literal braces around the GUID, giving {guid} inside the
            // quoted value.
            return $"(System.Devices.Aep.ProtocolId:=\"{{{protocolId}}}\")";
        }
    }
}
