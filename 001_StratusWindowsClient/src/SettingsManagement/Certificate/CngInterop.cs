using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Stratus.WindowsClient.SettingsManagement.Certificate {
    /// <summary>
    /// Definitions for calls to the Windows CNG key storage that deal with smart card keys.
    /// </summary>
    public static class CngInterop {
        /// <summary>
        /// The layout must stay sequential with ANSI strings, because the native side reads the
        /// fields in this exact order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct UiPolicy {
            public uint DwVersion;
            public uint DwFlags;
            public string PszCreationTitle;
            public string PszFriendlyName;
            public string PszDescription;
        }
        public enum MbnPinState {
            MBN_PIN_STATE_NONE,
            MBN_PIN_STATE_ENTER,
            MBN_PIN_STATE_UNBLOCK
        };
        public enum MbnPinType {
            MBN_PIN_TYPE_NONE,
            MBN_PIN_TYPE_CUSTOM,
            MBN_PIN_TYPE_PIN1,
            MBN_PIN_TYPE_PIN2,
            MBN_PIN_TYPE_DEVICE_SIM_PIN,
            MBN_PIN_TYPE_DEVICE_FIRST_SIM_PIN,
            MBN_PIN_TYPE_NETWORK_PIN,
            MBN_PIN_TYPE_NETWORK_SUBSET_PIN,
            MBN_PIN_TYPE_SVC_PROVIDER_PIN,
            MBN_PIN_TYPE_CORPORATE_PIN,
            MBN_PIN_TYPE_SUBSIDY_LOCK
        };
        /// <summary>
        /// The field order and sizes must match the native pin-info structure that is read for
        /// KeyPropPinInfo.
        /// </summary>
        public readonly struct MbnPinInfo {
            public readonly uint pinState;
            public readonly uint pinType;
            public readonly UInt64 attemptsRemaining;
        }

        /// <summary>
        /// These are the property names passed to CNG; they must match exactly, including case and
        /// spaces.
        /// </summary>
        public const string KeyPropUiPolicy = "UI Policy";
        public const string KeyPropSmartCardPin = "SmartCardPin";
        public const string KeyPropPinInfo = "SmartCardPinInfo";
    }
}
