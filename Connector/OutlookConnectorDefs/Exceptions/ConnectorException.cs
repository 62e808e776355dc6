/*
 * Serializable exception for connector errors whose constructors only forward their arguments to
 * Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Zaltavex.OutlookConnectorDefs.Exceptions
{
    [Serializable]
    public class ConnectorException : Exception
    {
        public ConnectorException()
        {
        }

        public ConnectorException(string message)
            : base(message)
        {
        }

        public ConnectorException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Deserialization constructor that runtime serialization calls to rebuild the exception
        /// from SerializationInfo.
        /// </summary>
        protected ConnectorException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Writes only what the base Exception stores, since this type declares no fields of its
        /// own.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
    }
}
