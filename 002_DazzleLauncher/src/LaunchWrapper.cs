/*
 * Declares the native entry points of ReceiverShim.dll and two enums of numeric codes. The imports
 * show and close progress notifications, look up a store's network location, and run a
 * connectivity check. LaunchResult and VPNStatus only name integer values; nothing in this file
 * converts between them or the native return values.
 */
using System.Runtime.InteropServices;
using Dazzle.DB;
using System.Windows;
using Dazzle.Streaming;
using Dazzle.Model;

namespace Dazzle.Launcher
{
    /// <summary>
    /// Every import uses cdecl, and each string is marshalled as a UTF-16 pointer, so the native
    /// signatures must match both.
    /// </summary>
    static class AppReceiverDLL
    {
        [DllImport("ReceiverShim.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint ShowProgressNotification(
            [MarshalAs(UnmanagedType.LPWStr)] string title,
            [MarshalAs(UnmanagedType.LPWStr)] string text);

        [DllImport("ReceiverShim.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void CloseProgressNotification(uint id);

        /// <summary>
        /// The return is marshalled as a single byte, not a four-byte Win32 BOOL; the result is
        /// written back through location.
        /// </summary>
        [DllImport("ReceiverShim.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        internal static extern bool GetNetworkLocationForStore([MarshalAs(UnmanagedType.LPWStr)] string store, ref uint location);

        /// <summary>
        /// Connect carries no MarshalAs attribute, so it uses default bool marshalling as a
        /// four-byte value.
        /// </summary>
        [DllImport("ReceiverShim.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern uint ConnectivityCheck(bool connect);
    };

    /// <summary>
    /// Members take consecutive values from 0, so inserting one renumbers every later member.
    /// </summary>
    enum LaunchResult
    {
        Success = 0,
        MissingSoftware,
        CouldNotFindStore,
        CouldNotContactStore,
        NoCredentials,
        Error,
        Cancelled,
        NotDownloaded,
        CertificateError,
        PassthroughClientError,
        AppRemoved,
        UnavailableDesktop,
        NotLicensed,
        CouldNotConnectToWorkstation,
        WorkstationInMaintenance,
        SessionLimitExceeded
    };

    public enum VPNStatus
    {
        AR_STATUS_SUCCESS = 0,

        AR_STATUS_VPN_STARTED = 112,   // VPN is running
        AR_STATUS_VPN_CONNECTED,       // VPN connected
        AR_STATUS_VPN_DISCONNECTED,    // VPN disconnected
        AR_STATUS_VPN_ERROR,                // VPN error
        AR_STATUS_VPN_NOT_CONFIGURED,	// VPN profile not found
        AR_STATUS_VPN_NO_CREDENTIALS,	// User not authenticated
        AR_STATUS_VPN_LAUNCHED,             // VPN returned success to launch request, now waiting for login
        AR_STATUS_VPN_EXITED,	            // VPN client exited (success or failure)
        /// <summary>
        /// Implicit members count up from the last explicit value: VPN_EXITED is 119 and
        /// MEMORY_ERROR is 137. That leaves 120–127 and 138–143 unassigned.
        /// </summary>
        AR_STATUS_NETWORK_ALIVE = 128,      // Success, network is up!
        AR_STATUS_NETWORK_DEAD,	            // Failure, network is down.
        AR_STATUS_VPN_ALREADY_CONNECTED,	// Succeeded but was already connected.
        AR_STATUS_VPN_ERROR_INVALID_INPUT,
        AR_STATUS_VPN_ERROR_NOT_INSTALLED,
        AR_STATUS_VPN_ERROR_NOT_LAUNCHED,
        AR_STATUS_VPN_ERROR_PORT_NOT_DETECTED,
        AR_STATUS_VPN_ERROR_LOGIN_FAILED,
        AR_STATUS_VPN_ERROR_LOGIN_REPLY_INVALID,
        AR_STATUS_VPN_ERROR_MEMORY_ERROR,
        AR_STATUS_VPN_ERROR_PROXY_AUTH_FAILED = 144,
        AR_STATUS_VPN_ERROR_CREDENTIALS_INVALID = 145,
        AR_STATUS_VPN_ERROR_UNKNOWN = 146,
        AR_STATUS_VPN_CLIENTLESS_SUCCESS = 147,// Clientless VPN specific
        AR_STATUS_VPN_CLIENTLESS_ERROR = 148,  // Clientless VPN specific
    };
}
