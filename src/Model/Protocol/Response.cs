using System.Collections.Generic;

namespace HyperDeck.Model.Protocol
{
    /// <summary>
    /// One reply from the device
    /// </summary>
    public interface IResponse
    {
        ResponseCodes ResponseCode { get; }
        /// <summary>
        /// The "parameter: value" lines of the reply
        /// </summary>
        List<IArgument> ResponseArguments { get; }
        /// <summary>
        /// The reply as the device sent it
        /// </summary>
        string ResponseText { get; }
    }

    internal class Response : IResponse
    {
        public Response(ResponseCodes code, List<IArgument> arguments, string text)
        {
            ResponseCode = code;
            ResponseArguments = arguments;
            ResponseText = text;
        }

        public ResponseCodes ResponseCode { get; private set; }
        public List<IArgument> ResponseArguments { get; private set; }
        public string ResponseText { get; private set; }
    }
}
