/*
 * Turns an optional protocol error byte into a readable name: no value gives an empty string, a
 * code in the table gives its name, and any other code gives a text carrying the number.
 */
using System;
using System.Collections.Generic;
using static System.FormattableString;

namespace Zennorio.Bluetooth
{
    internal static class ProtocolErrorParser
    {
        /// <summary>
        /// Code 15 maps to one combined name because both meanings share that value here.
        /// </summary>
        private static readonly Dictionary<byte, string> knownProtocolErrors = new Dictionary<byte, string>
        {
            {10, "AttributeNotFound"},
            {11, "AttributeNotLong"},
            {5, "InsufficientAuthentication"},
            {8, "InsufficientAuthorization"},
            {15, "InsufficientEncryption or UnsupportedGroupType"},
            {12, "InsufficientEncryptionKeySize"},
            {17, "InsufficientResources"},
            {13, "InvalidAttributeValueLength"},
            {1, "InvalidHandle"},
            {7, "InvalidOffset"},
            {4, "InvalidPdu"},
            {9, "PrepareQueueFull"},
            {2, "ReadNotPermitted"},
            {6, "RequestNotSupported"},
            {14, "UnlikelyError"},
            {3, "WriteNotPermitted"},
        };

        internal static string ParseProtocolError(this byte? error)
        {
            if (!error.HasValue)
            {
                return string.Empty;
            }

            if (knownProtocolErrors.TryGetValue(error.Value, out string known))
            {
                return known;
            }

            // Invariant formatting keeps the number culture-independent; for example 16, absent
            // from the table, yields "unknown protocol error (16)", while 10 yields
            // "AttributeNotFound".
            return Invariant($"unknown protocol error ({error.Value})");
        }
    }
}
