using System;

namespace HyperDeck.Model.Protocol
{
    /// <summary>
    /// Helpers on reply codes, in the protocol namespace that their callers use
    /// </summary>
    public static class ResponseCodesExtensions
    {
        /// <summary>
        /// True for the 5xx codes, which the device sends unasked
        /// </summary>
        public static bool IsAsync(this ResponseCodes rc)
        {
            return (int)rc >= 500 && (int)rc < 600;
        }

        /// <summary>
        /// The enum value of a numeric code, Unknown when the enum lacks it
        /// </summary>
        public static ResponseCodes GetEnum(this ResponseCodes rc, int code)
        {
            return Enum.IsDefined(typeof(ResponseCodes), code) ? (ResponseCodes)code : ResponseCodes.Unknown;
        }
    }
}
