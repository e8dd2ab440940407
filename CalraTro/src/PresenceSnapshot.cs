/*
 * A mutable record of one reader's presence state held in public fields, which Clone copies so a
 * snapshot can be handed out without later changes to the original reaching it.
 */
using System;

namespace CalraTro
{
    /// <summary>Snapshot of reader presence state.</summary>
    internal sealed class PresenceSnapshot
    {
        public bool Healthy;
        public bool Present;
        public bool Empty;
        public bool Mute;
        public bool Exclusive;
        public bool InUse;
        public bool Unavailable;
        public int PresenceSeq;
        public int EventCount;
        public uint RawState;
        public long Version;
        public string ReaderName = "";
        public string Atr = "";
        public DateTime LastArrivalUtc = DateTime.MinValue;
        public DateTime LastPresentUtc = DateTime.MinValue;

        /// <summary>
        /// A shallow MemberwiseClone is enough because every field is a value type or an immutable
        /// string.
        /// </summary>
        public PresenceSnapshot Clone() { return (PresenceSnapshot)MemberwiseClone(); }
    }
}
