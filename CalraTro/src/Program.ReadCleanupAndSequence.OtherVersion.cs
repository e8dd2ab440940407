/*
 * Runs one wallet or card read on a PC/SC NFC reader and cleans up after it. ExecuteGatedSequence
 * sends SELECT OSE through PreselectOse over a cached gate context, which ReadAppleHostV2 also
 * uses and DropGateContext clears. The answer picks the path: a host-side Apple read, the Apple
 * VAS DLL through ReadIphoneWithRetryV2 and ExecuteReadPassSequence, Google Smart Tap mapped by
 * GoogleSequenceResult, or a physical UID read. ReadCancelled checks the shared abort flag and
 * _currentCycle at each step, so a superseded cycle stops early. CleanupAfterReadV2 aborts both
 * VAS instances, drains their background tasks and decides from per-protocol failure counters
 * whether to recreate one; CheckReaderPollingV2 separately restores reader auto-polling while the
 * reader is idle.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GoogleVasAPI;
using CSAppleVasAPI;

namespace CalraTro
{
    partial class Program
    {
        // Cleanup after a read attempt. Every read is aborted first; instances are only
        // replaced after repeated protocol failures or a Google walk that is still unwinding.
        private static void CleanupAfterReadV2(CleanupKind kind, string protocolType, PresenceSnapshot s0, PresenceMonitor monitor, bool readerQuiet)
        {
            // Abort every read before anything else is touched.
            try { _appleVas?.Abort(); } catch { }
            // Exceptions from Abort are swallowed so a broken instance cannot stop the drain and
            // recreation decisions below.
            try { _googleVas?.Abort(); } catch { }

            // A successful read only logs here; the drain cap and the early return below treat
            // Success the same as Gentle.
            if (kind == CleanupKind.Success)
                Console.Error.WriteLine("[CLI] Successful read — VAS removal procedures aborted, draining ≤" +
                    V2_SUCCESS_DRAIN_MS + "ms (keeping instances alive)");
            bool appleDone, googleDone;
            // Success and Gentle drain with V2_SUCCESS_DRAIN_MS, every other kind with
            // V2_OTHER_DRAIN_MS. The lowercased enum name is the log label, so Timeout is logged
            // as "timeout".
            DrainVasTasksV2(kind == CleanupKind.Success || kind == CleanupKind.Gentle ? V2_SUCCESS_DRAIN_MS : V2_OTHER_DRAIN_MS,
                kind.ToString().ToLowerInvariant(), out appleDone, out googleDone);

            // Success and Gentle stop after the drain: no Disconnect, no recreation, and the
            // failure counters are left untouched.
            if (kind == CleanupKind.Success || kind == CleanupKind.Gentle) return;
            if (!readerQuiet) return;               // another card is up: touching a VAS instance now cuts it short

            // Apple is disconnected only when its background task finished within the drain, so a
            // call still running is not cut off underneath.
            if (appleDone) { try { _appleVas?.Disconnect(); } catch { } }

            // A plain timeout never recreates either instance, even while the Google task is still
            // running.
            if (kind == CleanupKind.Timeout)
            {
                if (!googleDone) LogDebug("[CLI] Timeout cleanup: background Google task still running — no recreation on a plain timeout");
                return;
            }
            // The protocol path first waits for a settled snapshot, then rules out an RF dropout,
            // and only then counts the failure.
            if (kind == CleanupKind.Protocol)
            {
                // An RF dropout (the phone left the field) is a plain retry in the same instance.
                PresenceSnapshot s1 = SettledSnapshot(monitor, V2_SETTLE_AFTER_MS);
                // An untracked poll (UNAVAILABLE/MUTE, state 0) says nothing about radio loss.
                bool rfSignalTracked = StateOf(s0) != WatchdogConfig.CARD_STATE_UNKNOWN
                    && StateOf(s1) != WatchdogConfig.CARD_STATE_UNKNOWN;
                // A dropout judged from the before and after presence readings returns without
                // bumping the failure counter, so leaving the field never counts toward
                // recreation.
                if (rfSignalTracked && ReaderLogic.IsRfDropout(s0.Present, s0.PresenceSeq, s1.Present, s1.Empty, s1.PresenceSeq))
                {
                    Console.Error.WriteLine($"[CLI] VAS protocol failure ({protocolType}) as the phone left/re-entered the field — RF link loss, plain retry (no recreation)");
                    return;
                }
                // Two protocol failures in a row over the same protocol recreate the instance, unless it was just recreated.
                int failureCount; if (protocolType == "apple") failureCount = ++_consecutiveAppleProtocolFailures; else failureCount = ++_consecutiveGoogleProtocolFailures;
                // With a threshold of 2, the first failure yields count 1 and a retry, and the
                // second yields count 2 and a recreation.
                bool twoInARow = failureCount >= CONSECUTIVE_FAILURES_BEFORE_RECREATE;
                // When recreation is too soon, the counter is not reset, so the first protocol
                // failure after that window recreates at once.
                bool vasRecentlyRecreated = VasRecentlyRecreated();
                if (twoInARow && !vasRecentlyRecreated) {
                    Console.Error.WriteLine($"[CLI] VAS protocol failure ({protocolType}, #{failureCount} in a row, {(rfSignalTracked ? "phone stayed in the field" : "presence unknown")}) — recreating to clear poisoned state");
                    // Only the instance for the failing protocol is recreated.
                    ForceVasRecreation(protocolType, 1000);
                    // Only the recreated protocol's counter is cleared; the other keeps its
                    // streak.
                    if (protocolType == "apple") _consecutiveAppleProtocolFailures = 0; else _consecutiveGoogleProtocolFailures = 0;
                } else {
                    Console.Error.WriteLine($"[CLI] VAS protocol failure ({protocolType}, #{failureCount}) — NOT recreating (threshold={CONSECUTIVE_FAILURES_BEFORE_RECREATE}, tooSoon={vasRecentlyRecreated}); retrying with existing instance");
                }
                // The protocol path never reaches the Google-task check below.
                return;
            }
            // Any other failure retries in the existing instance.
            if (!googleDone)
            {
                // The Google walk is still unwinding: replace the Google instance so the next attempt
                // gets a clean one, unless it was recreated only recently.
                if (VasRecentlyRecreated()) {
                    // Recreation is suppressed during the recent window; the Google task is left
                    // to finish on its own.
                    Console.Error.WriteLine("[CLI] Non-success cleanup: background Google task still running - draining only (recent recreation)");
                    return;
                }
                // If the Google task already finished, kinds other than Success, Gentle, Timeout
                // and Protocol end after the Apple Disconnect above.
                Console.Error.WriteLine("[CLI] Non-success cleanup: background Google task still running - recreating Google VAS only to prevent VasBusy cascade");
                // Only the Google instance is replaced; Apple is not recreated on this path.
                ForceVasRecreation("google", 1000);
            }
        }

        // Await both background VAS tasks up to maxMs total. A still-running task is only logged, never killed.
        private static void DrainVasTasksV2(int maxMs, string why, out bool appleDone, out bool googleDone)
        {
            // Both waits share one time budget measured from this start.
            DateTime drainStart = DateTime.Now;
            // The task fields are copied to locals so a task swapped in concurrently does not
            // change which one is judged and waited on.
            Task g = _lastGoogleTask;
            Task a = _lastAppleTask;
            // Google is waited on first with the whole cap, and Apple gets only what is left.
            googleDone = g == null || g.IsCompleted || SafeWait(g, maxMs);
            // For example, with maxMs 500 and a Google wait of 320 ms, Apple gets 180 ms. The
            // remainder is clamped at 0, never negative.
            int remaining = Math.Max(0, maxMs - (int)(DateTime.Now - drainStart).TotalMilliseconds);
            appleDone = a == null || a.IsCompleted || SafeWait(a, remaining);
            double drainMs = (DateTime.Now - drainStart).TotalMilliseconds;
            // The warning fires when either task is still running. A clean drain is logged only if
            // it took at least 5 ms, to keep quick drains quiet.
            if (!appleDone || !googleDone)
                Console.Error.WriteLine($"[CLI] WARNING: Background VAS tasks still running after {drainMs:F0}ms ({why} drain, cap {(maxMs)}ms; apple={(appleDone ? "done" : "running")}, google={(googleDone ? "done" : "running")}) — the next poll aborts them again and waits ≤{V2_PREREAD_BARRIER_MS}ms for them before its own read");
            else if (drainMs >= 5) LogDebug($"[CLI] Background VAS tasks finished in {drainMs:F0}ms ({why} drain)");
        }

        // One SELECT OSE on the gate's own connection, plus — when no wallet answered — a GET DATA(UID)
        // on the same connection.
        private static OsePreselect PreselectOse(string atr)
        {
            // A fresh result starts with Reached and ConnectFailed false, so any early return
            // reads as "no answer" to the caller.
            OsePreselect r = new OsePreselect();
            // The context is created lazily and reused across calls. The reader name is resolved
            // again whenever the context has to be re-established.
            if (_gateContext == IntPtr.Zero || string.IsNullOrEmpty(_gateReader)) {
                _gateReader = ResolvePiccReaderName();
                r.Rc = PcscInterop.SCardEstablishContext(PcscInterop.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out _gateContext);
                // A failed SCardEstablishContext or an empty reader name drops the half-made
                // context, so the next call starts over.
                if (r.Rc != 0 || string.IsNullOrEmpty(_gateReader)) {
                    DropGateContext();
                    return r;
                }
            }
            IntPtr hCard; uint proto;
            // Shared mode, accepting either T=0 or T=1, which leaves the reader open to other
            // PC/SC users.
            r.Rc = PcscInterop.SCardConnect(_gateContext, _gateReader, PcscInterop.SCARD_SHARE_SHARED, PcscInterop.SCARD_PROTOCOL_T0 | PcscInterop.SCARD_PROTOCOL_T1,
                out hCard, out proto);
            if (r.Rc != 0) {
                r.ConnectFailed = true;
                // Only a code that proves the context itself is dead drops it; anything else is retried
                // on the same context.
                if (ReaderLogic.GateContextIsStale(r.Rc))
                    DropGateContext();
                return r;
            }
            try {
                // For a storage-card ATR no SELECT OSE is sent, yet the result is still marked
                // reached with Answer left at its default.
                if (!ReaderLogic.IsStorageCardAtr(atr)) {
                    byte[] ose = PcscInterop.Transmit(hCard, proto, ReaderLogic.SelectOseApdu, out r.Rc);
                    // A failed transmit returns with Reached false and the transmit's Rc; the
                    // finally block still disconnects.
                    if (ose == null) return r;
                    r.Answer = ReaderLogic.ClassifyOseAnswer(ose, out r.OseHex);
                }
                // Reached means the item answered on this connection, or is a storage card that
                // needed no SELECT.
                r.Reached = true;
                if (r.Answer == ReaderLogic.OseAnswer.NotAWallet) {
                    // The UID is read on the same card handle before disconnecting. A missing or
                    // unparsable answer leaves Uid as "" rather than null.
                    byte[] uidAnswer = PcscInterop.Transmit(hCard, proto, ReaderLogic.GetUidApdu, out r.Rc);
                    string uid = "";
                    if (uidAnswer != null)
                        ReaderLogic.TryParseGetUidResponse(BitConverter.ToString(uidAnswer).Replace("-", ""), out uid);
                    r.Uid = uid;
                }
            } finally {
                // The card handle is always released, even on an exception, while the context
                // stays cached for the next call.
                PcscInterop.SCardDisconnect(hCard, PcscInterop.SCARD_LEAVE_CARD);
            }
            return r;
        }

        // Presence-gate check, once a minute while the reader is idle: does the reader still poll for
        // iPhones on its own? Auto-polling found OFF is turned back on.
        private static void CheckReaderPollingV2(PresenceMonitor monitor)
        {
            // Emulation mode never checks the reader's polling.
            if (_isEmulationMode) return;
            // The interval is measured from _pollingCheckUtc, which is stamped only after the
            // semaphore is taken. Returns before that point retry on the next call instead of
            // waiting a minute.
            if ((DateTime.UtcNow - _pollingCheckUtc).TotalMilliseconds < POLLING_CHECK_INTERVAL_MS) return;
            PresenceSnapshot snap = monitor?.Snapshot();
            // The check runs only on a healthy, available snapshot with nothing on the reader.
            if (snap == null || !snap.Healthy || !snap.Empty || snap.Unavailable) return; // reader busy or old service
            // Wait(0) never blocks: if a read holds the semaphore the check is skipped, and the
            // finally below releases it only when it was taken here.
            if (!_readerSemaphore.Wait(0)) return; // a read is bringing up its own contexts right now
            try {
                _pollingCheckUtc = DateTime.UtcNow;
                string reader = ResolvePiccReaderName();
                if (string.IsNullOrEmpty(reader)) return;
                int rc;
                // Both escape commands go in one call. raw[0] is judged as the option and raw[1]
                // as the type, in that order.
                byte[][] raw = PcscInterop.Escape(reader, new byte[][] { new byte[] { 0xE0, 0x00, 0x00, 0x23, 0x00 }, new byte[] { 0xE0, 0x00, 0x01, 0x20, 0x00 } }, out rc);
                // EscapeResultData can give null, which the log description shows as "?".
                byte[] optionByte = ReaderLogic.EscapeResultData(raw[0]);
                byte[] typeByte = ReaderLogic.EscapeResultData(raw[1]);
                ReaderLogic.PollingVerdict verdict = ReaderLogic.JudgePolling(optionByte, typeByte);
                string desc = "option=" + (optionByte != null ? BitConverter.ToString(optionByte).Replace("-", "") : "?")
                            + " type=" + (typeByte != null ? BitConverter.ToString(typeByte).Replace("-", "") : "?");
                switch (verdict) {
                    case ReaderLogic.PollingVerdict.PollingOff: {
                        // The value written back is derived from the option byte that was just
                        // read.
                        byte restored = ReaderLogic.PollingOptionToRestore(optionByte[0]);
                        byte[][] setRaw; int setRc;
                        setRaw = PcscInterop.Escape(reader, new byte[][] { new byte[] { 0xE0, 0x00, 0x00, 0x23, 0x01, restored } }, out setRc);
                        Console.Error.WriteLine($"[CLI] WARNING: Presence gate: reader auto-polling was OFF ({desc}) — turned it back on "
                            + $"(E0 00 00 23 01 {restored:X2}: {(setRaw[0] != null ? "ok" : PcscInterop.FormatRc(setRc))})");
                        _pollingStateLogged = null;      // report the restored state next time
                        _pollingCheckUtc = DateTime.MinValue; // confirm once, bypassing the minute cache
                        break;
                    }
                    // The warning is logged only when the gate flag flips from true to false, so a
                    // reader that stays without ECP is reported once.
                    case ReaderLogic.PollingVerdict.NoEcp:
                        if (_readerPollsForGate) Console.Error.WriteLine($"[CLI] WARNING: Presence gate: reader polling has no ECP bit ({desc}) — iPhones would not show up in PC/SC, so the VAS DLL polls until it is back");
                        _readerPollsForGate = false; break;
                    // A return to Ok is announced once on the flip. The polling description is
                    // logged again only when it differs from the last one logged.
                    case ReaderLogic.PollingVerdict.Ok: {
                        if (!_readerPollsForGate) Console.Error.WriteLine($"[CLI] Presence gate: reader polling is back ({desc}) — reads wait for PC/SC presence again");
                        _readerPollsForGate = true;
                        if (_pollingStateLogged != desc) {
                            _pollingStateLogged = desc;
                            Console.Error.WriteLine($"[CLI] Presence gate: reader polls on its own ({desc})");
                        }
                        break;
                    }
                    // Any other verdict logs the return code of the read escape at debug level
                    // only.
                    default: LogDebug($"[CLI] Presence gate: reader polling state unreadable ({PcscInterop.FormatRc(rc)})"); break;
                }
            } catch (Exception ex) {
                // An exception is only logged. The timestamp was already set, so the next attempt
                // waits a full interval.
                Console.Error.WriteLine($"[CLI] Presence gate: polling check failed: {ex.Message}");
            } finally {
                _readerSemaphore.Release();
            }
        }

        /// <summary>
        /// Clearing both the context and the reader name makes PreselectOse and ReadAppleHostV2
        /// resolve the reader and establish a new context on their next call.
        /// </summary>
        private static void DropGateContext()
        {
            // A release failure is ignored; the fields are reset either way.
            if (_gateContext != IntPtr.Zero) { try { PcscInterop.SCardReleaseContext(_gateContext); } catch { } }
            _gateContext = IntPtr.Zero;
            _gateReader = null;
        }

        // Presence→SELECT OSE without standby. The answer picks the path: an iPhone goes to the host read
        // (then the VAS DLL), an Android wallet to Google Smart Tap, anything else to the UID read.
        // A connect that fails because the reader is held elsewhere, or no answer, is retried up to five times.
        private static ReadPassInternalResult ExecuteGatedSequence(ReadCycle cycle, string atr, int triedSeq, PresenceMonitor monitor)
        {
            // attempt counts SELECT OSE tries within this cycle; the loop gives up after the
            // fifth.
            int attempt = 1;
            while (true)
            {
                // Cancellation is checked at the top of every pass, including after a wait for the
                // phone to come back.
                if (ReadCancelled(cycle))
                    return ReadPassInternalResult.Error("timeout", "Operation aborted by timeout watchdog");
                DateTime oseStart = DateTime.UtcNow;
                OsePreselect ose = PreselectOse(atr);
                // OseMs and Atr are overwritten on each attempt, so they describe the last attempt
                // only.
                cycle.OseMs = (DateTime.UtcNow - oseStart).TotalMilliseconds;
                cycle.Atr = atr ?? "";
                // The host read is tried only for an ApplePay answer with at least one parsed
                // pass-type slot; otherwise ApplePay goes straight to the DLL below.
                if (ose.Reached && ose.Answer == ReaderLogic.OseAnswer.ApplePay && AppleHostSlots().Count > 0)
                {
                    AppleHostOutcome host = ReadAppleHostV2(cycle);
                    if (host.Result != null) return host.Result;
                    // No result and no drop means the host read wants the DLL. A drop is turned
                    // into an unreached preselect below, so the retry logic runs with the host
                    // read's Rc.
                    if (!host.Dropped) return ReadIphoneWithRetryV2(cycle, monitor);
                    // Because Reached is false, the code skips the routing below and goes to the
                    // retry handling with the host read's Rc and ConnectFailed.
                    ose = new OsePreselect { Reached = false, Rc = host.Rc, ConnectFailed = host.ConnectFailed };
                }
                if (ose.Reached)
                {
                    // A non-wallet reuses the UID already read inside PreselectOse rather than
                    // reading it again.
                    if (ose.Answer == ReaderLogic.OseAnswer.NotAWallet) {
                        cycle.Path = "physical";
                        return ReadPhysicalCard(atr, cycle, ose.Uid ?? "");
                    }
                    if (ose.Answer == ReaderLogic.OseAnswer.Google) {
                        cycle.AppleSkipped = true;
                        // With no Google collector id configured, an Android wallet is read as a
                        // physical card.
                        if (_googleCollectorId == 0) {
                            cycle.Path = "physical";
                            return ReadPhysicalCard(atr, cycle, null);
                        }
                        Console.Error.WriteLine($"[CLI] Presence gate: AndroidPay answered SELECT OSE in {cycle.OseMs:F0}ms - skipping Apple VAS, trying Google Smart Tap (ATR: {atr})");
                        NoteAndroidOse(ose.OseHex, "Presence gate");
                        // A null from GoogleSequenceResult, meaning Google had nothing to report,
                        // becomes no_pass.
                        return GoogleSequenceResult(TryReadGoogleSmartTap(ose.OseHex, cycle, false), atr, cycle)
                            ?? ReadPassInternalResult.Error("no_pass", "No mobile wallet pass detected");
                    }
                    // Any other answered wallet, or ApplePay without host slots, is read through
                    // the Apple VAS DLL.
                    LogDebug($"[CLI] Presence gate: {(ose.Answer == ReaderLogic.OseAnswer.ApplePay ? "ApplePay" : "a wallet")} answered SELECT OSE in {cycle.OseMs:F0}ms");
                    return ReadIphoneWithRetryV2(cycle, monitor);
                }
                // The signed Rc is cast to uint so it compares with the hex codes below.
                uint rc = (uint)ose.Rc;
                // SCARD_F_INTERNAL_ERROR, SCARD_E_SHARING_VIOLATION, SCARD_W_REMOVED_CARD
                bool connectRefused = ose.ConnectFailed && (rc == 0x80100001u || rc == 0x8010000Bu || rc == 0x80100069u);
                PresenceSnapshot snap = monitor?.Snapshot();
                // GateItemStillThere is given the monitor state and triedSeq, the presence
                // sequence this attempt was made for.
                bool stillThere = snap != null && ReaderLogic.GateItemStillThere(snap.Healthy, snap.Present, snap.Empty, snap.PresenceSeq, triedSeq);
                Console.Error.WriteLine((connectRefused
                        ? $"[CLI] Presence gate: SCardConnect failed: [0x{rc:X8}]"
                        : "[CLI] Presence gate: SELECT OSE got no answer (" + PcscInterop.FormatRc(ose.Rc) + ")")
                    + $", attempt {attempt} — {(stillThere ? "item still on the reader, retrying it" : "waiting for the phone to come back")}");
                // Attempts 1 to 4 retry, and the fifth failure returns no_card without waiting.
                if (attempt >= 5)
                    return ReadPassInternalResult.Error("no_card", "Card or phone left the reader before it answered");
                // For the same item, the loop waits up to 800 ms in 100 ms steps while the
                // snapshot is Unavailable, then pauses 100 ms before sending SELECT OSE again.
                if (stillThere) {
                    DateTime waitUntil = DateTime.UtcNow.AddMilliseconds(800);
                    for (PresenceSnapshot s = snap; s.Unavailable && DateTime.UtcNow < waitUntil && !ReadCancelled(cycle); s = monitor.Snapshot())
                        monitor.WaitForUpdate(s.Version, 100);
                    Thread.Sleep(100);
                } else {
                    // Otherwise it waits in 250 ms steps for a new presence with a nonzero ATR
                    // that is neither unavailable nor mute and has a sequence other than triedSeq.
                    // It adopts that presence's ATR, sequence and arrival time.
                    while (true) {
                        if (ReadCancelled(cycle))
                            return ReadPassInternalResult.Error("timeout", "Operation aborted by timeout watchdog");
                        PresenceSnapshot next = monitor?.Snapshot();
                        // A missing or unhealthy monitor ends the wait with no_card instead of
                        // waiting forever.
                        if (next == null || !next.Healthy)
                            return ReadPassInternalResult.Error("no_card", "Card or phone left the reader before it answered");
                        if (next.Present && !next.Unavailable && !next.Mute && next.Atr.Length > 0 && next.PresenceSeq != triedSeq) {
                            atr = next.Atr;
                            triedSeq = next.PresenceSeq;
                            cycle.CardArrivalUtc = next.LastArrivalUtc;
                            break;
                        }
                        monitor.WaitForUpdate(next.Version, 250);
                    }
                }
                // Both branches count as one attempt before the next SELECT OSE.
                attempt++;
            }
        }

        /// <summary>
        /// Builds at most two slots, for pass type 1 then pass type 2. A slot's list index, plus
        /// one, is the pass type number used in the logs.
        /// </summary>
        private static List<(string PassId, System.Numerics.BigInteger PrivateKey)> AppleHostSlots()
        {
            // Cached for the configured pass ids and keys; rebuilt when any of them changes.
            string sig = (_applePassId1 ?? "") + "\0" + (_applePrivateKey1 ?? "") + "\0"
                       + (_applePassId2 ?? "") + "\0" + (_applePrivateKey2 ?? "");
            // The cache key joins all four settings with NUL separators, so changing any one of
            // them forces a rebuild. A cache hit returns the same list instance.
            if (_appleHostSlots != null && _appleHostSlotsFor == sig) return _appleHostSlots;
            // A pass id whose key does not parse is left out, and that pass type is left to the
            // DLL.
            List<(string PassId, System.Numerics.BigInteger PrivateKey)> rebuilt = new List<(string PassId, System.Numerics.BigInteger PrivateKey)>();
            if (!string.IsNullOrEmpty(_applePassId1) && AppleVasHost.TryParsePrivateKey(_applePrivateKey1, out System.Numerics.BigInteger k1))
                rebuilt.Add((_applePassId1, k1));
            if (!string.IsNullOrEmpty(_applePassId2) && AppleVasHost.TryParsePrivateKey(_applePrivateKey2, out System.Numerics.BigInteger k2))
                rebuilt.Add((_applePassId2, k2));
            // configured counts pass ids that are set, whether or not their keys parse. The
            // warning fires only on a rebuild, not on every cache hit.
            int configured = (string.IsNullOrEmpty(_applePassId1) ? 0 : 1) + (string.IsNullOrEmpty(_applePassId2) ? 0 : 1);
            if (rebuilt.Count < configured)
                Console.Error.WriteLine($"[CLI] WARNING: Apple VAS (host): {configured - rebuilt.Count} of {configured} configured private keys did not parse — those pass types are read through AppleVas.dll");
            _appleHostSlots = rebuilt;
            _appleHostSlotsFor = sig;
            return rebuilt;
        }

        // APDU-level Apple read on the gate connection: SELECT OSE, then GET VAS DATA per configured pass type,
        // up to four rounds. Any outcome without Result falls back to AppleVas.dll.
        private static AppleHostOutcome ReadAppleHostV2(ReadCycle cycle)
        {
            // Result is set only on a final answer. Dropped tells the caller to retry as an
            // unreached preselect; neither set means use the DLL.
            AppleHostOutcome outcome = new AppleHostOutcome();
            var slots = AppleHostSlots();
            DateTime osStart = DateTime.UtcNow;
            string sw = "";
            // Up to four rounds, with 150 ms between rounds and no pause after the last.
            const int maxRounds = 4;
            for (int round = 1; round <= maxRounds; round++)
            {
                if (ReadCancelled(cycle)) { outcome.Result = ReadPassInternalResult.Error("timeout", "Operation aborted by timeout watchdog"); return outcome; }
                // The same lazy context as PreselectOse; a failure here is reported as Dropped
                // rather than as a connect failure.
                if (_gateContext == IntPtr.Zero || string.IsNullOrEmpty(_gateReader))
                {
                    _gateReader = ResolvePiccReaderName();
                    outcome.Rc = PcscInterop.SCardEstablishContext(PcscInterop.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out _gateContext);
                    if (outcome.Rc != 0 || string.IsNullOrEmpty(_gateReader)) { DropGateContext(); outcome.Dropped = true; return outcome; }
                }
                IntPtr hCard; uint proto;
                // Each round opens a fresh card connection and sends SELECT OSE again before
                // asking for pass data.
                outcome.Rc = PcscInterop.SCardConnect(_gateContext, _gateReader, PcscInterop.SCARD_SHARE_SHARED, PcscInterop.SCARD_PROTOCOL_T0 | PcscInterop.SCARD_PROTOCOL_T1, out hCard, out proto);
                if (outcome.Rc != 0) {
                    if (ReaderLogic.GateContextIsStale(outcome.Rc)) DropGateContext();
                    // A connect failure drops the gate context only for a code that proves it
                    // stale, as in PreselectOse.
                    outcome.Dropped = true; outcome.ConnectFailed = true; return outcome;
                }
                try {
                    byte[] selectResponse = PcscInterop.Transmit(hCard, proto, ReaderLogic.SelectOseApdu, out outcome.Rc);
                    // An unanswered SELECT or GET VAS DATA counts as the phone leaving, and the
                    // caller retries it.
                    if (selectResponse == null) { outcome.Dropped = true; return outcome; }
                    string oseHex = BitConverter.ToString(selectResponse).Replace("-", "");
                    for (int i = 0; i < slots.Count; i++) {
                        // The second argument is true only for the last configured slot. With two
                        // slots, slot 1 is sent with false and slot 2 with true.
                        byte[] vasResponse = PcscInterop.Transmit(hCard, proto, AppleVasHost.BuildGetVasDataApdu(slots[i].PassId, i == slots.Count - 1), out outcome.Rc);
                        if (vasResponse == null) { outcome.Dropped = true; return outcome; }
                        sw = AppleVasHost.StatusWord(vasResponse);
                        // Status word 6984 is reported as VasUserIntervention and ends the read at
                        // once.
                        if (sw == "6984") {
                            double hms = (DateTime.UtcNow - osStart).TotalMilliseconds;
                            cycle.AppleCallbackUtc = DateTime.UtcNow; cycle.AppleMs = hms; cycle.AppleCode = CSAppleVas.ErrorCode.VasUserIntervention;
                            Console.Error.WriteLine($"[CLI] Apple VAS callback fired in {hms:F0}ms, result=VasUserIntervention, host read (pass type {i + 1}, round {round})");
                            outcome.Result = ReadPassInternalResult.UserIntervention(new {
                                status = "ok", platform = "apple", result = "user_intervention",
                                message = "Please check the phone for instruction",
                                walletStrap2DetectOSE = oseHex
                            });
                            return outcome;
                        }
                        // A rejected command returns with neither Result nor Dropped, which sends
                        // the caller to the DLL.
                        if (ReaderLogic.AppleRejectedCommand(sw)) {
                            Console.Error.WriteLine("[CLI] WARNING: Apple VAS (host): the iPhone rejected GET VAS DATA (SW " + sw + ") — reading it through AppleVas.dll instead");
                            return outcome; // DLL path
                        }
                        // With no cryptogram, the loop moves to the next slot; after the last slot
                        // the round ends.
                        byte[] cryptogram = AppleVasHost.FindCryptogram(vasResponse);
                        if (cryptogram != null) {
                            double vMs = (DateTime.UtcNow - osStart).TotalMilliseconds;
                            cycle.AppleCallbackUtc = DateTime.UtcNow; cycle.AppleMs = vMs;
                            // Presence time is refreshed as soon as a cryptogram arrives, even if
                            // it then fails to decrypt.
                            _lastPresenceUtc = DateTime.UtcNow;
                            // The cryptogram is decrypted only with the key of the slot whose GET
                            // VAS DATA returned it.
                            if (AppleVasHost.TryDecrypt(cryptogram, slots[i].PassId, slots[i].PrivateKey, out string json, out long timestamp)) {
                                cycle.AppleCode = CSAppleVas.ErrorCode.VasNoError; cycle.Path = "apple";
                                Console.Error.WriteLine($"[CLI] Apple VAS callback fired in {vMs:F0}ms, result=VasNoError, host read (pass type {i + 1}, round {round})");
                                outcome.Result = ReadPassInternalResult.Success(new {
                                    status = "ok", platform = "apple", response = json, passTypeId = timestamp, walletStrap2DetectOSE = oseHex
                                });
                                return outcome;
                            }
                            // The data did not open with this key: let the DLL read and report it.
                            Console.Error.WriteLine($"[CLI] WARNING: Apple VAS (host): the iPhone sent pass type {i + 1}'s data but it did not decrypt with that key — reading it through AppleVas.dll instead");
                            return outcome; // DLL path
                        }
                    }
                } finally { PcscInterop.SCardDisconnect(hCard, PcscInterop.SCARD_LEAVE_CARD); }
                // The disconnect in finally has already run, so the pause happens with no card
                // handle open.
                if (round < maxRounds) Thread.Sleep(150);
            }
            double totalMs = (DateTime.UtcNow - osStart).TotalMilliseconds;
            // After all rounds, two or more slots hand over to the DLL once, unless the read was
            // cancelled. A single slot, or a cancelled read, ends as VasFileNotFound.
            if (slots.Count >= 2 && !ReadCancelled(cycle)) {
                Console.Error.WriteLine($"[CLI] WARNING: Apple VAS (host): no data for either of the {slots.Count} pass types in {totalMs:F0}ms (last SW {sw}) — asking once through AppleVas.dll");
                return outcome;
            }
            // Timing and code are recorded as if the Apple callback had fired, so the cycle
            // reports match the DLL path.
            cycle.AppleCallbackUtc = DateTime.UtcNow; cycle.AppleMs = totalMs;
            cycle.AppleCode = CSAppleVas.ErrorCode.VasFileNotFound;
            Console.Error.WriteLine($"[CLI] Apple VAS callback fired in {totalMs:F0}ms, result=VasFileNotFound, host read — no pass of the {slots.Count} configured type(s) on this iPhone (last SW {sw}, {maxRounds} rounds)");
            outcome.Result = ReadPassInternalResult.Error("apple_error", "VasFileNotFound");
            return outcome;
        }

        // Apple read through the VAS DLL with a short silence cap. A silence that Abort stopped while the
        // phone is still on the reader gets one retry on the same instance; a call that ignored Abort, or a
        // retry that times out again, marks the instance for replacement.
        private static ReadPassInternalResult ReadIphoneWithRetryV2(ReadCycle cycle, PresenceMonitor monitor)
        {
            // The first DLL call is capped at V2_APPLE_SILENT_MS of silence. Any outcome other
            // than apple_silent is returned unchanged.
            ReadPassInternalResult r = ExecuteReadPassSequence(cycle, null, null, V2_APPLE_SILENT_MS);
            if (r.ErrorCode != "apple_silent") return r;
            // The message "stopped" marks a silence that Abort ended; any other apple_silent
            // message means the call ignored Abort.
            bool aborted = r.ErrorMessage == "stopped";
            PresenceSnapshot snap = monitor?.Snapshot();
            bool applePresent = snap != null && snap.Healthy && snap.Present && !snap.Empty;
            // An instance that ignored Abort is marked suspect even when the phone has left.
            if (!aborted) _appleInstanceSuspect = true;
            Console.Error.WriteLine($"[CLI] WARNING: Presence gate: Apple VAS silent for {V2_APPLE_SILENT_MS}ms with an iPhone on the reader — "
                + (!aborted ? "the call ignored Abort; marking the instance for replacement"
                   : applePresent ? "aborted, retrying once on the same instance" : "aborted; the phone has left"));
            // There is no retry if Abort was ignored, the phone is gone or the cycle was
            // cancelled; all three return a timeout.
            if (!aborted || !applePresent || ReadCancelled(cycle))
                return ReadPassInternalResult.Error("timeout", "Apple VAS silent");
            // The retry deadline is the earlier of now + 2 s and detection + 6 s. For a card
            // detected at T and now T+4.5 s, that is min(T+6.5 s, T+6 s) = T+6 s.
            DateTime budgetEnd = cycle.CardDetectedUtc.AddMilliseconds(6000);
            DateTime retryEnd = DateTime.UtcNow.AddMilliseconds(2000);
            cycle.GoogleRetryUntilUtc = retryEnd < budgetEnd ? retryEnd : budgetEnd;
            // The retry runs with a silence cap of 0, bounded by the deadline just set.
            ReadPassInternalResult r2 = ExecuteReadPassSequence(cycle, null, null, 0);
            // A retry that times out again marks the instance suspect; other failures leave it as
            // is.
            if (!r2.IsSuccess && r2.ErrorCode == "timeout") _appleInstanceSuspect = true;
            return r2;
        }

        // Records a presence that ended without an answer; reports once when a card has parked on the reader.
        private static void ObserveUnreachableItemV2(PresenceSnapshot s)
        {
            // A null snapshot is ignored.
            if (s == null) return;
            // The park report is made only when ObserveFailure returns true. It schedules a
            // recheck after V2_PARKED_RECHECK_MS and leaves a report pending.
            if (_parked.ObserveFailure(s.PresenceSeq, s.Atr, DateTime.UtcNow, s.LastArrivalUtc)) {
                _parkedRecheckUtc = DateTime.UtcNow.AddMilliseconds(V2_PARKED_RECHECK_MS);
                _parkedReportPending = true;
                Console.Error.WriteLine($"[CLI] WARNING: card_parked — a card or phone (ATR: {(s.Atr.Length > 0 ? s.Atr : "none")}{(s.Mute ? ", MUTE" : "")}) has sat on the reader for {(DateTime.UtcNow - s.LastArrivalUtc).TotalSeconds:F0}s through {_parked.Streak} polls without answering PC/SC; waiting for it to be removed");
            }
        }

        // Apple VAS first, then Google Smart Tap, then the UID of a storage card.
        private static ReadPassInternalResult ExecuteReadPassSequence(ReadCycle cycle = null, string fastPathAtr = null, string knownAndroidAtr = null, int appleSilentMs = 0)
        {
            // oseHex and atr are filled by TryReadAppleVas through ref and then reused for the
            // Google and UID steps.
            string oseHex = "";
            string atr = "";
            // Legacy timing skips this early cancellation check and both fast paths below.
            if (!_legacyTiming && ReadCancelled(cycle))
                return ReadPassInternalResult.Error("timeout", "Operation aborted by timeout watchdog");
            // A storage-card ATR known in advance goes straight to the UID read, skipping both
            // wallets.
            if (!_legacyTiming && !string.IsNullOrEmpty(fastPathAtr)) {
                Console.Error.WriteLine("[CLI] Storage-card ATR already on the reader (" + fastPathAtr + ") — skipping Apple VAS and Google Smart Tap, reading the UID directly");
                if (cycle != null) cycle.Path = "physical-fast";
                return ReadPhysicalCard(fastPathAtr, cycle, null);
            }
            if (!_legacyTiming && !string.IsNullOrEmpty(knownAndroidAtr)) {
                Console.Error.WriteLine("[CLI] Android phone still on the reader (its wallet answered AndroidPay in this presence), skipping Apple VAS - trying Google Smart Tap (ATR: " + knownAndroidAtr + ")");
                if (cycle != null) {
                    cycle.AppleSkipped = true;
                    cycle.Atr = knownAndroidAtr;
                }
                // An empty OSE answer is passed, since no SELECT OSE was made in this call.
                return GoogleSequenceResult(TryReadGoogleSmartTap("", cycle, false), knownAndroidAtr, cycle)
                    ?? ReadPassInternalResult.Error("no_pass", "No mobile wallet pass detected");
            }
            (bool appleOk, string appleJson, long timestamp, string appleError, string appleMessage) = TryReadAppleVas(ref oseHex, ref atr, cycle, appleSilentMs);
            // This check runs under legacy timing as well, where ReadCancelled reads only the
            // global flag.
            if (ReadCancelled(cycle))
                return ReadPassInternalResult.Error("timeout", "Operation aborted by timeout watchdog");
            // apple_silent is passed up unchanged so ReadIphoneWithRetryV2 can decide whether to
            // retry.
            if (appleError == "apple_silent")
                return ReadPassInternalResult.Error("apple_silent", appleMessage);
            if (appleOk) {
                if (cycle != null) cycle.Path = "apple";
                return ReadPassInternalResult.Success(new {
                    status = "ok", platform = "apple", response = appleJson, passTypeId = timestamp, walletStrap2DetectOSE = oseHex
                });
            }
            // A user-intervention answer from Apple ends the sequence, with no Google attempt.
            if (appleError == "user_intervention") {
                return ReadPassInternalResult.UserIntervention(new {
                    status = "ok", platform = "apple", result = "user_intervention",
                    message = "Please check the phone for instruction",
                    walletStrap2DetectOSE = oseHex
                });
            }
            // Google is tried only when Apple reported other_card or no_config. Every other Apple
            // error is returned as is.
            if (appleError == "other_card" || appleError == "no_config") {
                if (ReadCancelled(cycle))
                    return ReadPassInternalResult.Error("timeout", "Operation aborted by timeout watchdog");
                // With other_card and a storage-card ATR, Google is skipped and the UID is read;
                // legacy timing does not take this shortcut.
                if (!_legacyTiming && appleError == "other_card" && ReaderLogic.IsStorageCardAtr(atr)) {
                    Console.Error.WriteLine("[CLI] Storage-card ATR (" + atr + ") — skipping Google Smart Tap, reading the UID");
                    if (cycle != null) cycle.Path = "physical";
                    return ReadPhysicalCard(atr, cycle, null);
                }
                // A null Google result falls through and reports Apple's own error.
                ReadPassInternalResult google = GoogleSequenceResult(TryReadGoogleSmartTap(oseHex, cycle, false), atr, cycle);
                if (google != null) return google;
            }
            // An empty Apple error with no success ends as no_pass.
            if (!string.IsNullOrEmpty(appleError))
                return ReadPassInternalResult.Error(appleError, appleMessage ?? "Unknown error");
            return ReadPassInternalResult.Error("no_pass", "No mobile wallet pass detected");
        }

        // Maps a Google Smart Tap outcome to a read result; null when Google found nothing to report.
        private static ReadPassInternalResult GoogleSequenceResult((bool success, string payload, List<object> records, string errorCode, string errorMessage) googleResult, string atr, ReadCycle cycle)
        {
            // Cancellation wins over any Google outcome, including a success.
            if (ReadCancelled(cycle))
                return ReadPassInternalResult.Error("timeout", "Operation aborted by timeout watchdog");
            if (googleResult.success) {
                if (cycle != null) cycle.Path = "google";
                return ReadPassInternalResult.Success(new {
                    status = "ok", platform = "google", response = googleResult.payload, passes = googleResult.records
                });
            }
            if (googleResult.errorCode == "user_intervention") {
                return ReadPassInternalResult.UserIntervention(new {
                    status = "ok", platform = "google", result = "user_intervention",
                    message = "Please check the phone for instruction"
                });
            }
            // other_card or not_configured leads to a UID read only when an ATR is known; without
            // one the error code is returned below.
            if (googleResult.errorCode == "other_card" || googleResult.errorCode == "not_configured") {
                if (!string.IsNullOrEmpty(atr)) {
                    if (ReadCancelled(cycle))
                        return ReadPassInternalResult.Error("timeout", "Operation aborted by timeout watchdog");
                    if (cycle != null) cycle.Path = "physical";
                    return ReadPhysicalCard(atr, cycle, null);
                }
            }
            // A missing message becomes "Google SmartTap error".
            if (!string.IsNullOrEmpty(googleResult.errorCode))
                return ReadPassInternalResult.Error(googleResult.errorCode, googleResult.errorMessage ?? "Google SmartTap error");
            // Null means neither success nor an error code, so callers substitute their own
            // no_pass.
            return null;
        }

        // A read is cancelled by the global abort flag, by its own cycle's abort, or once a newer cycle took over.
        private static bool ReadCancelled(ReadCycle cycle)
        {
            // Under legacy timing, or with no cycle, only the global flag counts.
            if (_legacyTiming || cycle == null) return _readPassAborted;
            // A cycle counts as superseded as soon as _currentCycle refers to another instance.
            return _readPassAborted || cycle.IsAborted || !ReferenceEquals(cycle, _currentCycle);
        }
    }
}
