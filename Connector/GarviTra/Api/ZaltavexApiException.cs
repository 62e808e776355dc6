/*
 * Internal exception thrown by the API classes when a server reply lacks an expected element.
 */
using Zaltavex.GarviTra.Log;
using System;

namespace Zaltavex.GarviTra.Api
{
    class ZaltavexApiException : Exception
    {
        public ZaltavexApiException() : base()
        { }

        public ZaltavexApiException(string message) : base(message)
        { }

        public ZaltavexApiException(string message, Exception innerException) : base(message, innerException)
        { }
    }
}
