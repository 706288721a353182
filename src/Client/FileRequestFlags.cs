/*
 * Per-call options for FileRequest.Request, combinable with bitwise OR.
 */
using System;

namespace Patcher.Client
{
    [Flags]
    public enum FileRequestFlags
    {
        None = 0x0000,

        SkipVerification = 0x0001,

        AlwaysRetrieve = 0x0002,

        DontWriteTimestamp = 0x0004,
    }
}
