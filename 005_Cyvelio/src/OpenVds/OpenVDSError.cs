/*
 * Defines the OpenVDS error base type and a factory that maps an error type name to an exception
 * instance.
 */
using System;
using OpenVDSInterop;

namespace Cyvelio.OpenVds
{
    /// <summary>Base class for OpenVDS Exceptions.</summary>
    public class OpenVDSError : ApplicationException
    {
        protected internal OpenVDSError(string message) : base(message)
        {
        }

        /// <summary>
        /// Only the name "OpenVDSInternalError" gives a specific type; any other name, null
        /// included, falls back to a plain ApplicationException with the same message.
        /// </summary>
        public static Exception MakeException(string type, string message)
        {
            switch (type)
            {
                case "OpenVDSInternalError":
                    return new OpenVDSInternalError(message);
                default:
                    return new ApplicationException(message);
            }
        }
    }

    public class OpenVDSInternalError : ZgyError
    {
        protected internal OpenVDSInternalError(string message) : base(message)
        {
        }
    }
}
