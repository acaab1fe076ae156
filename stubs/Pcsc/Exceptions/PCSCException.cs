// Stands in for pcsc-sharp's PCSC.Exceptions.PCSCException: what the stand-in reader throws.
using System;

namespace PCSC.Exceptions
{
    public class PCSCException : Exception
    {
        public PCSCException(string message) : base(message)
        {
        }
    }
}
