/*
 * Names the numeric codes that open each reply line, so a parsed code can be compared by name.
 * Unknown is zero, the enum's default.
 */
namespace HyperDeck.Model.Protocol
{
    /// <summary>
    /// Reply codes of the device: 1xx failure, 2xx success, 5xx asynchronous
    /// </summary>
    public enum ResponseCodes
    {
        Unknown = 0,
        Fail_SyntaxError = 100,
        Fail_UnsupportedParameter = 101,
        Fail_InvalidValue = 102,
        Fail_Unsupported = 103,
        Fail_DiskFull = 104,
        Fail_NoDisk = 105,
        Fail_DiskError = 106,
        Fail_TimelineEmpty = 107,
        Fail_InternalError = 108,
        Fail_OutOfRange = 109,
        Fail_NoInput = 110,
        Fail_RemoteControlDisabled = 111,
        Fail_ConnectionRejected = 120,
        Fail_InvalidState = 150,
        Fail_InvalidCodec = 151,
        Fail_InvalidFormat = 160,
        Fail_InvalidToken = 161,
        Fail_FormatNotPrepared = 162,
        Success_OK = 200,
        Success_SlotInfo = 202,
        Success_DeviceInfo = 204,
        Success_ClipsInfo = 205,
        Success_DiskList = 206,
        Success_TransportInfo = 208,
        Success_Notify = 209,
        Success_RemoteInfo = 210,
        Success_Configuration = 211,
        Success_ClipsCount = 214,
        Success_Uptime = 215,
        Success_FormatReady = 216,
        /// <summary>
        /// Codes from 500 up arrive unasked. The networking tests show that a 508 does not count as
        /// the reply to a pending command.
        /// </summary>
        Async_ConnectionInfo = 500,
        Async_SlotInfo = 502,
        Async_TransportInfo = 508,
        Async_RemoteInfo = 510,
        Async_ConfigurationInfo = 511
    }
}
