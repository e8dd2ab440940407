/*
 * Reads the identity of whatever is on the NFC reader and plays reader feedback. ReadPhysicalCard
 * gets a UID with GET UID over a shared connection, or with the legacy escape-then-GET-UID
 * sequence. It records the read in the cycle and in static last-read fields, and it turns some
 * failures into "no_card" when the same card, or an unreadable card already reported, is still on
 * the reader. TryReadAppleVas loads keys and pass ids into the Apple VAS instance, runs GetVasData
 * on a background task and waits on a shared event that AppleVasCallback sets; a per-call token
 * drops late callbacks from earlier calls. Feedback comes either from
 * PlayPendingFeedbackSynchronous, which takes a queued type under a lock and sends FeedbackSteps
 * over a PC/SC handle from OpenFeedbackConnection, or from the ExecuteFeedback*Direct methods over
 * the feedback VAS instance, which step aside when _feedbackCounter has moved on. The
 * _legacyTiming flag switches several of these paths to simpler fixed waits and sequences.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GoogleVasAPI;
using CSAppleVasAPI;

namespace CalraTro
{
    partial class Program
    {
        /// <summary>
        /// Returns Success with an anonymous object that carries the UID in both data and uid, or
        /// an error result. A non-null preReadUid skips the reader entirely. isPhoneFromUidOnly
        /// blanks the ATR both for the phone check and in the returned object. cycle may be null,
        /// and its timing fields are then left alone.
        /// </summary>
        private static ReadPassInternalResult ReadPhysicalCard(string atr, ReadCycle cycle, string preReadUid = null, bool isPhoneFromUidOnly = false)
        {
            // Local time is used here only for the UidMs duration; the stored timestamps below use
            // UtcNow.
            var clock = DateTime.Now;
            string uid;
            if (preReadUid != null)
            {
                // The caller already read the UID for this tap.
                uid = preReadUid;
            }
            else if (_legacyTiming)
            {
                uid = TryGetCardUid();
            }
            else
            {
                // Give a still-running Google VAS task up to 300 ms to finish
                // before GET UID touches the reader.
                var gTask = _lastGoogleTask;
                // SafeWait returns true both when the task finishes and when it throws, so only a
                // task still running after 300 ms logs the warning; GET UID goes ahead either way.
                if (gTask != null && !gTask.IsCompleted && !SafeWait(gTask, 300)) Console.Error.WriteLine($"[CLI] WARNING: Google VAS task still running {300}ms after Abort — trying GET UID anyway");
                uid = TryGetCardUidV2();
            }
            if (cycle != null)
            {
                // UidMs covers the whole UID step, including the wait of up to 300 ms for the
                // Google task and any legacy fallback inside TryGetCardUidV2.
                cycle.UidMs = (DateTime.Now - clock).TotalMilliseconds;
                cycle.Atr = atr ?? "";
                // The first detection time wins: if an earlier step of the cycle, such as the
                // Apple VAS callback, already set CardDetectedUtc, it is kept.
                if (cycle.CardDetectedUtc == DateTime.MinValue) cycle.CardDetectedUtc = DateTime.UtcNow;
            }

            // Every UID helper returns "" on failure, so an empty string, like null, leads to the
            // failure branch.
            if (!string.IsNullOrEmpty(uid))
            {
                // When the answer is already known to come from a phone, only
                // the UID is used for the phone check, not the ATR.
                bool isPhone = ReaderLogic.IsPhoneLike(isPhoneFromUidOnly ? "" : atr, uid);
                
                if (isPhone)
                {
                    Console.Error.WriteLine($"[CLI] Physical read {uid} (ATR {atr}) looks like a phone, not a card — isPhone=true");
                }
                
                // Successful card read — remember which card and which
                // presence it was read against, so the same-card failure
                // suppression below can tell "scan wobbled after a delivered
                // read" apart from "genuinely two different cards".
                _lastPhysicalAtr = atr ?? "";
                _lastPhysicalReadUtc = DateTime.UtcNow;
                // The presence sequence is stored only from a healthy snapshot; -1 stands for
                // unknown and is later passed to IsSameCardRecentlyRead as such.
                var readSnapshot = _presence?.Snapshot();
                _lastPhysicalPresenceSeq = (readSnapshot != null && readSnapshot.Healthy) ? readSnapshot.PresenceSeq : -1;
                // A good read clears the once-per-placement failure marker, so the next unreadable
                // card is reported again.
                _readFailedPresenceSet = false;
                
                return ReadPassInternalResult.Success(new
                {
                    status = "ok",
                    type = "physical",
                    data = uid,
                    uid = uid,
                    atr = isPhoneFromUidOnly ? "" : atr,
                    isPhone = isPhone,
                    message = "Physical NFC card detected"
                });
            }
            else
            {
                // UID failed. A failure on a card that was just delivered, or
                // on an unreadable card that was already reported, is answered
                // as "no_card" instead of a read failure.
                if (!_legacyTiming)
                {
                    // Same-card suppression: GET UID failed, but a physical
                    // read for the same card succeeded moments ago and the
                    // reader still shows it — that card was already delivered.
                    var fnow = DateTime.UtcNow;
                    // The failure path takes its own settled snapshot and derives the slot state
                    // and the current presence sequence from it, with -1 when the snapshot is null
                    // or unhealthy.
                    var fsnap = SettledSnapshot(_presence, V2_STALE_EMPTY_WAIT_MS);
                    var fstate = StateOf(fsnap);
                    int fcurSeq = (fsnap != null && fsnap.Healthy) ? fsnap.PresenceSeq : -1;
                    // The decision is made in ReaderLogic from the last good read's ATR, time and
                    // presence sequence, compared against the current ATR, the current time, the
                    // V2_SAME_CARD_WINDOW_MS window, the slot state and the current sequence.
                    if (ReaderLogic.IsSameCardRecentlyRead(_lastPhysicalAtr, _lastPhysicalReadUtc, _lastPhysicalPresenceSeq,
                            atr, fnow, V2_SAME_CARD_WINDOW_MS, fstate, fcurSeq))
                    {
                        // The log reads "same presence" only when the slot is Present and a
                        // presence sequence was recorded at the good read; otherwise the match
                        // rested on the ATR alone.
                        Console.Error.WriteLine(
                            $"[CLI] GET UID failed on the card read {(fnow - _lastPhysicalReadUtc).TotalSeconds:F1}s ago " +
                            $"(same ATR {atr}, {(fstate == SlotState.Present && _lastPhysicalPresenceSeq >= 0 ? "same presence" : "presence unknown — ATR only")}) " +
                            $"— treating it as the same card still on the reader, not as a read failure");
                        // Marks the cycle as one whose read failure was turned into "no_card".
                        if (cycle != null) cycle.SuppressedReadFailure = true;
                        return ReadPassInternalResult.Error("no_card", "Card read moments ago is still on the reader");
                    }
                    // The once-per-placement rule applies only while the slot is Present; an
                    // absent or unknown slot falls straight through to card_read_failed every
                    // time.
                    if (fstate == SlotState.Present)
                    {
                        // Card is present but same-card suppression didn't
                        // apply (different ATR this time, or genuinely
                        // unreadable card). Report the failure once per card
                        // placement — repeated failed retries against the
                        // same tap don't each re-report.
                        if (_readFailedPresenceSet && fsnap.PresenceSeq == _readFailedPresenceId
                            && ReaderLogic.NormalizeHex(fsnap.Atr) == ReaderLogic.NormalizeHex(_readFailedAtr))
                        {
                            // A repeat matches when the marker is set and both the presence
                            // sequence and the normalized ATR equal the recorded ones. For
                            // example, with sequence 7 recorded, a retry that still sees sequence
                            // 7 and the same ATR gets "no_card"; lifting and re-tapping gives
                            // sequence 8, and that failure is reported.
                            LogDebug($"[CLI] GET UID failed again on the same unreadable card (ATR {atr}) — already reported, waiting for a new tap");
                            if (cycle != null) cycle.SuppressedReadFailure = true;
                            return ReadPassInternalResult.Error("no_card", "Unreadable card still on the reader — already reported");
                        }
                        // First failure for this placement: remember it, then fall through so that
                        // this one is reported as card_read_failed.
                        _readFailedPresenceSet = true;
                        _readFailedPresenceId = fsnap.PresenceSeq;
                        _readFailedAtr = fsnap.Atr;
                    }
                }
                // Under legacy timing every failure ends here, with no suppression. The ATR is not
                // used in place of the UID; it only travels in the error payload.
                Console.Error.WriteLine($"[CLI] WARNING: card present (ATR: {atr}) but GET UID failed — reporting a read failure rather than the non-unique ATR");
                return ReadPassInternalResult.ErrorWithData("card_read_failed", "Card detected but could not be read — please tap again", 
                    new { status="error", error="card_read_failed", message="Card detected but could not be read — please tap again", atr=atr });
            }
        }

        // Used instead of Task.Wait(int) when the task's own exceptions must
        // never escape.
        private static bool SafeWait(Task task, int timeoutMs)
        {
            // A null task counts as finished.
            if (task == null) return true;
            // Negative timeouts are clamped to 0, which only polls. Task.Wait throws when the task
            // faulted or was cancelled, and that counts as finished here too.
            try { return task.Wait(Math.Max(0, timeoutMs)); }
            catch (Exception) { return true; }
        }

        // Plays the pending feedback request, if any, over a short-lived
        // PC/SC connection to the reader.
        private static void PlayPendingFeedbackSynchronous()
        {
            // The type and its request time are read, and the type cleared, under one lock, so
            // each queued request is taken by only one caller.
            string type = null;
            DateTime since;
            lock (_pendingFeedbackLock)
            {
                type = _pendingFeedbackType;
                since = _pendingFeedbackSinceUtc;
                _pendingFeedbackType = null;
            }
            // Nothing queued: no connection is opened.
            if (type == null) return;

            var started = DateTime.UtcNow;
            // A missing (MinValue) or future request time is clamped to the start time, so the
            // delay figures never go negative; a request stamped 40 ms in the future is treated as
            // made at start, giving 0 ms.
            if (since == DateTime.MinValue || since > started) since = started;
            // The handle starts as Zero so that finally disconnects only a connection that was
            // actually opened.
            IntPtr card = IntPtr.Zero;
            try
            {
                // OpenFeedbackConnection does its own retrying within its deadline. If it fails,
                // this feedback is dropped and not queued again, because the pending type was
                // already cleared.
                if (!OpenFeedbackConnection(out card, out var how, out var rc, out var attempts))
                {
                    Console.Error.WriteLine($"[CLI] WARNING: Feedback {type} lost — no connection to the reader in " +
                        $"{(DateTime.UtcNow - started).TotalMilliseconds:F0}ms ({attempts} attempts, last {PcscInterop.FormatRc(rc)}), " +
                        $"{(started - since).TotalMilliseconds:F0}ms after the app asked for it");
                    return;
                }
                // reconnectMs runs from the app's request, so it includes both queueing and
                // connection time.
                var reconnectMs = (DateTime.UtcNow - since).TotalMilliseconds;
                int refusals = 0;
                foreach (var (bytes, waitMs) in FeedbackSteps(type))
                {
                    // Control returning null marks a refused step; it is counted and the sequence
                    // carries on.
                    if (PcscInterop.Control(card, bytes, out var funcRc) == null) refusals++;
                    // The pause comes after each step and paces the LED and beep steps.
                    if (waitMs > 0) Thread.Sleep(waitMs);
                }
                // These are updated whenever the sequence ran, even if some steps were refused.
                _lastFeedbackUtc = DateTime.UtcNow;
                _lastFeedbackHow = how;
                var msg = $"[CLI] Feedback {type}: started {reconnectMs:F0}ms after the app asked for it, " +
                                  $"over a {how} connection" + (attempts > 1 ? $" (attempt {attempts})" : "");
                if (refusals > 0)
                    Console.Error.WriteLine($"[CLI] WARNING: {msg.Substring("[CLI] ".Length)}, {refusals} escape command(s) refused");
                else
                    Console.Error.WriteLine(msg);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[CLI] WARNING: Feedback {type} EXCEPTION: {ex.Message}");
            }
            finally
            {
                // SCARD_LEAVE_CARD closes the handle without resetting or powering down the card.
                // It runs after exceptions too.
                if (card != IntPtr.Zero) PcscInterop.SCardDisconnect(card, PcscInterop.SCARD_LEAVE_CARD);
            }
        }

        // The escape steps each feedback type plays; waitMs is the pause
        // after the step. Steps the reader refuses are counted, not fatal.
        // Every sequence ends with the LED switched off.
        private static IEnumerable<(byte[] bytes, int waitMs)> FeedbackSteps(string feedbackType)
        {
            // An unknown type matches no case and yields only the final LED-off step.
            switch (feedbackType)
            {
                case "success":
                    yield return (new byte[] { 0xE0, 0x00, 0x00, 0x29, 0x01, 0x02 }, 0);   // green LED
                    yield return (new byte[] { 0xE0, 0x00, 0x00, 0x28, 0x01, 0x05 }, 100); // beep
                    // The two beeps are separated by 100 ms, and 200 ms follow the second before
                    // the LED goes off.
                    yield return (new byte[] { 0xE0, 0x00, 0x00, 0x28, 0x01, 0x05 }, 200); // second of the double beep
                    break;
                case "error":
                    yield return (new byte[] { 0xE0, 0x00, 0x00, 0x29, 0x01, 0x01 }, 0);   // red LED
                    yield return (new byte[] { 0xE0, 0x00, 0x00, 0x28, 0x01, 0x64 }, 500);  // long beep
                    break;
                case "warning":
                    yield return (new byte[] { 0xE0, 0x00, 0x00, 0x29, 0x01, 0x03 }, 0);   // blue LED
                    yield return (new byte[] { 0xE0, 0x00, 0x00, 0x28, 0x01, 0x0A }, 200); // beep
                    break;
            }
            // Reached after every case, and for unknown types, because break leaves only the
            // switch and not the iterator.
            yield return (LedOffEscape, 0); // guaranteed LED off at the end
        }

        // Opens a feedback connection to the reader: a direct connection
        // first, a shared one when a card is present, retrying every 50 ms
        // for up to a second. A stale context is released and recreated.
        private static bool OpenFeedbackConnection(out IntPtr card, out string how, out int rc, out int attempts)
        {
            // Every out parameter is set before any return, so the failure log in the caller
            // always has values to print.
            card = IntPtr.Zero;
            how = "";
            rc = 0;
            attempts = 0;
            var name = ResolvePiccReaderName();
            // With no reader name, SCARD_E_UNKNOWN_READER is reported with 0 attempts, and no
            // context is touched.
            if (string.IsNullOrEmpty(name))
            {
                rc = PcscInterop.SCARD_E_UNKNOWN_READER;
                return false;
            }
            var deadline = DateTime.UtcNow.AddMilliseconds(V2_FEEDBACK_CONNECT_MS);
            while (true)
            {
                attempts++;
                // The context is created lazily and kept in _feedbackContext across calls. A
                // failed establish ends the method at once, without retrying until the deadline.
                if (_feedbackContext == IntPtr.Zero)
                {
                    rc = PcscInterop.SCardEstablishContext(PcscInterop.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out _feedbackContext);
                    if (rc != PcscInterop.SCARD_S_SUCCESS)
                    {
                        _feedbackContext = IntPtr.Zero;
                        return false;
                    }
                }
                // Direct share mode with no protocol gives access to the reader itself, so this
                // works whether or not a card is in the field.
                rc = PcscInterop.SCardConnect(_feedbackContext, name, PcscInterop.SCARD_SHARE_DIRECT, PcscInterop.SCARD_PROTOCOL_UNDEFINED, out card, out _);
                if (rc == PcscInterop.SCARD_S_SUCCESS)
                {
                    how = "direct";
                    return true;
                }
                // A stale context is released and cleared so that the next pass establishes a new
                // one; that pass makes no shared attempt.
                if (ReaderLogic.GateContextIsStale(rc))
                {
                    PcscInterop.SCardReleaseContext(_feedbackContext);
                    _feedbackContext = IntPtr.Zero;
                }
                else
                {
                    // A shared connect needs a card, so it is tried only when a healthy presence
                    // snapshot shows one.
                    var cur = _presence?.Snapshot();
                    if (cur != null && cur.Healthy && cur.Present
                        && PcscInterop.SCardConnect(_feedbackContext, name, PcscInterop.SCARD_SHARE_SHARED,
                            PcscInterop.SCARD_PROTOCOL_T0 | PcscInterop.SCARD_PROTOCOL_T1, out card, out _) == PcscInterop.SCARD_S_SUCCESS)
                    {
                        how = "shared";
                        return true;
                    }
                }
                // Cleared so that a failed pass never leaves a stale value in the out handle.
                card = IntPtr.Zero;
                // The deadline is checked after each pass, so at least one attempt is always made,
                // and passes are spaced by 50 ms.
                if (DateTime.UtcNow >= deadline) return false;
                Thread.Sleep(50);
            }
        }

        // Plays success or error feedback over the feedback VAS instance;
        // skipped when a newer feedback request has replaced this one.
        private static void ExecuteFeedbackDirect(bool isSuccess, int feedbackId = -1)
        {
            // Check if we should even start (another attempt already cancelled this execution)
            if (feedbackId >= 0 && _feedbackCounter != feedbackId)
            {
                // A feedbackId of -1 turns off the check. Otherwise a newer request that changed
                // _feedbackCounter cancels this one before any connect.
                Console.Error.WriteLine($"[CLI] ExecuteFeedbackDirect CANCELLED - counter changed");
                return;
            }
            
            try
            {
                bool connected = false;
                int attempt = 0;
                
                // Up to 3 connect attempts, 100 ms apart. Both a false result and an exception
                // lead to a best-effort Disconnect with errors swallowed, and then _feedbackVas is
                // set to null before the next try.
                while (!connected && attempt < 3)
                {
                    try
                    {
                        connected = GetFeedbackVas().ConnectDirect();
                        if (!connected)
                        {
                            // Connection failed - clean up and retry
                            try { _feedbackVas?.Disconnect(); } catch { }
                            _feedbackVas = null;
                            Thread.Sleep(100);
                            attempt++;
                        }
                        else
                        {
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine($"[CLI] ExecuteFeedbackDirect connect exception: {ex.Message}");
                        // Clean up on exception
                        try { _feedbackVas?.Disconnect(); } catch { }
                        _feedbackVas = null;
                        Thread.Sleep(100);
                        attempt++;
                    }
                }
                
                if (connected)
                {
                    // Double-check counter before sending commands
                    if (feedbackId >= 0 && _feedbackCounter != feedbackId)
                    {
                        // Connecting can take several retries, so the counter is checked again; a
                        // superseded request disconnects and leaves without sending anything.
                        Console.Error.WriteLine($"[CLI] ExecuteFeedbackDirect CANCELLED - counter changed after connect");
                        GetFeedbackVas().Disconnect();
                        return;
                    }
                    
                    // The escape responses are not inspected; only exceptions, caught below, end
                    // the sequence early.
                    string response;
                    if (isSuccess)
                    {
                        GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 02", "*", out response);  // Green LED
                        GetFeedbackVas().SendEscapeCommand("E0 00 00 28 01 05", "*", out response);  // Beep
                        // Success gives two beeps 100 ms apart, then 150 ms before the LED goes
                        // off.
                        System.Threading.Thread.Sleep(100);
                        GetFeedbackVas().SendEscapeCommand("E0 00 00 28 01 05", "*", out response);  // Beep again
                        System.Threading.Thread.Sleep(150);
                    }
                    else
                    {
                        GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 01", "*", out response);  // Red LED
                        GetFeedbackVas().SendEscapeCommand("E0 00 00 28 01 64", "*", out response);  // Long beep
                        // Error gives a long beep, then a 300 ms pause before the LED goes off.
                        System.Threading.Thread.Sleep(300);
                    }
                    
                    // Both branches end by switching the LED off before disconnecting.
                    GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 00", "*", out response);  // LED off
                    GetFeedbackVas().Disconnect();
                    
                    Console.Error.WriteLine($"[CLI] ExecuteFeedbackDirect complete (success={isSuccess})");
                }
                else
                {
                    // All 3 attempts failed, so no feedback is played.
                    Console.Error.WriteLine($"[CLI] ExecuteFeedbackDirect FAILED - could not connect after {3} attempts");
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[CLI] ExecuteFeedbackDirect EXCEPTION: {ex.Message}");
            }
        }

        // Warning feedback - blue LED + low beep
        private static void ExecuteFeedbackWarningDirect(int feedbackId = -1)
        {
            // Uses the same cancel check and connect-retry scheme as ExecuteFeedbackDirect. Here
            // the counter is checked once, before connecting, and connect exceptions are not
            // logged.
            if (feedbackId >= 0 && _feedbackCounter != feedbackId)
            {
                Console.Error.WriteLine($"[CLI] ExecuteFeedbackWarningDirect CANCELLED - counter changed");
                return;
            }
            
            try
            {
                bool connected = false;
                int attempt = 0;
                
                while (!connected && attempt < 3)
                {
                    try
                    {
                        connected = GetFeedbackVas().ConnectDirect();
                        if (!connected)
                        {
                            // Connection failed - clean up and retry
                            try { _feedbackVas?.Disconnect(); } catch { }
                            _feedbackVas = null;
                            Thread.Sleep(100);
                            attempt++;
                        }
                        else
                        {
                            break;
                        }
                    }
                    catch
                    {
                        // Clean up on exception
                        try { _feedbackVas?.Disconnect(); } catch { }
                        _feedbackVas = null;
                        Thread.Sleep(100);
                        attempt++;
                    }
                }
                
                if (connected)
                {
                    string response;
                    // Blue LED and low beep, then 150 ms before the LED goes off.
                    GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 03", "*", out response);  // Blue LED
                    GetFeedbackVas().SendEscapeCommand("E0 00 00 28 01 0F", "*", out response);  // Low beep
                    System.Threading.Thread.Sleep(150);
                    GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 00", "*", out response);  // LED off
                    GetFeedbackVas().Disconnect();
                    
                    Console.Error.WriteLine($"[CLI] ExecuteFeedbackWarningDirect complete");
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[CLI] ExecuteFeedbackWarningDirect EXCEPTION: {ex.Message}");
            }
        }

        // Stores the GetVasData result and signals the waiting reader
        private static void AppleVasCallback(CSAppleVasAPI.CSAppleVas.ErrorCode errorCode, string message, long timeStamp, string vasDataHex, string oseResponseHex)
        {
            // The result fields are written before Set, so a waiter woken by the event finds this
            // call's values in them.
            _appleErrorCode = errorCode;
            _appleMessage = message;
            _appleTimestamp = timeStamp;
            _appleVasDataHex = vasDataHex;
            _appleOseResponseHex = oseResponseHex;
            _appleCompleteEvent.Set();
        }

        // Try Apple VAS - returns success if Apple card detected
        private static (bool success, string message, long timestamp, string error, string errorMessage) TryReadAppleVas(ref string oseResponseHex, ref string atrMessage, ReadCycle cycle = null, int silentMs = 0)
        {
            // Returns success with message and timestamp, or an error code string with a message.
            // oseResponseHex goes in as the OSE data and comes back with whatever the API left
            // there. atrMessage receives the callback's message.
            try
            {
                // Keys are cleared on every call so that no key from an earlier configuration
                // stays loaded. A key counts only when AddPrivateKey returns NoError.
                GetAppleVas().ClearPrivateKeys();
                bool key1Added = false;
                bool key2Added = false;
                
                if (!string.IsNullOrEmpty(_applePrivateKey1))
                {
                    key1Added = GetAppleVas().AddPrivateKey(_applePrivateKey1) == CSAppleVasAPI.CSAppleVas.ErrorCode.NoError;
                }
                if (!string.IsNullOrEmpty(_applePrivateKey2))
                {
                    key2Added = GetAppleVas().AddPrivateKey(_applePrivateKey2) == CSAppleVasAPI.CSAppleVas.ErrorCode.NoError;
                }
                
                // With neither key loaded, the method returns no_config before GetVasData is
                // started.
                if (!key1Added && !key2Added)
                {
                    return (false, null, 0, "no_config", "Apple VAS not configured - no valid private key");
                }
                
                GetAppleVas().SetTerminalConfig(CSAppleVasAPI.CSAppleVas.TerminalMode.VasPoll, CSAppleVasAPI.CSAppleVas.TerminalType.Art2);
                
                // Both pass identifiers are set only when both keys loaded and both ids are given.
                // Otherwise key 1 with pass id 1 is used, else key 2 with pass id 2.
                if (key1Added && key2Added && !string.IsNullOrEmpty(_applePassId1) && !string.IsNullOrEmpty(_applePassId2))
                {
                    // The identifiers are passed by ref to the static fields themselves.
                    GetAppleVas().SetPassTypeIdentifierMultiple(ref _applePassId1, ref _applePassId2);
                }
                else if (key1Added && !string.IsNullOrEmpty(_applePassId1))
                {
                    GetAppleVas().SetPassTypeIdentifier(ref _applePassId1);
                }
                else if (key2Added && !string.IsNullOrEmpty(_applePassId2))
                {
                    GetAppleVas().SetPassTypeIdentifier(ref _applePassId2);
                }
                else
                {
                    return (false, null, 0, "no_config", "Apple VAS not configured - no pass type identifier");
                }
                
                // Tag this call: its callback is honoured only while its token
                // is still current; a late callback from an earlier call is
                // ignored.
                int callToken = _legacyTiming ? 0 : Interlocked.Increment(ref _appleCallToken);

                // The event is reset and the code preset to Timeout, so that if no callback runs
                // the outcome reads as a timeout. The OSE field is seeded from the caller's value
                // because GetVasData takes it by ref.
                _appleCompleteEvent.Reset();
                _appleErrorCode = CSAppleVasAPI.CSAppleVas.ErrorCode.Timeout; // Reset to timeout state
                _appleMessage = "";
                _appleTimestamp = 0;
                _appleVasDataHex = "";
                _appleOseResponseHex = oseResponseHex;
                
                var appleVasInstance = GetAppleVas();
                var waitOpened = DateTime.Now;

                CSAppleVasAPI.CSAppleVas.GetVasDataCallback apiCallback = _legacyTiming
                    ? (CSAppleVasAPI.CSAppleVas.GetVasDataCallback)AppleVasCallback
                    : (CSAppleVasAPI.CSAppleVas.GetVasDataCallback)((code, message, timeStamp, vasDataHex, ose) =>
                    {
                        // Example: call A gets token 5 and goes silent; the token is bumped to 6
                        // on that path. When A's callback finally arrives, 5 does not equal 6 and
                        // the callback is dropped.
                        if (callToken != Volatile.Read(ref _appleCallToken))
                        {
                            LogDebug($"[CLI] Ignoring a late Apple VAS callback from an earlier read ({code})");
                            return;
                        }
                        AppleVasCallback(code, message, timeStamp, vasDataHex, ose);
                    });

                // GetVasData blocks until it returns, so it runs on the thread pool while this
                // thread waits on the event.
                Task getDataTask = Task.Run(() =>
                {
                    try
                    {
                        appleVasInstance.GetVasData(apiCallback, CSAppleVasAPI.CSAppleVas.Protocol.Art2, true, ref _appleOseResponseHex);
                        // Placed after GetVasData, it keeps the delegate reachable for the whole
                        // unmanaged call.
                        GC.KeepAlive(apiCallback);  // Keep the delegate alive for the unmanaged callback
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine($"[CLI] Apple VAS GetVasData background thread exception: {ex.Message}");
                        // An exception is reported as Timeout and wakes the waiter at once instead
                        // of letting it sit out its full wait.
                        _appleErrorCode = CSAppleVasAPI.CSAppleVas.ErrorCode.Timeout;  // Timeout/exception
                        _appleCompleteEvent.Set();
                    }
                    finally
                    {
                        // Only _appleGetDataTask is cleared when the task ends; _lastAppleTask
                        // keeps the reference.
                        _appleGetDataTask = null;
                    }
                });
                _appleGetDataTask = getDataTask;
                _lastAppleTask = getDataTask;
                
                // Legacy timing (or no read cycle) waits up to 8 s for the
                // callback. Otherwise the wait can be cut short by the cycle's
                // abort, and with a silence limit the call is aborted and
                // given time to return when no callback came in time.
                bool receivedCallback;
                if (_legacyTiming || cycle == null)
                {
                    receivedCallback = _appleCompleteEvent.WaitOne(8000);
                }
                else
                {
                    // WaitAny returns 0 for the callback, 1 for the cycle's abort, or WaitTimeout.
                    // A positive silentMs replaces the 8000 ms limit.
                    int mainWake = WaitHandle.WaitAny(new WaitHandle[] { _appleCompleteEvent, cycle.Abort }, silentMs > 0 ? silentMs : 8000);
                    // The event is polled again after any wake, so a callback that lands together
                    // with an abort or just after the timeout is still taken.
                    receivedCallback = mainWake == 0 || _appleCompleteEvent.WaitOne(0);
                    // An abort with no callback stops the Apple call and returns timeout without
                    // waiting for the task.
                    if (!receivedCallback && mainWake == 1)
                    {
                        try { appleVasInstance.Abort(); } catch { } // wake the call loose
                        return (false, null, 0, "timeout", "Operation aborted by timeout watchdog");
                    }
                    // The silence limit expired: abort, wait up to 600 ms, and if the task is
                    // still running, abort again and wait up to 900 ms more, so at most about 1.5
                    // s in all.
                    if (!receivedCallback && silentMs > 0)
                    {
                        try { appleVasInstance.Abort(); } catch { }
                        var returned = SafeWait(getDataTask, 600);
                        if (!returned)
                        {
                            try { appleVasInstance.Abort(); } catch { }
                            returned = SafeWait(getDataTask, 900);
                        }
                        // A callback after the abort counts only if its code shows something on
                        // the reader; UserCancelled, NoCardDetected and Timeout are treated as
                        // silence, as the abort itself can produce them.
                        var codeAfterAbort = _appleErrorCode;
                        if (_appleCompleteEvent.WaitOne(0)
                            && codeAfterAbort != CSAppleVasAPI.CSAppleVas.ErrorCode.UserCancelled
                            && codeAfterAbort != CSAppleVasAPI.CSAppleVas.ErrorCode.NoCardDetected
                            && codeAfterAbort != CSAppleVasAPI.CSAppleVas.ErrorCode.Timeout)
                        {
                            receivedCallback = true;
                        }
                        else
                        {
                            // The token is bumped so that any later callback from this silent call
                            // is ignored. The message tells whether the task had returned.
                            Interlocked.Increment(ref _appleCallToken);
                            return (false, null, 0, "apple_silent",
                                returned ? "stopped" : "still running");
                        }
                    }
                }
                
                // Reached after a plain timeout: the 8 s legacy wait, or a non-legacy wait with no
                // silence limit.
                if (!receivedCallback)
                {
                    return (false, null, 0, "timeout", "Apple VAS GetVasData callback did not fire");
                }
                // Retiring the token once a callback is accepted makes any further callback from
                // the same call count as late.
                if (!_legacyTiming) Interlocked.Increment(ref _appleCallToken); // retire this call's token
                
                var callbackMs = (DateTime.Now - waitOpened).TotalMilliseconds;
                Console.Error.WriteLine($"[CLI] Apple VAS callback fired in {callbackMs:F0}ms, result={_appleErrorCode}, waitOpened={waitOpened:HH:mm:ss.fff}");
                
                oseResponseHex = _appleOseResponseHex;
                atrMessage = _appleMessage;  // This is the ATR
                
                var code = _appleErrorCode;
                // Any code other than Timeout, UserCancelled and NoCardDetected means something
                // answered, including NoCard (a non-Apple device) and UserIntervention.
                bool appleReportedCard = code != CSAppleVasAPI.CSAppleVas.ErrorCode.Timeout && code != CSAppleVasAPI.CSAppleVas.ErrorCode.UserCancelled && code != CSAppleVasAPI.CSAppleVas.ErrorCode.NoCardDetected;
                if (appleReportedCard) _lastPresenceUtc = DateTime.UtcNow;
                if (cycle != null)
                {
                    cycle.AppleCallbackUtc = DateTime.UtcNow;
                    cycle.AppleMs = callbackMs;
                    cycle.AppleCode = code;
                    if (appleReportedCard && cycle.CardDetectedUtc == DateTime.MinValue) cycle.CardDetectedUtc = DateTime.UtcNow;
                    // For NoCard the callback message is the ATR, so it becomes the cycle's ATR.
                    if (code == CSAppleVasAPI.CSAppleVas.ErrorCode.NoCard) cycle.Atr = _appleMessage ?? "";
                }
                
                // Outside legacy timing the call is aborted after its
                // callback, and for a non-Apple device the task gets up to
                // 300 ms to return before the card is handed over.
                DateTime abortedAt;
                // Outside legacy timing the call is aborted even after its callback. Only NoCard
                // waits, up to V2_HANDOVER_DRAIN_MS, for the task to return, and the handover goes
                // ahead even if it has not.
                if (!_legacyTiming)
                {
                    try
                    {
                        appleVasInstance.Abort();
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine($"[CLI] Apple VAS Abort() after callback failed (non-fatal): {ex.Message}");
                    }

                    if (code == CSAppleVasAPI.CSAppleVas.ErrorCode.NoCard)
                    {
                        abortedAt = DateTime.Now;
                        var apiReturned = SafeWait(getDataTask, V2_HANDOVER_DRAIN_MS);
                        if (cycle != null) cycle.AppleDrainMs = (DateTime.Now - abortedAt).TotalMilliseconds;
                        if (!apiReturned) Console.Error.WriteLine($"[CLI] WARNING: Apple VAS task still running {V2_HANDOVER_DRAIN_MS}ms after Abort — handing the card over anyway");
                    }
                }

                switch (_appleErrorCode)
                {
                    case CSAppleVasAPI.CSAppleVas.ErrorCode.NoError:
                        return (true, _appleMessage, _appleTimestamp, null, null);

                    case CSAppleVasAPI.CSAppleVas.ErrorCode.UserIntervention:
                        return (false, null, 0, "user_intervention", "Please check the phone for instruction");

                    case CSAppleVasAPI.CSAppleVas.ErrorCode.NoCard:
                        // An Android/non-Apple device was detected (ATR text only)
                        var currentOse = oseResponseHex ?? "";
                        // The label is "unlabelled" when there is OSE data that OseWalletLabel
                        // cannot name, and "none" when the OSE response is empty.
                        var androidLabel = ReaderLogic.OseWalletLabel(currentOse) ?? (currentOse.Length > 0 ? "unlabelled" : "none");
                        Console.Error.WriteLine($"[CLI] WARNING: Android/non-Apple device detected in {callbackMs:F0}ms (OSE wallet: {androidLabel}) - trying Google Smart Tap (ATR: {_appleMessage})");
                        if (!_legacyTiming) NoteAndroidOse(currentOse, "Apple VAS");
                        return (false, null, 0, "other_card", "Non-Apple VAS card detected");
                    
                    case CSAppleVasAPI.CSAppleVas.ErrorCode.Timeout:
                        // A timeout in a gated cycle marks the Apple instance as suspect.
                        if (cycle != null && cycle.Gated)
                        {
                            _appleInstanceSuspect = true;
                        }
                        // A timeout is reported as no_card while the reader is physically present,
                        // and as no_reader otherwise.
                        if (IsReaderPhysicallyPresent())
                        {
                            return (false, null, 0, "no_card", "No card or phone on reader");
                        }
                        else
                        {
                            return (false, null, 0, "no_reader", "Reader not found");
                        }
                    
                    default:
                        // Any other code becomes apple_error, with the enum name as the message.
                        return (false, null, 0, "apple_error", _appleErrorCode.ToString());
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from key loading or configuration, becomes
                // "exception" with its message.
                return (false, null, 0, "exception", ex.Message);
            }
        }

        // Get card UID: disconnect, send the escape command over a direct
        // connection, then GET UID over a shared connection
        private static string TryGetCardUid()
        {
            try
            {
                // Any connection the instance holds is dropped before the direct connect.
                GetAppleVas().Disconnect();
                
                if (GetAppleVas().ConnectDirect())
                {
                    string pollingOnResponse = "";
                    // The escape response is ignored; a failed direct connect skips the escape
                    // step but still tries GET UID.
                    GetAppleVas().SendEscapeCommand("E0 00 00 23 01 01", "*", out pollingOnResponse);
                    GetAppleVas().Disconnect();
                }
                
                // 50 ms pass between the escape step and the shared connect.
                System.Threading.Thread.Sleep(50);

                // Try shared connection + GET UID in one step
                bool dummyConnected;
                // The connected flag is discarded here, so a failed connect and a read with no UID
                // both come back as "".
                return ReadUidOverSharedConnection(out dummyConnected);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Error getting card UID: {ex.Message}");
            }
            return "";
        }
        
        // GET UID over one shared connection. Only when the shared connect
        // itself fails and PC/SC reports the slot empty does it fall back to
        // the legacy sequence.
        private static string TryGetCardUidV2()
        {
            try
            {
                string result = ReadUidOverSharedConnection(out bool connected);
                // Once connected, the result is returned even when it is "", so a card that
                // answers GET UID badly never triggers the fallback.
                if (connected) return result;

                // Shared connect failed. Re-arm auto-polling only when PC/SC
                // shows the slot empty.
                var fallbackState = StateOf(SettledSnapshot(_presence, V2_STALE_EMPTY_WAIT_MS));
                // ReaderLogic decides from the settled slot state; as the log lines show, a
                // Present or undetermined slot is refused and "" is returned.
                if (!ReaderLogic.MayRearmAutoPolling(fallbackState))
                {
                    Console.Error.WriteLine(fallbackState == SlotState.Present
                        ? "[CLI] Shared connect failed on a card PC/SC still sees — not re-arming auto-polling (it left cards unresponsive for minutes)"
                        : "[CLI] Shared connect failed and PC/SC cannot tell whether the card is still there — not re-arming auto-polling");
                    return "";
                }
                Console.Error.WriteLine("[CLI] WARNING: shared connect failed and PC/SC reports the slot empty — re-arming auto-polling once (legacy GET UID sequence)");
                // The fallback runs the full legacy sequence, which makes its own shared connect
                // and GET UID.
                return TryGetCardUid();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Error getting card UID: {ex.Message}");
            }
            return "";
        }

        // Shared connect + GET UID. `connected` tells the caller whether the
        // shared connect succeeded, since a failed connect and a connected
        // read without a UID both return "".
        private static string ReadUidOverSharedConnection(out bool connected)
        {
            bool sharedConnected = false;
            // Up to 3 shared connects, with a 50 ms sleep after each failure, the last one
            // included.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                sharedConnected = GetAppleVas().ConnectShared();
                if (sharedConnected) break;
                System.Threading.Thread.Sleep(50);
            }
            connected = sharedConnected;

            if (!sharedConnected)
            {
                Console.Error.WriteLine("Failed to connect in shared mode for UID retrieval");
                return "";
            }
            
            try
            {
                // Send GET UID APDU (get card UID)
                string response = "";
                // A UID needs both a successful send and a non-empty response; a false send result
                // and an empty response are logged the same way.
                if (GetAppleVas().SendApduCommand("FF CA 00 00 00", "*", ref response) && !string.IsNullOrEmpty(response))
                {
                    if (ReaderLogic.TryParseGetUidResponse(response, out string uid))
                    {
                        Console.Error.WriteLine($"Card UID retrieved: {uid}");
                        return uid;
                    }
                    else
                    {
                        // The raw response is logged with spaces removed and in upper case.
                        Console.Error.WriteLine($"GET UID failed with response: {response.Replace(" ", "").ToUpperInvariant()}");
                    }
                }
                else
                {
                    Console.Error.WriteLine("GET UID APDU command failed");
                }
            }
            finally
            {
                // The shared connection is always closed, even when parsing fails or the send
                // throws.
                GetAppleVas().Disconnect();
            }
            return "";
        }
    }
}
