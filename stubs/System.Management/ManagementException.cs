// Stand-in for: System.Management.ManagementException (System.Management package), thrown by this
// stand-in where WMI would report an error (a property or method that a class lacks, a query it
// cannot read).
using System;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }

        public ManagementException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
