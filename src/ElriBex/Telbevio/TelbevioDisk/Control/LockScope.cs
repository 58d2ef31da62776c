/*
 * Flag enum where Exclusive (0x03) also includes the Shared bit (0x01).
 */
using System;

namespace ElriBex.Telbevio.TelbevioDisk.Control
{
    [Serializable, Flags()]
    public enum LockScope
    {
        None = 0x00,
        Shared = 0x01,
        Exclusive = 0x03,
    }
}
