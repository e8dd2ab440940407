using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace CalraTro
{
    internal static class ReaderLogic
    {
        public const string PhoneAtr = "3B80800101";
        public const int GoogleWatchdogMinMs = 1500;
        public const int GoogleWatchdogMaxMs = 3000;

        private static readonly byte[] PcscStorageCardRid = { 0xA0, 0x00, 0x00, 0x03, 0x06 };

        public static readonly byte[] SelectOseApdu =
        {
            0x00, 0xA4, 0x04, 0x00, 0x0A,
            0x4F, 0x53, 0x45, 0x2E, 0x56, 0x41, 0x53, 0x2E, 0x30, 0x31,
            0x00
        };

        public static readonly byte[] GetUidApdu = { 0xFF, 0xCA, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Drops only space, '-' and ':' separators and upper-cases the rest. Other characters are
        /// kept and left for TryParseHex to reject.
        /// </summary>
        public static string NormalizeHex(string hex)
        {
            if (string.IsNullOrEmpty(hex))
            {
                return "";
            }

            StringBuilder builder = new StringBuilder(hex.Length);
            foreach (char ch in hex)
            {
                if (ch == ' ' || ch == '-' || ch == ':')
                {
                    continue;
                }

                builder.Append(char.ToUpperInvariant(ch));
            }

            return builder.ToString();
        }

        public static bool TryParseHex(string hex, out byte[] bytes)
        {
            bytes = Array.Empty<byte>();
            string normalized = NormalizeHex(hex);
            // Empty or odd-length input fails; on failure bytes is an empty array, never null.
            if (normalized.Length == 0 || normalized.Length % 2 != 0)
            {
                return false;
            }

            byte[] result = new byte[normalized.Length / 2];
            for (int index = 0; index < result.Length; index++)
            {
                if (!byte.TryParse(normalized.Substring(index * 2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out result[index]))
                {
                    return false;
                }
            }

            bytes = result;
            return true;
        }

        public static bool IsPhoneLike(string atr, string uid)
        {
            if (NormalizeHex(atr) == PhoneAtr)
            {
                return true;
            }

            string normalizedUid = NormalizeHex(uid);
            // Any 8-hex-digit UID starting 08 counts as phone-like, as does the fixed UID
            // 01020304.
            if (normalizedUid.Length == 8 && normalizedUid.StartsWith("08", StringComparison.Ordinal))
            {
                return true;
            }

            return normalizedUid == "01020304";
        }

        /// <summary>
        /// The phone ATR answering SELECT OSE with 6A81: a card behind a stale phone ATR, read by
        /// its UID.
        /// </summary>
        public static bool IsCardBehindPhoneAtr(string atr, string selectSw)
        {
            return NormalizeHex(atr) == PhoneAtr && NormalizeHex(selectSw) == "6A81";
        }

        /// <summary>
        /// Walks the ATR interface bytes to find where the historical bytes start. The low nibble
        /// of T0 gives the historical count, and each high nibble flags TA/TB/TC/TD; TD carries the
        /// next high nibble. Example: 3B 8F 80 01 … gives count 15 and TD1=80, which flags only
        /// TD2=01, so the historical bytes start at offset 4.
        /// </summary>
        public static bool TryGetHistoricalBytes(byte[] atr, out byte[] historical)
        {
            historical = Array.Empty<byte>();
            if (atr == null || atr.Length < 2 || (atr[0] != 0x3B && atr[0] != 0x3F))
            {
                return false;
            }

            // For PhoneAtr the count is 0, so such an ATR yields no historical bytes and is never
            // a storage card.
            int count = atr[1] & 0x0F;
            int interfaceFlags = atr[1] >> 4;
            int i = 2;
            while (true)
            {
                if ((interfaceFlags & 0x01) != 0) { i++; }
                if ((interfaceFlags & 0x02) != 0) { i++; }
                if ((interfaceFlags & 0x04) != 0) { i++; }
                if ((interfaceFlags & 0x08) == 0)
                {
                    break;
                }

                // A TD flag pointing past the end of the ATR means the ATR is truncated, so the
                // parse fails rather than reading out of range.
                if (i >= atr.Length)
                {
                    return false;
                }

                interfaceFlags = atr[i] >> 4;
                i++;
            }

            // Any trailing TCK byte is simply left after the copied range. Only the historical
            // bytes themselves must fit.
            if (i + count > atr.Length)
            {
                return false;
            }

            historical = new byte[count];
            Array.Copy(atr, i, historical, 0, count);
            return true;
        }

        public static bool IsStorageCardAtr(string atrHex)
        {
            if (!TryParseHex(atrHex, out byte[] atr))
            {
                return false;
            }

            if (!TryGetHistoricalBytes(atr, out byte[] historical))
            {
                return false;
            }

            // The storage-card RID may sit anywhere in the historical bytes.
            return IndexOf(historical, PcscStorageCardRid) >= 0;
        }

        private static int IndexOf(byte[] haystack, byte[] needle)
        {
            for (int i = 0; i + needle.Length <= haystack.Length; i++)
            {
                bool match = true;
                for (int j = 0; j < needle.Length; j++)
                {
                    if (haystack[i + j] != needle[j])
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Only spaces are stripped here, unlike NormalizeHex. The UID part is not checked to be
        /// hex.
        /// </summary>
        public static bool TryParseGetUidResponse(string apduResponse, out string uid)
        {
            uid = "";
            if (string.IsNullOrEmpty(apduResponse))
            {
                return false;
            }

            string normalized = apduResponse.Replace(" ", "").ToUpperInvariant();
            // At least six characters ensures one UID byte before the 9000 status word.
            if (normalized.Length < 6 || !normalized.EndsWith("9000", StringComparison.Ordinal))
            {
                return false;
            }

            uid = normalized.Substring(0, normalized.Length - 4);
            return true;
        }

        public static string ClassifyReaderSlot(string reader)
        {
            if (string.IsNullOrEmpty(reader))
            {
                return "UNKNOWN";
            }

            // PICC is tested before SAM and SE, so a name carrying both tags is PICC. The " PICC
            // 0" ending is matched separately because it has no trailing space. "CL Reader" only
            // counts when no other tag matched.
            if (reader.IndexOf(" PICC ", StringComparison.OrdinalIgnoreCase) >= 0 ||
                reader.EndsWith(" PICC 0", StringComparison.OrdinalIgnoreCase))
            {
                return "PICC";
            }

            if (reader.IndexOf(" SAM ", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "SAM";
            }

            if (reader.IndexOf(" SE ", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "SE";
            }

            if (reader.IndexOf("CL Reader", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "PICC";
            }

            return "UNKNOWN";
        }

        public static bool IsAcsFamilyReader(string reader)
        {
            if (string.IsNullOrEmpty(reader))
            {
                return false;
            }

            // Matching is case-sensitive. Any name containing PICC also qualifies.
            return reader.Contains("ACR") ||
                   reader.Contains("ACS") ||
                   reader.Contains("RalriVik") ||
                   reader.Contains("PICC");
        }

        /// <summary>
        /// Among the ACS-family readers, pick the one that owns the PICC
        /// (contactless) slot. Falls back to the first ACS-family reader when
        /// no slot is tagged PICC.
        /// </summary>
        public static string SelectPiccReader(IEnumerable<string> readers)
        {
            if (readers == null)
            {
                return null;
            }

            string fallback = null;
            // Readers are taken in enumeration order: the first PICC slot wins, else the first
            // ACS-family reader. Null when none qualifies.
            foreach (string reader in readers)
            {
                if (!IsAcsFamilyReader(reader))
                {
                    continue;
                }

                if (ClassifyReaderSlot(reader) == "PICC")
                {
                    return reader;
                }

                if (fallback == null)
                {
                    fallback = reader;
                }
            }

            return fallback;
        }

        public static string Sha256Hex(byte[] data)
        {
            using SHA256 sha = SHA256.Create();
            byte[] digest = sha.ComputeHash(data ?? Array.Empty<byte>());
            // Upper-case hex with no separators, 64 characters. Null data hashes as empty input.
            return BitConverter.ToString(digest).Replace("-", "");
        }

        /// <summary>
        /// Skipping is allowed only when the stored record matches the collector, the key version
        /// and the key hash (case-insensitive). Any mismatch or a missing record means the key is
        /// written again.
        /// </summary>
        public static bool ShouldSkipLtpkWrite(LtpkProvisioningRecord record, uint collectorId, uint ltpkVersion, string ltpkSha256, string currentReaderName, string currentUnitId = null)
        {
            if (record == null)
            {
                return false;
            }
            if (record.CollectorId != collectorId || record.LtpkVersion != ltpkVersion)
            {
                return false;
            }
            if (string.IsNullOrEmpty(record.LtpkSha256) || !string.Equals(record.LtpkSha256, ltpkSha256, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Prefer the reader unit identity when both the stored record
            // and the current reader give one.
            if (!string.IsNullOrEmpty(record.ReaderUnitId) && !string.IsNullOrEmpty(currentUnitId))
            {
                return string.Equals(record.ReaderUnitId, currentUnitId, StringComparison.OrdinalIgnoreCase);
            }

            // A record without a reader name matches any reader.
            if (string.IsNullOrEmpty(record.ReaderName))
            {
                return true;
            }

            // Reader names compare ordinally and case-sensitively, unlike the hash and unit id. A
            // null current name only matches a stored empty name, and that case has already
            // returned true above.
            return string.Equals(record.ReaderName, currentReaderName ?? "", StringComparison.Ordinal);
        }

        /// <summary>
        /// Derives a reader-unit identity (072F:PID:SERIAL) from USB
        /// device-instance IDs of the form USB\VID_072F&amp;PID_xxxx\SERIAL.
        /// Interface entries (&amp;MI_) and serials containing '&amp;' are
        /// skipped. Returns null when no candidate is found or when the
        /// candidates disagree.
        /// </summary>
        public static string ReaderUnitIdFromInstanceIds(IEnumerable<string> instanceIds)
        {
            if (instanceIds == null)
            {
                return null;
            }

            string found = null;
            foreach (string raw in instanceIds)
            {
                if (string.IsNullOrEmpty(raw))
                {
                    continue;
                }

                // Upper-casing makes matching case-insensitive, but the serial in the result is
                // upper-cased too.
                string[] parts = raw.Trim().ToUpperInvariant().Split('\\');
                if (parts.Length != 3 || parts[0] != "USB")
                {
                    continue;
                }

                string vidPid = parts[1];
                string serial = parts[2];
                if (!vidPid.StartsWith("VID_072F&PID_", StringComparison.Ordinal))
                {
                    continue;
                }

                if (vidPid.Contains("&MI_") ||
                    serial.Length == 0 ||
                    serial.IndexOf('&') >= 0)
                {
                    continue;
                }

                string pid = vidPid.Substring("VID_072F&PID_".Length);
                // Anything after the PID, such as a further &-field, is dropped.
                int extra = pid.IndexOf('&');
                if (extra >= 0)
                {
                    pid = pid.Substring(0, extra);
                }

                // Example: USB\VID_072F&PID_2200\AB12 gives 072F:2200:AB12. Repeats of the same
                // candidate are fine; two different ones yield null.
                string candidate = "072F:" + pid + ":" + serial;
                if (found != null && found != candidate)
                {
                    return null;
                }

                found = candidate;
            }

            return found;
        }

        /// <summary>
        /// The reader name to persist with the record: the current name when
        /// there is one, else the previous record's name, else null.
        /// </summary>
        public static string ReaderNameToPersist(string currentReaderName, LtpkProvisioningRecord previous)
        {
            // A whitespace-only current name counts as absent and does not overwrite the stored
            // name.
            if (!string.IsNullOrWhiteSpace(currentReaderName))
            {
                return currentReaderName;
            }

            return previous != null && !string.IsNullOrWhiteSpace(previous.ReaderName)
                ? previous.ReaderName
                : null;
        }

        public static string SerializeLtpkRecord(LtpkProvisioningRecord record)
        {
            return System.Text.Json.JsonSerializer.Serialize(record);
        }

        public static LtpkProvisioningRecord ParseLtpkRecord(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                LtpkProvisioningRecord record = System.Text.Json.JsonSerializer.Deserialize<LtpkProvisioningRecord>(
                    json,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (record == null)
                {
                    return null;
                }

                // Missing string fields become "" so callers need no null checks. Any parse error
                // gives null, the same as no record.
                record.ReaderName ??= "";
                record.LtpkSha256 ??= "";
                record.ReaderUnitId ??= "";
                return record;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The read deadline: the cycle deadline, extended to cover the
        /// transaction budget from card detection and to any later extended
        /// deadline.
        /// </summary>
        public static DateTime ComputeReadDeadline(
            DateTime cycleDeadlineUtc,
            DateTime cardDetectedUtc,
            int transactionBudgetMs,
            DateTime extendedUntilUtc = default)
        {
            DateTime deadline = cycleDeadlineUtc;
            // MinValue means no card was detected, so only the cycle and extended deadlines apply.
            // The default extendedUntilUtc never extends the deadline.
            if (cardDetectedUtc != DateTime.MinValue)
            {
                DateTime transactionEnd = cardDetectedUtc.AddMilliseconds(transactionBudgetMs);
                if (transactionEnd > deadline)
                {
                    deadline = transactionEnd;
                }
            }

            return extendedUntilUtc > deadline ? extendedUntilUtc : deadline;
        }

        /// <summary>
        /// The retry hint: time until the expected end of the transaction in
        /// field plus 100 ms, clamped to minMs..maxMs.
        /// </summary>
        public static int RetryAfterMs(DateTime expectedEndUtc, DateTime nowUtc, int minMs = 200, int maxMs = 5000)
        {
            if (expectedEndUtc == DateTime.MinValue)
            {
                return minMs;
            }

            // The added 100 ms makes the retry land just after the expected end. Example: end 1200
            // ms ahead gives 1300; already past gives minMs; 9 s ahead gives 5000. The fraction is
            // truncated.
            double ms = (expectedEndUtc - nowUtc).TotalMilliseconds + 100.0;
            if (ms < minMs)
            {
                return minMs;
            }

            if (ms > maxMs)
            {
                return maxMs;
            }

            return (int)ms;
        }

        /// <summary>
        /// Presence has conclusively changed: the slot emptied, the presence
        /// id changed, or the ATR differs.
        /// </summary>
        public static bool PresenceChanged(int presenceIdThen, string atrThen, bool presentNow, bool emptyNow, int presenceIdNow, string atrNow)
        {
            if (emptyNow)
            {
                return true;
            }

            if (!presentNow)
            {
                return false;
            }

            if (presenceIdNow != presenceIdThen)
            {
                return true;
            }

            return NormalizeHex(atrNow) != NormalizeHex(atrThen);
        }

        /// <summary>
        /// The card left the field: the slot is empty, or the presence id is
        /// not the one expected from the start state.
        /// </summary>
        public static bool IsRfDropout(bool presentAtStart, int presenceIdAtStart, bool presentNow, bool emptyNow, int presenceIdNow)
        {
            if (emptyNow)
            {
                return true;
            }

            // Neither present nor empty is inconclusive, so it is not called a dropout.
            if (!presentNow)
            {
                return false;
            }

            // A card absent at start bumps the presence id once on arrival. Example: start absent
            // with id 4, so 5 is expected, and 6 means a dropout.
            int expectedPresenceId = presentAtStart ? presenceIdAtStart : presenceIdAtStart + 1;
            return presenceIdNow != expectedPresenceId;
        }

        public static bool PhoneStayedInField(SlotState start, int startSeq, SlotState end, int endSeq)
        {
            if (start == SlotState.Unknown || end != SlotState.Present)
            {
                return false;
            }

            // Passes present = true and empty = false because end is already known to be Present.
            return !IsRfDropout(start == SlotState.Present, startSeq, true, false, endSeq);
        }

        /// <summary>
        /// What a field cycle on presence (seq, atr) did, seen once the field is back: the field
        /// still off, the same presence still there (NoEffect), the slot empty (Cleared), another
        /// presence (Replaced), or a slot that cannot be observed (Unknown).
        /// </summary>
        public static StaleCycleOutcome ClassifyStaleCycle(bool fieldOn, SlotState now, int seqNow, string atrNow, int seq, string atr)
        {
            if (!fieldOn)
            {
                return StaleCycleOutcome.FieldStillOff;
            }

            if (now == SlotState.Empty)
            {
                return StaleCycleOutcome.Cleared;
            }

            if (now != SlotState.Present)
            {
                return StaleCycleOutcome.Unknown;
            }

            return seqNow == seq && NormalizeHex(atrNow) == NormalizeHex(atr)
                ? StaleCycleOutcome.NoEffect
                : StaleCycleOutcome.Replaced;
        }

        /// <summary>
        /// The same card (ATR) was read within windowMs and, when both
        /// presence ids are known and the card is present, at the same
        /// presence.
        /// </summary>
        public static bool IsSameCardRecentlyRead(string lastAtr, DateTime lastReadUtc, int lastPresenceSeq, string atr, DateTime nowUtc, int windowMs, SlotState nowState, int nowPresenceSeq)
        {
            if (lastReadUtc == DateTime.MinValue || string.IsNullOrEmpty(atr))
            {
                return false;
            }

            if (NormalizeHex(lastAtr) != NormalizeHex(atr))
            {
                return false;
            }

            // A negative span (the clock went back) never counts as recent.
            double ms = (nowUtc - lastReadUtc).TotalMilliseconds;
            if (ms < 0 || ms >= windowMs)
            {
                return false;
            }

            if (nowState == SlotState.Empty)
            {
                return false;
            }

            // With Unknown state, or either sequence unknown (< 0), ATR and time alone decide.
            return nowState != SlotState.Present || lastPresenceSeq < 0 || nowPresenceSeq < 0 || nowPresenceSeq == lastPresenceSeq;
        }

        /// <summary>
        /// The slot state as one value: an unhealthy or unavailable probe is
        /// Unknown, a present card is Present, and Empty needs the probe to
        /// report it.
        /// </summary>
        public static SlotState SlotStateOf(bool healthy, bool unavailable, bool present, bool empty)
        {
            if (!healthy || unavailable)
            {
                return SlotState.Unknown;
            }

            // Not present and not reported empty stays Unknown; Empty is never inferred.
            return present ? SlotState.Present : (empty ? SlotState.Empty : SlotState.Unknown);
        }

        /// <summary>
        /// Auto polling may be rearmed only on a proven Empty slot.
        /// </summary>
        public static bool MayRearmAutoPolling(SlotState now)
        {
            return now == SlotState.Empty;
        }

        /// <summary>
        /// The storage-card Get UID fast path: a card present at start, not
        /// muted, with a storage-card ATR.
        /// </summary>
        public static bool TakesStorageFastPath(SlotState atStart, bool mute, string atr)
        {
            return atStart == SlotState.Present && !mute && IsStorageCardAtr(atr);
        }

        /// <summary>
        /// The Apple VAS call was aborted.
        /// </summary>
        public static bool IsAppleAborted(CSAppleVasAPI.CSAppleVas.ErrorCode code)
        {
            return code == CSAppleVasAPI.CSAppleVas.ErrorCode.VasAborted;
        }

        /// <summary>
        /// The Apple VAS call could not connect to the card: no card, or a card not connected.
        /// </summary>
        public static bool IsAppleCouldNotConnect(CSAppleVasAPI.CSAppleVas.ErrorCode code)
        {
            return code == CSAppleVasAPI.CSAppleVas.ErrorCode.VasNoCard ||
                   code == CSAppleVasAPI.CSAppleVas.ErrorCode.VasCardNotConnected;
        }

        /// <summary>
        /// The card stayed present with the same presence and ATR across a
        /// worker that reported a read failure, could not connect, left the
        /// presence gate unanswered, or hit its deadline without reaching
        /// the card. Never for a presence the stale guard knows.
        /// </summary>
        public static bool IsFailedConnectObservation(
            SlotState startState, int startSeq, string startAtr,
            SlotState endState, int endSeq, string endAtr,
            string errorCode, bool suppressedReadFailure,
            bool googleReachedCard, AppleOutcome apple, bool deadlineHit,
            bool gateUnanswered, bool knownStale)
        {
            // A known stale presence is not parked: reads go on through it.
            if (knownStale)
            {
                return false;
            }

            // Requires the same presence and ATR at both ends. The checks after that run in order:
            // an explicit read failure counts even if Google reached the card, and a Google
            // contact rules out the Apple and deadline cases.
            if (startState != SlotState.Present || endState != SlotState.Present)
            {
                return false;
            }

            if (startSeq != endSeq || NormalizeHex(startAtr) != NormalizeHex(endAtr))
            {
                return false;
            }

            if (errorCode == "card_read_failed" || suppressedReadFailure || gateUnanswered)
            {
                return true;
            }

            if (googleReachedCard)
            {
                return false;
            }

            if (apple == AppleOutcome.CouldNotConnect)
            {
                return true;
            }

            if (apple == AppleOutcome.ReachedCard)
            {
                return false;
            }

            return deadlineHit;
        }

        /// <summary>
        /// Arm the removal hold when a card was read and it is still present
        /// at the presence it was read at (or that presence is unknown).
        /// </summary>
        public static bool ShouldArmRemovalHold(bool cardRead, SlotState after, int afterSeq, int seqAtRead)
        {
            return cardRead && after == SlotState.Present &&
                   (seqAtRead < 0 || afterSeq == seqAtRead);
        }

        /// <summary>
        /// The item under the removal hold was read again: a real read (not user intervention)
        /// with the held payload.
        /// </summary>
        public static bool IsHeldItemReadAgain(bool isSuccess, bool isUserIntervention, string payload, string heldPayload)
        {
            return isSuccess && !isUserIntervention && !string.IsNullOrEmpty(payload) && payload == heldPayload;
        }

        /// <summary>
        /// A wallet error that carries a VAS decrypt or communication error.
        /// </summary>
        public static bool IsVasProtocolFailure(string errorCode, string errorMessage, out string protocolType)
        {
            protocolType = null;
            if (errorCode != "apple_error" && errorCode != "google_error")
            {
                return false;
            }

            string message = errorMessage ?? "";
            if (!message.Contains("VasDecryptError") && !message.Contains("VasCommunicationError"))
            {
                return false;
            }

            protocolType = errorCode == "apple_error" ? "apple" : "google";
            return true;
        }

        /// <summary>
        /// Results whose cleanup must be gentle: user intervention, or a
        /// Google VasInvalidParameter.
        /// </summary>
        public static bool IsGentleCleanupResult(bool isSuccess, bool isUserIntervention, string errorCode, string errorMessage, out string reason)
        {
            reason = "";
            if (isUserIntervention)
            {
                reason = "user_intervention (phone waiting for the member)";
                return true;
            }

            if (!isSuccess &&
                errorCode == "google_error" &&
                (errorMessage ?? "").Contains("VasInvalidParameter"))
            {
                reason = "Google VasInvalidParameter (handset rejected the Smart Tap request)";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Classifies a finished worker for cleanup.
        /// </summary>
        public static CleanupKind CleanupKindFor(bool isSuccess, bool isUserIntervention, string errorCode, string errorMessage, out string protocolType)
        {
            // The order matters: timeout is checked before the VAS protocol errors, and only the
            // rest fall to the gentle or other test. A successful read that needed user
            // intervention is Gentle.
            protocolType = null;
            if (isSuccess)
            {
                return isUserIntervention ? CleanupKind.Gentle : CleanupKind.Success;
            }

            if (errorCode == "timeout")
            {
                return CleanupKind.Timeout;
            }

            if (IsVasProtocolFailure(errorCode, errorMessage, out protocolType))
            {
                return CleanupKind.Protocol;
            }

            return IsGentleCleanupResult(isSuccess, isUserIntervention, errorCode, errorMessage, out _)
                ? CleanupKind.Gentle
                : CleanupKind.Other;
        }

        /// <summary>
        /// Late results worth accepting: successes, card read failures, and
        /// wallet errors that were not aborts.
        /// </summary>
        public static bool ShouldAcceptLateResult(bool isSuccess, string errorCode, string errorMessage)
        {
            if (isSuccess)
            {
                return true;
            }

            if (errorCode == "card_read_failed")
            {
                return true;
            }

            if (errorCode != "apple_error" && errorCode != "google_error")
            {
                return false;
            }

            // Wallet errors are accepted unless they report an abort. Other error codes are
            // dropped.
            return !(errorMessage ?? "").Contains("VasAborted");
        }

        /// <summary>
        /// How Google's attempt ended: not reached, read, decrypt error
        /// (VasDecryptError or VasNoError), or any other answer.
        /// </summary>
        public static GoogleOutcome GoogleOutcomeOf(bool googleReachedCard, string walletType, bool isRead, string errorCode, string errorMessage)
        {
            if (!googleReachedCard)
            {
                return GoogleOutcome.NotReached;
            }

            if (isRead && walletType == "google")
            {
                return GoogleOutcome.Read;
            }

            if (errorCode == "google_error")
            {
                string message = errorMessage ?? "";
                // Decrypt errors match anywhere in the message, but VasNoError must be the whole
                // message.
                if (message.Contains("VasDecryptError") || message == "VasNoError")
                {
                    return GoogleOutcome.DecryptError;
                }
            }

            return GoogleOutcome.OtherReached;
        }

        /// <summary>
        /// How long to wait for a stale read to drain: the lesser of the
        /// applicable wait and the remaining cycle budget less the margin,
        /// never negative.
        /// </summary>
        public static int StaleBarrierBudgetMs(bool staleReadRunning, DateTime nowUtc, DateTime cycleDeadlineUtc, int staleWaitMs, int getDataWaitMs, int marginMs)
        {
            // Past the deadline the remainder goes negative and the result is 0. Example: 800 ms
            // left, margin 100, stale wait 1000 gives 700.
            int remaining = (int)(cycleDeadlineUtc - nowUtc).TotalMilliseconds - marginMs;
            return Math.Max(0, Math.Min(staleReadRunning ? staleWaitMs : getDataWaitMs, remaining));
        }

        /// <summary>
        /// A stale read blocks while it is running and has not passed its
        /// give-up time.
        /// </summary>
        public static bool StaleReadStillBlocks(bool staleReadRunning, DateTime staleSinceUtc, DateTime nowUtc, int giveUpMs)
        {
            return staleReadRunning && (nowUtc - staleSinceUtc).TotalMilliseconds < giveUpMs;
        }

        /// <summary>
        /// Which wallet call is still running and must be torn down once the
        /// abort has lasted minAbortedMs; null when none.
        /// </summary>
        public static string VasToReplaceAfterBarrier(bool appleRunning, bool googleRunning, int abortedForMs, int minAbortedMs)
        {
            // Nothing is torn down until the abort has lasted minAbortedMs, even with calls still
            // running.
            if (abortedForMs < minAbortedMs)
            {
                return null;
            }

            return appleRunning
                ? (googleRunning ? "both" : "apple")
                : (googleRunning ? "google" : null);
        }

        /// <summary>
        /// Parses the Google watchdog setting: empty or unparseable gives the
        /// default, "off" or a non-positive number turns it off (0), anything
        /// else is clamped to GoogleWatchdogMinMs..GoogleWatchdogMaxMs.
        /// </summary>
        public static int ParseGoogleWatchdogMs(string raw, int defaultMs)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return defaultMs;
            }

            string value = raw.Trim();
            if (string.Equals(value, "off", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            // Only a plain integer is accepted, so "2000ms" falls back to the default.
            if (!int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int ms))
            {
                return defaultMs;
            }

            if (ms <= 0)
            {
                return 0;
            }

            // Example: 500 becomes 1500, 10000 becomes 3000, and -1 or 0 turns the watchdog off.
            return Math.Max(GoogleWatchdogMinMs, Math.Min(GoogleWatchdogMaxMs, ms));
        }

        /// <summary>
        /// The watchdog expired: watchdogMs have passed since the later of
        /// card detection and the Google call start. Always false while no
        /// card was detected or the watchdog is off.
        /// </summary>
        public static bool GoogleWatchdogExpired(DateTime googleStartUtc, DateTime cardDetectedUtc, DateTime nowUtc, int watchdogMs)
        {
            if (watchdogMs <= 0 || cardDetectedUtc == DateTime.MinValue)
            {
                return false;
            }

            // Timing runs from the later start, so a card detected after the call began still gets
            // the full watchdog.
            DateTime reference = cardDetectedUtc > googleStartUtc ? cardDetectedUtc : googleStartUtc;
            return (nowUtc - reference).TotalMilliseconds >= watchdogMs;
        }

        /// <summary>
        /// What to do after a stalled Google call:
        ///   AlreadyRetried   — one retry per pass, never more
        ///   Cancelled        — the call was cancelled
        ///   PhoneLifted      — the slot is empty
        ///   PresenceUnknown  — the state can't tell whether it is the same phone
        ///   NewPresence      — a different presence id or ATR
        ///   RetrySamePhone   — presence unchanged: retry
        /// </summary>
        public static GoogleStallVerdict DecideGoogleStall(
            bool alreadyRetried, bool cancelled,
            int seqAtStall, string atrAtStall,
            SlotState now, int seqNow, string atrNow)
        {
            // The checks run in order, so an earlier verdict wins. A retried pass reports
            // AlreadyRetried even if the phone was lifted.
            if (alreadyRetried)
            {
                return GoogleStallVerdict.AlreadyRetried;
            }

            if (cancelled)
            {
                return GoogleStallVerdict.Cancelled;
            }

            if (now == SlotState.Empty)
            {
                return GoogleStallVerdict.PhoneLifted;
            }

            if (now != SlotState.Present || seqAtStall < 0 || seqNow < 0)
            {
                return GoogleStallVerdict.PresenceUnknown;
            }

            return seqNow != seqAtStall ||
                   ReaderLogic.NormalizeHex(atrNow) != ReaderLogic.NormalizeHex(atrAtStall)
                ? GoogleStallVerdict.NewPresence
                : GoogleStallVerdict.RetrySamePhone;
        }

        /// <summary>
        /// Switch the field off after a Google stall only for the same phone, and only once
        /// cooldownMs have passed since the last re-activation.
        /// </summary>
        public static bool ShouldReactivateAfterGoogleStall(GoogleStallVerdict verdict, DateTime lastUtc, DateTime nowUtc, int cooldownMs)
        {
            // MinValue (never) is always past the cooldown; a clock that went back is not.
            return verdict == GoogleStallVerdict.RetrySamePhone &&
                   (nowUtc - lastUtc).TotalMilliseconds >= cooldownMs;
        }

        /// <summary>
        /// The retried Google call's deadline: retry start plus watchdog and
        /// handling time, capped at card detection (or the retry start when
        /// unknown) plus the transaction budget and maxExtraMs.
        /// </summary>
        public static DateTime GoogleRetryDeadline(DateTime retryStartUtc, int watchdogMs, int handlingMs, DateTime cardDetectedUtc, int transactionBudgetMs, int maxExtraMs)
        {
            // Example: watchdog 2000 and handling 500 give retry start + 2500. With detection 3000
            // ms before the retry, budget 4000 and extra 500, the ceiling is retry start + 1500,
            // so that is returned.
            DateTime retryBound = retryStartUtc.AddMilliseconds(watchdogMs + handlingMs);
            DateTime transactionStart = cardDetectedUtc == DateTime.MinValue ? retryStartUtc : cardDetectedUtc;
            DateTime ceiling = transactionStart.AddMilliseconds(transactionBudgetMs + maxExtraMs);
            return retryBound < ceiling ? retryBound : ceiling;
        }

        /// <summary>
        /// Reads the application label (tag 50) from an OSE answer (tag 6F).
        /// Null when the answer carries no label or is malformed.
        /// </summary>
        public static string OseWalletLabel(string oseHex)
        {
            if (!TryParseHex(oseHex, out byte[] ose) || ose.Length < 2 || ose[0] != 0x6F)
            {
                return null;
            }

            int cursor = 1;
            if (!TryReadBerLength(ose, ref cursor, out int oseSeqLength))
            {
                return null;
            }

            // The outer length is clamped to the buffer, so a declared length that overruns the
            // answer does not fail outright. Each inner value is still bounds-checked below.
            int outerEnd = Math.Min(ose.Length, cursor + oseSeqLength);
            while (cursor < outerEnd)
            {
                int tag = ose[cursor++];
                // Low five bits all set marks a two-byte tag. It is folded into one int, so it can
                // never equal 0x50.
                if ((tag & 0x1F) == 0x1F)
                {
                    if (cursor >= outerEnd)
                    {
                        return null;
                    }

                    tag = (tag << 8) | ose[cursor++];
                }

                if (!TryReadBerLength(ose, ref cursor, out int valueLength))
                {
                    return null;
                }

                if (cursor + valueLength > ose.Length)
                {
                    return null;
                }

                if (tag == 0x50)
                {
                    return Encoding.ASCII.GetString(ose, cursor, valueLength);
                }

                cursor += valueLength;
            }

            return null;
        }

        /// <summary>
        /// True when the OSE answer's label is AndroidPay.
        /// </summary>
        public static bool IsAndroidPayOse(string oseHex)
        {
            return string.Equals(OseWalletLabel(oseHex), "AndroidPay", StringComparison.Ordinal);
        }

        /// <summary>
        /// The data of an escape response that starts with 0xE1, with its
        /// length at offset 4; null when the response doesn't fit.
        /// </summary>
        public static byte[] EscapeResultData(byte[] response)
        {
            if (response == null || response.Length < 5 || response[0] != 0xE1)
            {
                return null;
            }

            // The length is a single byte, so the data is at most 255 bytes. Bytes after 5 + n are
            // ignored.
            int n = response[4];
            if (response.Length < 5 + n)
            {
                return null;
            }

            byte[] data = new byte[n];
            Array.Copy(response, 5, data, 0, n);
            return data;
        }

        /// <summary>
        /// True for the return codes that mark the reader context as stale.
        /// </summary>
        public static bool GateContextIsStale(int rc)
        {
            return rc switch
            {
                PcscInterop.SCARD_E_INVALID_HANDLE or
                PcscInterop.SCARD_E_UNKNOWN_READER or
                PcscInterop.SCARD_E_READER_UNAVAILABLE or
                PcscInterop.SCARD_E_NO_SERVICE or
                PcscInterop.SCARD_E_SERVICE_STOPPED or
                PcscInterop.SCARD_E_NO_READERS_AVAILABLE =>
                    true,
                _ => false,
            };
        }

        /// <summary>
        /// The tried card is still present at the same presence.
        /// </summary>
        public static bool GateItemStillThere(bool healthy, bool present, bool empty, int presenceSeq, int triedSeq)
        {
            // The card must be reported present, not empty, and at the presence that was tried.
            return healthy && present && !empty && presenceSeq == triedSeq;
        }

        /// <summary>
        /// The failure a stale presence shows: the tried item is still reported, the connect
        /// succeeded, and SELECT OSE failed with a code that is not the context's.
        /// </summary>
        public static bool IsStaleSignature(bool stillThere, bool connectFailed, int rc)
        {
            // rc 0 without an answer means no connect was made (no reader name).
            return stillThere && !connectFailed && rc != 0 && !GateContextIsStale(rc);
        }

        /// <summary>
        /// Status words that mean the Apple command was rejected.
        /// </summary>
        public static bool AppleRejectedCommand(string sw)
        {
            return sw is "6700" or "6A80" or "6B00" or "6340" or "6D00";
        }

        /// <summary>
        /// The polling option to restore: the current one with polling on,
        /// or 0x8B when the current one is zero.
        /// </summary>
        public static byte PollingOptionToRestore(byte current)
        {
            // Sets the polling bit (bit 0) on the current option. Example: 0x8A gives 0x8B. A zero
            // option is replaced by 0x8B outright.
            return current != 0 ? (byte)(current | 0x01) : (byte)0x8B;
        }

        /// <summary>
        /// Judges the PICC polling option and type bytes: Unknown when either
        /// is missing, PollingOff when option bit0 is clear, NoEcp when type
        /// bit7 is clear, else Ok.
        /// </summary>
        public static PollingVerdict JudgePolling(byte[] option, byte[] type)
        {
            if (option == null || option.Length < 1 || type == null || type.Length < 1)
            {
                return PollingVerdict.Unknown;
            }

            // Polling off is reported before the type byte is looked at.
            if ((option[0] & 0x01) == 0)
            {
                return PollingVerdict.PollingOff;
            }

            return (type[0] & 0x80) == 0 ? PollingVerdict.NoEcp : PollingVerdict.Ok;
        }

        /// <summary>
        /// Classifies an OSE answer: anything without status 9000 and a
        /// payload is not a wallet; otherwise the label decides.
        /// </summary>
        public static OseAnswer ClassifyOseAnswer(byte[] response, out string oseHex)
        {
            oseHex = "";
            if (response == null || response.Length < 2)
            {
                return OseAnswer.NotAWallet;
            }

            int len = response.Length;
            // A bare 9000 (len == 2) has no payload, so it is not treated as a wallet. The hex
            // passed on still ends in 9000; the label parse stops at the 6F length, so the status
            // word is not read as a tag.
            if (response[len - 2] != 0x90 || response[len - 1] != 0x00 || len == 2)
            {
                return OseAnswer.NotAWallet;
            }

            oseHex = BitConverter.ToString(response).Replace("-", "");
            // Labels compare exactly and case-sensitively; any other or missing label counts as
            // some other wallet.
            return OseWalletLabel(oseHex) switch
            {
                "ApplePay" => OseAnswer.Apple,
                "AndroidPay" => OseAnswer.Google,
                _ => OseAnswer.OtherWallet,
            };
        }

        /// <summary>
        /// Short form is 0x00..0x7F. Long form accepts one or two length bytes only, so the largest
        /// length is 65535. Example: 81 85 gives 133, and 82 01 00 gives 256. Advances i past the
        /// length bytes.
        /// </summary>
        private static bool TryReadBerLength(byte[] b, ref int i, out int length)
        {
            length = 0;
            if (i >= b.Length)
            {
                return false;
            }

            int first = b[i++];
            if (first < 0x80)
            {
                length = first;
                return true;
            }

            int byteCount = first & 0x7F;
            if (byteCount == 0 || byteCount > 2 || i + byteCount > b.Length)
            {
                return false;
            }

            for (int n = 0; n < byteCount; n++)
            {
                length = (length << 8) | b[i++];
            }

            return true;
        }

        /// <summary>
        /// Splits an informational version of the form
        /// `&lt;version&gt;+&lt;gitSha&gt;` into its two bare parts.
        /// </summary>
        public static void ParseInformationalVersion(string informational, out string version, out string gitSha)
        {
            version = "0.0.0";
            gitSha = "unknown";
            if (string.IsNullOrWhiteSpace(informational))
            {
                return;
            }

            // Example: "1.2.3+abc" gives 1.2.3 and abc, and "+abc" gives 0.0.0 and abc. A blank
            // part keeps its default.
            int plus = informational.IndexOf('+');
            if (plus < 0)
            {
                version = informational.Trim();
                return;
            }

            version = informational.Substring(0, plus).Trim();
            string sha = informational.Substring(plus + 1).Trim();
            if (sha.Length > 0)
            {
                gitSha = sha;
            }

            if (version.Length == 0)
            {
                version = "0.0.0";
            }
        }

        /// <summary>
        /// ISO 8601 UTC with milliseconds; null for DateTime.MinValue.
        /// </summary>
        public static string IsoUtcOrNull(DateTime utc)
        {
            if (utc == DateTime.MinValue)
            {
                return null;
            }

            // A Local or Unspecified time is converted as local time before formatting.
            return utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
        }

        public enum OseAnswer
        {
            Apple,
            Google,
            OtherWallet,
            NotAWallet,
        }

        public enum PollingVerdict
        {
            Ok,
            PollingOff,
            NoEcp,
            Unknown,
        }
    }

    /// <summary>
    /// Parks a card after Threshold consecutive failures at one presence id and ATR, but only once
    /// that presence has been in the field for MinDwellMs. ObserveFailure returns true once per
    /// parked presence; later failures at the same presence return false.
    /// </summary>
    internal sealed class ParkedDetector
    {
        public const int Threshold = 3;
        public const int MinDwellMs = 10000;

        private int _streak;
        private int _streakPresenceId;
        private string _streakAtr = "";

        public bool Parked { get; private set; }
        public int PresenceId { get; private set; }
        public string Atr { get; private set; } = "";
        public DateTime SinceUtc { get; private set; } = DateTime.MinValue;
        public int Streak { get { return _streak; } }

        public bool ObserveFailure(int presenceId, string atr, DateTime nowUtc, DateTime presenceSinceUtc)
        {
            string a = ReaderLogic.NormalizeHex(atr);
            if (Parked && presenceId == PresenceId && a == Atr)
            {
                return false;
            }

            // The streak keeps growing past Threshold while the dwell is too short. The first
            // failure after 10 s at that presence then parks at once.
            if (_streak > 0 && presenceId == _streakPresenceId && a == _streakAtr)
            {
                _streak++;
            }
            else
            {
                // A different presence or ATR releases any earlier park and starts a new streak of
                // one.
                Parked = false;
                _streak = 1;
                _streakPresenceId = presenceId;
                _streakAtr = a;
            }

            if (_streak < Threshold)
            {
                return false;
            }

            // An unknown presence start (MinValue) never parks.
            if (presenceSinceUtc == DateTime.MinValue || (nowUtc - presenceSinceUtc).TotalMilliseconds < MinDwellMs)
            {
                return false;
            }

            Parked = true;
            PresenceId = presenceId;
            Atr = a;
            SinceUtc = nowUtc;
            return true;
        }

        public void ObserveHealthy()
        {
            Clear();
        }

        public void Clear()
        {
            _streak = 0;
            _streakPresenceId = 0;
            _streakAtr = "";
            Parked = false;
            PresenceId = 0;
            Atr = "";
            SinceUtc = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Remembers the card (presence id and ATR) behind an Android Pay OSE
    /// answer.
    /// </summary>
    internal sealed class AndroidPresenceMemory
    {
        private readonly object _lock = new object();
        private int _presenceId = -1;
        private string _atr = "";

        public bool Armed
        {
            // A negative presence id is the unset marker.
            get { lock (_lock) { return _presenceId >= 0; } }
        }

        public bool Remember(string oseHex, int presenceId, string atr)
        {
            if (presenceId < 0 || string.IsNullOrEmpty(atr) || !ReaderLogic.IsAndroidPayOse(oseHex))
            {
                return false;
            }

            string key = ReaderLogic.NormalizeHex(atr);
            // Storage-card ATRs are never remembered, even with an AndroidPay label.
            if (ReaderLogic.IsStorageCardAtr(key))
            {
                return false;
            }

            lock (_lock)
            {
                _presenceId = presenceId;
                _atr = key;
            }

            return true;
        }

        public bool Matches(SlotState now, int presenceId, string atr)
        {
            if (now != SlotState.Present)
            {
                // Only a proven Present slot can match. Unknown or Empty never does.
                return false;
            }

            string key = ReaderLogic.NormalizeHex(atr);
            lock (_lock)
            {
                return _presenceId >= 0 && presenceId == _presenceId && key == _atr;
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _presenceId = -1;
                _atr = "";
            }
        }
    }

    internal enum SlotState
    {
        Unknown,
        Empty,
        Present,
    }

    /// <summary>
    /// One-shot self-heal: after Threshold consecutive Google decrypt errors
    /// with the phone staying in the field, a provision write is due, once.
    /// </summary>
    internal sealed class LtpkSelfHeal
    {
        public const int Threshold = 3;

        public bool Armed { get; private set; }
        public bool Used { get; private set; }
        public int Streak { get; private set; }

        /// <summary>
        /// Once Used, arming leaves Armed false; the streak is still reset.
        /// </summary>
        public void Arm()
        {
            Armed = !Used;
            Streak = 0;
        }

        public void Disarm()
        {
            Armed = false;
            Streak = 0;
        }

        /// <summary>
        /// Feed one Google outcome; returns true exactly once, when Threshold
        /// consecutive decrypt errors with the phone in the field have
        /// accumulated since arming.
        /// </summary>
        public bool Observe(GoogleOutcome outcome, bool phoneStayedInField)
        {
            if (!Armed)
            {
                return false;
            }

            // A clean read proves the key works.
            if (outcome == GoogleOutcome.Read)
            {
                Disarm();
                return false;
            }

            // Any other answer breaks the run of decrypt errors.
            if (outcome == GoogleOutcome.OtherReached)
            {
                Streak = 0;
                return false;
            }

            // Google never reached the card: hold the streak.
            if (outcome == GoogleOutcome.NotReached)
            {
                return false;
            }

            // A decrypt error from a phone that left the field neither counts nor resets the
            // streak.
            if (!phoneStayedInField)
            {
                return false;
            }

            Streak++;
            if (Streak < Threshold)
            {
                return false;
            }

            Armed = false;
            Used = true;
            return true;
        }
    }

    internal sealed class LtpkRewrite
    {
        public const int MaxAttempts = 3;

        private bool _attemptSinceReview;

        public bool Pending { get; private set; }
        public bool GaveUp { get; private set; }
        public bool Written { get; private set; }
        public int Attempts { get; private set; }

        /// <summary>
        /// Without a pending rewrite there is no attempt budget. While pending, at most MaxAttempts
        /// writes are allowed, and none after giving up.
        /// </summary>
        public bool MayWrite
        {
            get { return !GaveUp && (!Pending || Attempts < MaxAttempts); }
        }

        public void Begin()
        {
            Pending = true;
            GaveUp = false;
            Attempts = 0;
            _attemptSinceReview = false;
        }

        /// <summary>
        /// Attempts outside a pending rewrite are ignored, so they neither count nor flag a review.
        /// </summary>
        public void NoteAttempt()
        {
            if (!Pending)
            {
                return;
            }

            Attempts++;
            _attemptSinceReview = true;
        }

        /// <summary>
        /// Reads and clears the flag, so each attempt is reported to one review only.
        /// </summary>
        public bool TakeAttemptSinceReview()
        {
            bool attempted = _attemptSinceReview;
            _attemptSinceReview = false;
            return attempted;
        }

        public void Succeeded()
        {
            Pending = false;
            Written = true;
            _attemptSinceReview = false;
        }

        /// <summary>
        /// Returns true only on the call that gives up, which needs MaxAttempts attempts. Earlier
        /// failures return false and leave the rewrite pending.
        /// </summary>
        public bool Failed()
        {
            if (!Pending || Attempts < MaxAttempts)
            {
                return false;
            }

            Pending = false;
            GaveUp = true;
            return true;
        }

        /// <summary>
        /// Ends the rewrite without marking it written or given up. Attempts and Written are kept
        /// as they are.
        /// </summary>
        public void HandOver()
        {
            Pending = false;
            GaveUp = false;
            _attemptSinceReview = false;
        }
    }

    internal enum AppleOutcome
    {
        NotRun, // this wallet produced nothing this pass
        Aborted,
        CouldNotConnect,
        ReachedCard,
    }

    internal enum CleanupKind
    {
        Success,
        Gentle,
        Protocol,
        Timeout,
        Other,
    }

    internal enum GoogleOutcome
    {
        NotReached,
        Read,
        DecryptError,
        OtherReached,
    }

    internal enum GoogleStallVerdict
    {
        RetrySamePhone,
        AlreadyRetried,
        Cancelled,
        PhoneLifted,
        NewPresence,
        PresenceUnknown,
    }

    internal enum StaleTrigger
    {
        Unanswered,
        CardBehindPhoneAtr,
    }

    internal enum StaleCycleVerdict
    {
        Cycle,
        StaleMarked,
        PresenceUnknown,
        FieldBusy,
        TooSoon,
        MinuteBudget,
        AlreadyCycled,
        EpisodeCap,
    }

    internal enum StaleCycleOutcome
    {
        NoEffect,
        Cleared,
        Replaced,
        FieldStillOff,
        Unknown,
    }

    /// <summary>
    /// Decides when a presence that PC/SC keeps reporting although nothing answers may get a field
    /// cycle (at most one attempt per 5 s, 4 a minute, 2 an episode, one per presence), and
    /// remembers the one presence a cycle did not clear (NoEffect) as stale until it ends.
    /// </summary>
    internal sealed class StalePresenceGuard
    {
        private const int MinGapMs = 5000;
        private const int MaxPerMinute = 4;
        private const int EpisodeWindowMs = 3000;
        private const int MaxPerEpisode = 2;
        private const int MinuteMs = 60000;

        private readonly object _lock = new object();
        private readonly List<DateTime> _attempts = new List<DateTime>();
        private readonly List<DateTime> _stalePolls = new List<DateTime>();
        private DateTime _lastAttemptUtc = DateTime.MinValue;
        private DateTime _lastAnswerUtc = DateTime.MinValue;
        private DateTime _fieldOnUtc = DateTime.MinValue;
        private DateTime _prevFieldOnUtc = DateTime.MinValue;
        private int _episode;
        private int _cycledSeq = -1;
        private string _cycledAtr = "";
        private int _staleSeq = -1;
        private string _staleAtr = "";
        private DateTime _staleSinceUtc = DateTime.MinValue;
        private DateTime _summaryUtc = DateTime.MinValue;
        private int _pollsSinceSummary;
        private int _loggedSeq = -1;
        private int _loggedVerdicts;

        public int Episode
        {
            get { lock (_lock) { return _episode; } }
        }

        public bool IsStale(int seq, string atr)
        {
            string a = ReaderLogic.NormalizeHex(atr);
            lock (_lock)
            {
                return _staleSeq >= 0 && seq == _staleSeq && a == _staleAtr;
            }
        }

        public void NoteAnswer(DateTime nowUtc)
        {
            lock (_lock)
            {
                _lastAnswerUtc = nowUtc;
            }
        }

        public void NoteFieldOn(DateTime fieldOnUtc)
        {
            lock (_lock)
            {
                _prevFieldOnUtc = _fieldOnUtc;
                _fieldOnUtc = fieldOnUtc;
            }
        }

        public StaleCycleVerdict Decide(StaleTrigger trigger, int seq, string atr, DateTime cardArrivalUtc, DateTime nowUtc, bool fieldOffPending)
        {
            string a = ReaderLogic.NormalizeHex(atr);
            if (seq < 0 || a.Length == 0)
            {
                return StaleCycleVerdict.PresenceUnknown;
            }

            if (fieldOffPending)
            {
                return StaleCycleVerdict.FieldBusy;
            }

            lock (_lock)
            {
                if (_staleSeq >= 0 && seq == _staleSeq && a == _staleAtr)
                {
                    return StaleCycleVerdict.StaleMarked;
                }

                if (seq == _cycledSeq && a == _cycledAtr)
                {
                    return StaleCycleVerdict.AlreadyCycled;
                }

                if (InEpisode(cardArrivalUtc) && _episode >= MaxPerEpisode)
                {
                    return StaleCycleVerdict.EpisodeCap;
                }

                // A clock that went back counts as too soon.
                if (_lastAttemptUtc != DateTime.MinValue && (nowUtc - _lastAttemptUtc).TotalMilliseconds < MinGapMs)
                {
                    return StaleCycleVerdict.TooSoon;
                }

                return CountInMinute(_attempts, nowUtc) >= MaxPerMinute
                    ? StaleCycleVerdict.MinuteBudget
                    : StaleCycleVerdict.Cycle;
            }
        }

        /// <summary>
        /// Counts one unanswered poll of the stale presence. True once a minute, when a summary
        /// line is due; the count since the last summary restarts then.
        /// </summary>
        public bool NoteStalePoll(DateTime nowUtc, out int pollsInMinute, out double secondsSinceCycle)
        {
            lock (_lock)
            {
                pollsInMinute = 0;
                secondsSinceCycle = 0;
                if (_staleSeq < 0)
                {
                    return false;
                }

                _stalePolls.Add(nowUtc);
                _pollsSinceSummary++;
                pollsInMinute = CountInMinute(_stalePolls, nowUtc);
                secondsSinceCycle = (nowUtc - _staleSinceUtc).TotalSeconds;
                if ((nowUtc - _summaryUtc).TotalMilliseconds < MinuteMs)
                {
                    return false;
                }

                _summaryUtc = nowUtc;
                _pollsSinceSummary = 0;
                return true;
            }
        }

        public bool TakeLogOnce(int seq, StaleCycleVerdict verdict)
        {
            lock (_lock)
            {
                // Only the latest presence is remembered; presence ids only grow.
                if (seq != _loggedSeq)
                {
                    _loggedSeq = seq;
                    _loggedVerdicts = 0;
                }

                int bit = 1 << (int)verdict;
                if ((_loggedVerdicts & bit) != 0)
                {
                    return false;
                }

                _loggedVerdicts |= bit;
                return true;
            }
        }

        public double LastAttemptAgeSeconds(DateTime nowUtc)
        {
            lock (_lock)
            {
                return (nowUtc - _lastAttemptUtc).TotalSeconds;
            }
        }

        /// <summary>
        /// Records an attempt, also one whose field never went off (offUtc is then the time the
        /// cycle began): for the 5 s rule, the minute tally, the episode and the presence's mark.
        /// </summary>
        public void NoteAttempt(StaleTrigger trigger, int seq, string atr, DateTime cardArrivalUtc, DateTime offUtc, bool fieldWentOff)
        {
            string a = ReaderLogic.NormalizeHex(atr);
            lock (_lock)
            {
                _episode = InEpisode(cardArrivalUtc) ? _episode + 1 : 1;
                _attempts.Add(offUtc);
                _lastAttemptUtc = offUtc;
                _cycledSeq = seq;
                _cycledAtr = a;
            }
        }

        public int AttemptsInLastMinute(DateTime nowUtc)
        {
            lock (_lock)
            {
                return CountInMinute(_attempts, nowUtc);
            }
        }

        /// <summary>
        /// A cycle with no effect marks its presence as the stale one; other outcomes mark nothing.
        /// </summary>
        public void NoteOutcome(int seq, string atr, StaleCycleOutcome outcome, DateTime nowUtc)
        {
            if (outcome != StaleCycleOutcome.NoEffect)
            {
                return;
            }

            string a = ReaderLogic.NormalizeHex(atr);
            lock (_lock)
            {
                _staleSeq = seq;
                _staleAtr = a;
                _staleSinceUtc = nowUtc;
                // The first summary is due a minute after the mark, which is logged on its own.
                _summaryUtc = nowUtc;
                _pollsSinceSummary = 0;
                _stalePolls.Clear();
            }
        }

        public bool AnsweredSince(DateTime utc)
        {
            lock (_lock)
            {
                return _lastAnswerUtc != DateTime.MinValue && _lastAnswerUtc >= utc;
            }
        }

        /// <summary>
        /// The stale presence ended (slot empty, or another presence; Unknown is no end): clears
        /// it and gives what it was, how long it was known and its polls since the last summary.
        /// </summary>
        public bool TakeEnded(SlotState now, int seqNow, string atrNow, DateTime nowUtc, out int staleSeq, out string staleAtr, out double ageSeconds, out int unanswered)
        {
            string a = ReaderLogic.NormalizeHex(atrNow);
            lock (_lock)
            {
                staleSeq = _staleSeq;
                staleAtr = _staleAtr;
                ageSeconds = (nowUtc - _staleSinceUtc).TotalSeconds;
                unanswered = _pollsSinceSummary;
                bool ended = _staleSeq >= 0 &&
                             (now == SlotState.Empty || (now == SlotState.Present && (seqNow != _staleSeq || a != _staleAtr)));
                if (!ended)
                {
                    return false;
                }

                _staleSeq = -1;
                _staleAtr = "";
                _staleSinceUtc = DateTime.MinValue;
                _pollsSinceSummary = 0;
                _stalePolls.Clear();
                return true;
            }
        }

        // The presence arrived within 3 s of the field-on before it, with nothing answered since.
        // The previous field-on counts when this cycle's field-on was noted first.
        private bool InEpisode(DateTime cardArrivalUtc)
        {
            DateTime fieldOn = _fieldOnUtc <= cardArrivalUtc ? _fieldOnUtc : _prevFieldOnUtc;
            if (cardArrivalUtc == DateTime.MinValue || fieldOn == DateTime.MinValue || fieldOn > cardArrivalUtc)
            {
                return false;
            }

            return (cardArrivalUtc - fieldOn).TotalMilliseconds <= EpisodeWindowMs && _lastAnswerUtc < fieldOn;
        }

        private static int CountInMinute(List<DateTime> times, DateTime nowUtc)
        {
            times.RemoveAll(t => (nowUtc - t).TotalMilliseconds >= MinuteMs);
            return times.Count;
        }
    }
}
