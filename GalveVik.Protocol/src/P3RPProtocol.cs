using System;
using System.Security.Cryptography;

namespace GalveVik.Protocol
{
    /// <summary>
    /// Wire-protocol constants for the GalveVik frame format.
    /// </summary>
    public static class P3RPProtocol
    {
        /// <summary>"P3RP" in wire byte order (0x50523350 read little-endian) — magic prefix on every frame.</summary>
        public const uint Magic = 0x50523350;
        /// <summary>
        /// Frame layout version 1. The tiled layout uses version 2 and rejects this one.
        /// </summary>
        public const uint Version = 1;
        public const int  HeaderSize = 24;          // Magic+Version+FrameID+W+H+PayloadSize
        /// <summary>
        /// Read checks this before allocating, so it bounds per-frame memory.
        /// </summary>
        public const int  MaxPayloadBytes = 50 * 1024 * 1024;  // 50 MB cap (sanity guard against corrupt frames)
    }
}
