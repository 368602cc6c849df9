// Stand-in for the programmer's framework (AlgoFoundation, ViperExceptions): error codes and the driver exception.
using System;

namespace AlgoFoundation
{
    public enum ErrorCodes
    {
        FpgaExecutionError,
        Pic24InvalidResponse,
        ReadFailed,
        VerifyFailed,
        EraseFailed,
        ReadFuseFailed
    }
}

namespace ViperExceptions
{
    public class ViperException : Exception
    {
        public AlgoFoundation.ErrorCodes ErrorCode { get; }

        public ViperException(AlgoFoundation.ErrorCodes errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}
