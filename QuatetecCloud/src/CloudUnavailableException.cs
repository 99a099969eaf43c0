/*
 * Adds no fields, carrying only a message and an optional inner exception.
 */
using System;

namespace Quatetec.Cloud
{
    public class CloudUnavailableException : Exception
    {
        public CloudUnavailableException( string message): base(message)
        {}

        public CloudUnavailableException(string message, Exception innerException) : base(message, innerException)
        { } 
    }
}
