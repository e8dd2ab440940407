/*
 * Drives the gated read path and its cleanup around a PC/SC reader. ExecuteGatedSequence
 * preselects each presence with PreselectOse, routes the answer to a host, wallet,
 * card-behind-phone or physical-card read, and retries up to five attempts while the
 * PresenceMonitor waits for the item to answer or for a new one. After a read, CleanupAfterReadV2
 * aborts both VAS instances, drains their last tasks and decides whether to recreate one. The
 * field is switched off over the shared gate context and brought back by a background thread, with
 * _fieldLock, _fieldOffPending and _fieldRestoreThreads shared between FieldOffBrieflyV2,
 * RestoreFieldV2 and the waiters, while CheckReaderPollingV2 and ReaderStateOnCardV2 repair the
 * reader's polling and ContinueLtpkSelfHeal retries a pending LTPK write and persists its
 * provisioning record.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GoogleVasAPI;

namespace CalraTro
{
    internal partial class Program
    {
        /// <summary>
        /// Runs one step of a pending LTPK rewrite per call and does nothing unless _ltpkRewrite is
        /// pending and key bytes are stored. The written flag is read again after the recreation
        /// path, so whichever call sets it leads on to the success branch.
        /// </summary>
        private static void ContinueLtpkSelfHeal()
        {
            if (!_ltpkRewrite.Pending || _googleStoredLtpkBytes == null)
            {
                return;
            }

            if (!_googleLtpkWrittenToHardware)
            {
                // The return value picks the path: when true only the existing instance is
                // recreated; when false a fresh instance is also built through GetGoogleVas and a
                // second attempt is taken before the flag is judged.
                bool attemptTaken = _ltpkRewrite.TakeAttemptSinceReview();
                if (_googleVas != null)
                {
                    // Recreation is forced whenever an instance exists, whatever attemptTaken
                    // says.
                    ForceVasRecreation("google", 1000);
                }
                if (!attemptTaken)
                {
                    GetGoogleVas();
                    _ltpkRewrite.TakeAttemptSinceReview();
                    // A fresh instance that still has not written the key is aborted, disposed and
                    // cleared, errors ignored, so the next call starts with no instance.
                    if (!_googleLtpkWrittenToHardware)
                    {
                        try
                        {
                            _googleVas?.Abort();
                        }
                        catch
                        {
                        }
                        try
                        {
                            _googleVas?.Dispose();
                        }
                        catch
                        {
                        }
                        _googleVas = null;
                    }
                }
                if (!_googleLtpkWrittenToHardware)
                {
                    // Failed() decides whether this was the last allowed try; either way the
                    // method returns, and later polls come back here only while Pending stays
                    // true.
                    bool gaveUp = _ltpkRewrite.Failed();
                    Console.Error.WriteLine(gaveUp
                        ? string.Format("[CLI] WARNING: LTPK self-heal: secure-element write FAILED ({0}/{1}) — giving up; no further LTPK writes until the next set_ltpk, which writes it (the record stays invalidated)", _ltpkRewrite.Attempts, LtpkRewrite.MaxAttempts)
                        : string.Format("[CLI] WARNING: LTPK self-heal: secure-element write FAILED ({0}/{1}) — retrying on the next poll", _ltpkRewrite.Attempts, LtpkRewrite.MaxAttempts));
                    return;
                }
            }

            // Reached directly when the flag was already set on entry, or when one of the steps
            // above set it.
            _ltpkRewrite.Succeeded();
            string readerName = ReaderLogic.ReaderNameToPersist(ResolvePiccReaderName(), null);
            string unitId = ReaderIdentity.ResolveUnitId();
            // saved is false without calling SaveLtpkProvisioning when no reader name is to be
            // persisted; a null unit id is stored as an empty string but logged as unknown. The
            // record ties reader, collector id, version and the SHA-256 of the stored key bytes
            // together.
            bool saved = readerName != null && SaveLtpkProvisioning(new LtpkProvisioningRecord
            {
                ReaderName = readerName,
                CollectorId = _googleStoredCollectorIdForLtpk,
                LtpkVersion = _googleStoredLtpkVersion,
                LtpkSha256 = ReaderLogic.Sha256Hex(_googleStoredLtpkBytes),
                ReaderUnitId = unitId ?? ""
            });
            Console.Error.WriteLine(string.Format("[CLI] LTPK self-heal: secure-element write done for collectorId={0} version={1} on unit '{2}' ({3})",
                _googleStoredCollectorIdForLtpk, _googleStoredLtpkVersion, unitId ?? "unknown",
                saved ? "provisioning record rewritten" : "provisioning record not saved"));
            // Blocks the caller for 300 ms on every successful pass, including when the key was
            // already written on entry.
            Thread.Sleep(300);
        }

        /// <summary>
        /// Cleans up after one read according to kind. Both aborts run first and swallow exceptions
        /// so a faulted instance cannot stop the drain. Success and Gentle only drain and keep both
        /// instances; other kinds go further only when readerQuiet is true, then disconnect
        /// _appleVas if its task finished and choose between doing nothing (Timeout), a counted
        /// recreation (Protocol) or recreating _googleVas if its task still runs.
        /// </summary>
        private static void CleanupAfterReadV2(CleanupKind kind, string protocolType, PresenceSnapshot s0, PresenceMonitor monitor, bool readerQuiet)
        {
            try
            {
                _appleVas?.Abort();
            }
            catch
            {
            }
            try
            {
                _googleVas?.Abort();
            }
            catch
            {
            }

            bool gentle = kind == CleanupKind.Success || kind == CleanupKind.Gentle;
            if (kind == CleanupKind.Success)
            {
                Console.Error.WriteLine(string.Format("[CLI] Successful read — VAS removal procedures aborted, draining ≤{0}ms (keeping instances alive)", V2_SUCCESS_DRAIN_MS));
            }

            bool appleDone, googleDone;
            // The drain label is the lower-cased enum name, e.g. CleanupKind.Timeout logs as
            // "timeout drain".
            DrainVasTasksV2(gentle ? V2_SUCCESS_DRAIN_MS : V2_OTHER_DRAIN_MS, kind.ToString().ToLowerInvariant(), out appleDone, out googleDone);
            if (gentle)
            {
                return;
            }
            if (!readerQuiet)
            {
                return;
            }

            // Disconnect is only attempted once the drained _appleVas task has finished, so it is
            // not called while that task still runs.
            if (appleDone)
            {
                try
                {
                    _appleVas?.Disconnect();
                }
                catch
                {
                }
            }

            // A plain timeout never recreates, even with a task still running; it only leaves a
            // debug note.
            if (kind == CleanupKind.Timeout)
            {
                if (!googleDone)
                {
                    LogDebug("[CLI] Timeout cleanup: background Google task still running — no recreation on a plain timeout");
                }
                return;
            }

            if (kind == CleanupKind.Protocol)
            {
                PresenceSnapshot settled = SettledSnapshot(monitor, V2_SETTLE_AFTER_MS);
                // phoneStayed needs a known slot state both at the read start (s0) and after
                // settling; an RF dropout under that condition is a plain retry that leaves both
                // failure counters untouched.
                bool phoneStayed = StateOf(s0) != SlotState.Unknown && StateOf(settled) != SlotState.Unknown;
                if (phoneStayed && ReaderLogic.IsRfDropout(s0.Present, s0.PresenceSeq, settled.Present, settled.Empty, settled.PresenceSeq))
                {
                    Console.Error.WriteLine("[CLI] VAS protocol failure (" + protocolType + ") as the phone left/re-entered the field — RF link loss, plain retry (no recreation)");
                    return;
                }

                // Counters are per protocol and are reset only by a recreation here; any
                // protocolType other than "apple" counts against the _googleVas counter. With a
                // threshold of 3, failures 1 and 2 only log, failure 3 recreates unless
                // VasRecentlyRecreated() is true, in which case the count stays at 3 and failure 4
                // tries again.
                int failures;
                if (protocolType == "apple")
                {
                    failures = ++_consecutiveAppleProtocolFailures;
                }
                else
                {
                    failures = ++_consecutiveGoogleProtocolFailures;
                }

                bool overThreshold = failures >= CONSECUTIVE_FAILURES_BEFORE_RECREATE;
                bool tooSoon = VasRecentlyRecreated();
                if (overThreshold && !tooSoon)
                {
                    Console.Error.WriteLine(string.Format("[CLI] VAS protocol failure ({0}, #{1} in a row, {2}) — recreating to clear poisoned state",
                        protocolType, failures, phoneStayed ? "phone stayed in the field" : "presence unknown"));
                    ForceVasRecreation(protocolType, 1000);
                    if (protocolType == "apple")
                    {
                        _consecutiveAppleProtocolFailures = 0;
                        return;
                    }
                    _consecutiveGoogleProtocolFailures = 0;
                    return;
                }

                Console.Error.WriteLine(string.Format("[CLI] VAS protocol failure ({0}, #{1}) — NOT recreating (threshold={2}, tooSoon={3}); retrying with existing instance",
                    protocolType, failures, CONSECUTIVE_FAILURES_BEFORE_RECREATE, tooSoon));
                return;
            }

            // Remaining kinds (not Success, Gentle, Timeout or Protocol): a still-running
            // _googleVas task makes that instance alone be recreated, unless a recreation happened
            // recently.
            if (!googleDone)
            {
                if (VasRecentlyRecreated())
                {
                    Console.Error.WriteLine("[CLI] Non-success cleanup: background Google task still running - draining only (recent recreation)");
                    return;
                }
                Console.Error.WriteLine("[CLI] Non-success cleanup: background Google task still running - recreating Google VAS only to prevent VasBusy cascade");
                ForceVasRecreation("google", 1000);
            }
        }

        /// <summary>
        /// Waits for the last recorded _googleVas and _appleVas tasks within one shared budget of
        /// maxMs. The task fields are copied first, so tasks started later are not waited for, and
        /// a null or completed task counts as done without waiting. The _googleVas task gets the
        /// whole budget and the _appleVas task what remains: maxMs 500 with 320 ms spent leaves 180
        /// ms, and if the first wait uses it all the second gets 0.
        /// </summary>
        private static void DrainVasTasksV2(int maxMs, string why, out bool appleDone, out bool googleDone)
        {
            DateTime started = DateTime.Now;
            Task googleTask = _lastGoogleTask;
            Task appleTask = _lastAppleTask;

            googleDone = googleTask == null || googleTask.IsCompleted || SafeWait(googleTask, maxMs);
            int remainingMs = Math.Max(0, maxMs - (int)(DateTime.Now - started).TotalMilliseconds);
            appleDone = appleTask == null || appleTask.IsCompleted || SafeWait(appleTask, remainingMs);

            double elapsedMs = (DateTime.Now - started).TotalMilliseconds;
            if (!appleDone || !googleDone)
            {
                Console.Error.WriteLine(string.Format("[CLI] WARNING: Background VAS tasks still running after {0:F0}ms ({1} drain, cap {2}ms; apple={3}, google={4}) — the next poll aborts them again and waits ≤{5}ms for them before its own read",
                    elapsedMs, why, maxMs, appleDone ? "done" : "running", googleDone ? "done" : "running", V2_PREREAD_BARRIER_MS));
                return;
            }
            // Drains finishing under 5 ms are not logged.
            if (elapsedMs >= 5d)
            {
                LogDebug(string.Format("[CLI] Background VAS tasks finished in {0:F0}ms ({1} drain)", elapsedMs, why));
            }
        }

        /// <summary>
        /// Connects to whatever sits in the field and sends SELECT OSE unless the ATR marks a
        /// storage card. Reached tells whether the item was talked to; a storage-card ATR counts as
        /// reached without any APDU, leaving Answer at its default. Rc holds the last PC/SC or
        /// transmit code, and ConnectFailed is set only when SCardConnect fails.
        /// </summary>
        private static OsePreselect PreselectOse(string atr)
        {
            OsePreselect result = new OsePreselect();
            // The gate context and reader name are created lazily and kept across calls; a failure
            // to set up either drops both so the next call starts again, and Rc can then be 0 with
            // Reached false when only the reader name was missing.
            if (_gateContext == IntPtr.Zero || string.IsNullOrEmpty(_gateReader))
            {
                _gateReader = ResolvePiccReaderName();
                result.Rc = PcscInterop.SCardEstablishContext(PcscInterop.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out _gateContext);
                if (result.Rc != 0 || string.IsNullOrEmpty(_gateReader))
                {
                    DropGateContext();
                    return result;
                }
            }

            IntPtr card;
            uint protocol;
            result.Rc = PcscInterop.SCardConnect(_gateContext, _gateReader, PcscInterop.SCARD_SHARE_SHARED, PcscInterop.SCARD_PROTOCOL_T0 | PcscInterop.SCARD_PROTOCOL_T1, out card, out protocol);
            if (result.Rc != 0)
            {
                result.ConnectFailed = true;
                // Only codes accepted by GateContextIsStale drop the context; other connect
                // failures keep it for the next attempt.
                if (ReaderLogic.GateContextIsStale(result.Rc))
                {
                    DropGateContext();
                }
                return result;
            }

            try
            {
                if (!ReaderLogic.IsStorageCardAtr(atr))
                {
                    byte[] response = PcscInterop.Transmit(card, protocol, ReaderLogic.SelectOseApdu, out result.Rc);
                    // No response leaves Reached false; the finally block still disconnects.
                    if (response == null)
                    {
                        return result;
                    }
                    if (response.Length >= 2)
                    {
                        // SelectSw is the status word from the last two bytes, e.g. a response
                        // ending 6A 81 gives "6A81".
                        result.SelectSw = string.Format("{0:X2}{1:X2}", response[response.Length - 2], response[response.Length - 1]);
                    }
                    result.Answer = ReaderLogic.ClassifyOseAnswer(response, out result.OseHex);
                }
                result.Reached = true;

                // Only a NotAWallet answer triggers GET UID; Uid stays empty when the transmit
                // returns nothing, otherwise it is whatever TryParseGetUidResponse yields from the
                // hex text.
                if (result.Answer == ReaderLogic.OseAnswer.NotAWallet)
                {
                    byte[] uidResponse = PcscInterop.Transmit(card, protocol, ReaderLogic.GetUidApdu, out result.Rc);
                    string uid = "";
                    if (uidResponse != null)
                    {
                        ReaderLogic.TryParseGetUidResponse(BitConverter.ToString(uidResponse).Replace("-", ""), out uid);
                    }
                    result.Uid = uid;
                }
            }
            finally
            {
                // SCARD_LEAVE_CARD leaves the card as it is, so the read that follows connects to
                // it in the same state.
                PcscInterop.SCardDisconnect(card, PcscInterop.SCARD_LEAVE_CARD);
            }
            return result;
        }

        /// <summary>
        /// Checks and repairs the reader's own polling settings at most once per
        /// POLLING_CHECK_INTERVAL_MS, and only while the monitor reports a healthy, available,
        /// empty slot, so it runs between items. The semaphore is taken without waiting; when a
        /// read holds it the check is skipped and, since _pollingCheckUtc is stamped only after the
        /// take, retried on the next call. _readerPollsForGate is set true after Ok, false after
        /// NoEcp, unchanged otherwise.
        /// </summary>
        private static void CheckReaderPollingV2(PresenceMonitor monitor)
        {
            if (_isEmulationMode)
            {
                return;
            }
            if ((DateTime.UtcNow - _pollingCheckUtc).TotalMilliseconds < POLLING_CHECK_INTERVAL_MS)
            {
                return;
            }

            PresenceSnapshot snapshot = monitor?.Snapshot();
            if (snapshot == null || !snapshot.Healthy || !snapshot.Empty || snapshot.Unavailable)
            {
                return;
            }
            if (!_readerSemaphore.Wait(0))
            {
                return;
            }

            try
            {
                _pollingCheckUtc = DateTime.UtcNow;
                string reader = ResolvePiccReaderName();
                if (string.IsNullOrEmpty(reader))
                {
                    return;
                }

                int rc;
                // One escape call carries three reads, used by index as option (0), type (1) and
                // field status (2).
                byte[][] results = PcscInterop.Escape(reader, new byte[][]
                {
                    new byte[] { 0xE0, 0x00, 0x00, 0x23, 0x00 },
                    new byte[] { 0xE0, 0x00, 0x01, 0x20, 0x00 },
                    new byte[] { 0xE0, 0x00, 0x00, 0x25, 0x00 }
                }, out rc);

                byte[] fieldStatus = ReaderLogic.EscapeResultData(results[2]);
                // A single zero status byte is switched back on only while no deliberate field-off
                // is pending, so this does not undo FieldOffBrieflyV2 before its restore is due.
                if (fieldStatus != null && fieldStatus.Length == 1 && fieldStatus[0] == 0 && !_fieldOffPending)
                {
                    int onRc;
                    byte[][] onResults = PcscInterop.Escape(reader, new byte[][] { RfOnWithPollingEscape }, out onRc);
                    Console.Error.WriteLine("[CLI] WARNING: Presence gate: the reader's field was OFF — switched it back on (E0 00 00 25 01 01: " + (onResults[0] != null ? "ok" : PcscInterop.FormatRc(onRc)) + ")");
                }

                byte[] option = ReaderLogic.EscapeResultData(results[0]);
                byte[] type = ReaderLogic.EscapeResultData(results[1]);
                ReaderLogic.PollingVerdict verdict = ReaderLogic.JudgePolling(option, type);
                string state = "option=" + (option != null ? BitConverter.ToString(option).Replace("-", "") : "?")
                    + " type=" + (type != null ? BitConverter.ToString(type).Replace("-", "") : "?");

                switch (verdict)
                {
                    case ReaderLogic.PollingVerdict.PollingOff:
                        // Restoring resets _pollingCheckUtc to MinValue so the next call checks
                        // again at once, and clears _pollingStateLogged so the Ok state gets
                        // logged anew.
                        byte restore = ReaderLogic.PollingOptionToRestore(option[0]);
                        int restoreRc;
                        byte[][] restoreResults = PcscInterop.Escape(reader, new byte[][] { new byte[] { 0xE0, 0x00, 0x00, 0x23, 0x01, restore } }, out restoreRc);
                        Console.Error.WriteLine("[CLI] WARNING: Presence gate: reader auto-polling was OFF (" + state + ") — turned it back on "
                            + string.Format("(E0 00 00 23 01 {0:X2}: {1})", restore, restoreResults[0] != null ? "ok" : PcscInterop.FormatRc(restoreRc)));
                        _pollingStateLogged = null;
                        _pollingCheckUtc = DateTime.MinValue;
                        break;
                    case ReaderLogic.PollingVerdict.NoEcp:
                        // NoEcp and Ok log their warnings only when _readerPollsForGate changes,
                        // so a steady state does not repeat them.
                        if (_readerPollsForGate)
                        {
                            Console.Error.WriteLine("[CLI] WARNING: Presence gate: reader polling has no ECP bit (" + state + ") — iPhones would not show up in PC/SC, so the VAS DLL polls until it is back");
                        }
                        _readerPollsForGate = false;
                        break;
                    case ReaderLogic.PollingVerdict.Ok:
                        if (!_readerPollsForGate)
                        {
                            Console.Error.WriteLine("[CLI] Presence gate: reader polling is back (" + state + ") — reads wait for PC/SC presence again");
                        }
                        _readerPollsForGate = true;
                        // The option/type text is logged again whenever it differs from the last
                        // logged one.
                        if (_pollingStateLogged != state)
                        {
                            _pollingStateLogged = state;
                            Console.Error.WriteLine("[CLI] Presence gate: reader polls on its own (" + state + ")");
                        }
                        break;
                    default:
                        LogDebug("[CLI] Presence gate: reader polling state unreadable (" + PcscInterop.FormatRc(rc) + ")");
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[CLI] Presence gate: polling check failed: " + ex.Message);
            }
            finally
            {
                _readerSemaphore.Release();
            }
        }

        /// <summary>
        /// Releases the shared gate context and forgets the reader name; both are cleared even when
        /// the release throws, which makes PreselectOse and SwitchFieldOffOnCardV2 set them up
        /// again.
        /// </summary>
        private static void DropGateContext()
        {
            if (_gateContext != IntPtr.Zero)
            {
                try
                {
                    PcscInterop.SCardReleaseContext(_gateContext);
                }
                catch
                {
                }
            }
            _gateContext = IntPtr.Zero;
            _gateReader = null;
        }

        /// <summary>
        /// Runs up to five preselect attempts for one read cycle and returns the first routed read
        /// or an error. answeredOnce survives presence changes, while preselects and allStale
        /// restart when a new presence is adopted. Between failed attempts it either waits for an
        /// unavailable snapshot to clear while the item stays, or blocks until a different presence
        /// with an ATR arrives and takes over its ATR and sequence.
        /// </summary>
        private static ReadPassInternalResult ExecuteGatedSequence(ReadCycle cycle, string atr, int triedSeq, PresenceMonitor monitor)
        {
            bool answeredOnce = false;
            int preselects = 0;
            bool allStale = true;
            int attempt = 1;

            while (true)
            {
                if (ReadCancelled(cycle))
                {
                    return ReadPassInternalResult.Error("timeout", "Operation aborted by timeout watchdog");
                }

                DateTime started = DateTime.UtcNow;
                // cycle.OseMs covers only the preselect, including any context setup inside it.
                OsePreselect pre = PreselectOse(atr);
                preselects++;
                cycle.OseMs = (DateTime.UtcNow - started).TotalMilliseconds;
                cycle.Atr = atr ?? "";

                if (pre.Reached)
                {
                    answeredOnce = true;
                    cycle.Answered = true;
                    _stale.NoteAnswer(DateTime.UtcNow);
                    // A reached item can still be a stale presence; cycle.Stale records that the
                    // read goes through it.
                    if (_stale.IsStale(triedSeq, atr))
                    {
                        cycle.Stale = "ReadThrough";
                    }
                }

                // Any value of CYTENO_APPLE_HOST other than "0", including none, allows the host
                // read.
                if (pre.Reached && pre.Answer == ReaderLogic.OseAnswer.Apple && AppleHostSlots().Count > 0
                    && Environment.GetEnvironmentVariable("CYTENO_APPLE_HOST") != "0")
                {
                    AppleHostOutcome host = ReadAppleHostV2(cycle);
                    // A same-iPhone outcome holds the current presence, a real success ends the
                    // session with a short field-off, and any result is returned. Without a
                    // result, a dropped item falls through as an unreached preselect carrying the
                    // host's codes, while a kept one goes to the retrying iPhone read.
                    if (host.SameIphone)
                    {
                        HoldSameIphoneV2(triedSeq, atr);
                    }
                    else if (host.Result != null && host.Result.IsSuccess && !host.Result.IsUserIntervention)
                    {
                        EndIphoneSessionV2(host.Payload, host.FieldOff, host.FieldOffRc);
                    }
                    if (host.Result != null)
                    {
                        return host.Result;
                    }
                    if (!host.Dropped)
                    {
                        return ReadIphoneWithRetryV2(cycle, monitor);
                    }
                    pre = new OsePreselect { Reached = false, Rc = host.Rc, ConnectFailed = host.ConnectFailed };
                }

                if (pre.Reached)
                {
                    ReaderLogic.OseAnswer answer = pre.Answer;
                    if (answer == ReaderLogic.OseAnswer.Google)
                    {
                        // With _googleCollectorId at 0 the Smart Tap read is skipped and the item
                        // is read as a physical card with a null UID and the stale flag false.
                        if (_googleCollectorId == 0u)
                        {
                            cycle.AppleSkipped = true;
                            cycle.Path = "physical";
                            return ReadPhysicalCard(atr, cycle, null, false);
                        }
                        cycle.AppleSkipped = true;
                        Console.Error.WriteLine(string.Format("[CLI] Presence gate: AndroidPay answered SELECT OSE in {0:F0}ms - skipping Apple VAS, trying Google Smart Tap (ATR: {1})", cycle.OseMs, atr));
                        NoteAndroidOse(pre.OseHex, StaleCycleBy);
                        // A null result from GoogleSequenceResult becomes a no_pass error.
                        return GoogleSequenceResult(TryReadGoogleSmartTap(pre.OseHex, cycle, false), atr, cycle)
                            ?? ReadPassInternalResult.Error("no_pass", "No mobile wallet pass detected");
                    }
                    if (answer == ReaderLogic.OseAnswer.NotAWallet)
                    {
                        cycle.Path = "physical";
                        // A card-behind-phone ATR takes its own path outside emulation mode; other
                        // NotAWallet items are read with the preselect UID (empty if none) and the
                        // stale flag from _stale.
                        if (ReaderLogic.IsCardBehindPhoneAtr(atr, pre.SelectSw) && !_isEmulationMode)
                        {
                            return ReadCardBehindPhoneAtrV2(cycle, triedSeq, atr, pre);
                        }
                        return ReadPhysicalCard(atr, cycle, pre.Uid ?? "", _stale.IsStale(triedSeq, atr));
                    }
                    // An Apple answer or any other wallet answer goes to the iPhone read path.
                    LogDebug(string.Format("[CLI] Presence gate: {0} answered SELECT OSE in {1:F0}ms",
                        pre.Answer == ReaderLogic.OseAnswer.Apple ? "ApplePay" : "a wallet", cycle.OseMs));
                    return ReadIphoneWithRetryV2(cycle, monitor);
                }

                uint rc = (uint)pre.Rc;
                // Only three specific PC/SC codes on a failed connect are logged as an
                // SCardConnect failure; every other failure is logged as an unanswered SELECT OSE.
                bool connectFailed = pre.ConnectFailed && (rc == 0x80100001u || rc == 0x8010000Bu || rc == 0x80100069u);
                PresenceSnapshot snapshot = monitor?.Snapshot();
                // stillThere comes from GateItemStillThere on the snapshot and triedSeq; a null
                // monitor or snapshot makes it false.
                bool stillThere = snapshot != null && ReaderLogic.GateItemStillThere(snapshot.Healthy, snapshot.Present, snapshot.Empty, snapshot.PresenceSeq, triedSeq);
                bool staleSignature = ReaderLogic.IsStaleSignature(stillThere, pre.ConnectFailed, pre.Rc);
                // One attempt without the stale signature clears allStale for the rest of the
                // current presence.
                if (!staleSignature)
                {
                    allStale = false;
                }

                // The log is skipped only for a quiet stale presence: no counted connect failure,
                // a stale signature, no answer yet in this call, and _stale already marking it
                // stale.
                if (connectFailed || !staleSignature || answeredOnce || !_stale.IsStale(triedSeq, atr))
                {
                    Console.Error.WriteLine((connectFailed
                            ? string.Format("[CLI] Presence gate: SCardConnect failed: [0x{0:X8}]", rc)
                            : "[CLI] Presence gate: SELECT OSE got no answer (" + PcscInterop.FormatRc(pre.Rc) + ")")
                        + string.Format(", attempt {0} — {1}", attempt, stillThere ? "item still on the reader, retrying it" : "waiting for the phone to come back"));
                }

                if (attempt >= 5)
                {
                    // unansweredItem needs five preselects on the current presence, so one adopted
                    // at attempt 3 reaches only 3 by attempt 5 and is not passed to
                    // HandleUnansweredItemV2. PhantomOnly further needs every attempt on that
                    // presence to have had the stale signature.
                    bool unansweredItem = staleSignature && preselects >= 5 && !answeredOnce;
                    cycle.GateUnanswered = stillThere;
                    cycle.PhantomOnly = unansweredItem && allStale;
                    if (unansweredItem && !ReadCancelled(cycle) && !_isEmulationMode)
                    {
                        HandleUnansweredItemV2(cycle, triedSeq, atr, pre.Rc, preselects, allStale);
                    }
                    return ReadPassInternalResult.Error("no_card", stillThere
                        ? "The card or phone on the reader did not answer"
                        : "Card or phone left the reader before it answered");
                }

                if (stillThere)
                {
                    // While the item stays, wait up to 800 ms for the snapshot to stop being
                    // Unavailable, in 100 ms update waits, then pause 100 ms before trying it
                    // again.
                    DateTime deadline = DateTime.UtcNow.AddMilliseconds(800d);
                    for (PresenceSnapshot current = snapshot;
                         current.Unavailable && DateTime.UtcNow < deadline && !ReadCancelled(cycle);
                         current = monitor.Snapshot())
                    {
                        monitor.WaitForUpdate(current.Version, 100);
                    }
                    Thread.Sleep(100);
                }
                else
                {
                    while (true)
                    {
                        if (ReadCancelled(cycle))
                        {
                            return ReadPassInternalResult.Error("timeout", "Operation aborted by timeout watchdog");
                        }
                        PresenceSnapshot current = monitor?.Snapshot();
                        if (current == null || !current.Healthy)
                        {
                            return ReadPassInternalResult.Error("no_card", "Card or phone left the reader before it answered");
                        }
                        // Only a different, available, unmuted presence with a non-empty ATR ends
                        // the wait; the monitor is re-read after each update or 250 ms.
                        if (current.Present && !current.Unavailable && !current.Mute && current.Atr.Length > 0 && current.PresenceSeq != triedSeq)
                        {
                            atr = current.Atr;
                            triedSeq = current.PresenceSeq;
                            cycle.CardArrivalUtc = current.LastArrivalUtc;
                            preselects = 0;
                            allStale = true;
                            break;
                        }
                        monitor.WaitForUpdate(current.Version, 250);
                    }
                }
                // attempt keeps rising across presence changes, so all presences in one call share
                // the five attempts.
                attempt++;
            }
        }

        /// <summary>
        /// Records the iPhone read time and payload and rearms the held log before the field goes
        /// off; whether the field-off worked is not used here.
        /// </summary>
        private static void EndIphoneSessionV2(string payload, bool fieldOff, int cardRc)
        {
            _iphoneReadUtc = DateTime.UtcNow;
            _iphoneReadPayload = payload;
            _iphoneHeldLogged = false;
            FieldOffBrieflyV2(fieldOff, cardRc, "Apple VAS (host)", "after the iPhone read", "the iPhone shows Done once lifted", null);
        }

        /// <summary>
        /// Switches the field off for V2_FIELD_OFF_MS and schedules its restore on a background
        /// thread. It needs an existing gate context and reader and does not create one. fieldOff
        /// true means the field is already off through the card connection, so the direct escape is
        /// skipped. Returns true once the field is off, even if the restore thread could not start;
        /// false leaves the field state fields untouched.
        /// </summary>
        private static bool FieldOffBrieflyV2(bool fieldOff, int cardRc, string by, string @when, string ifNot, Action<bool> afterRestore = null)
        {
            string reader = _gateReader;
            if (_gateContext == IntPtr.Zero || string.IsNullOrEmpty(reader))
            {
                Console.Error.WriteLine("[CLI] WARNING: " + by + ": could not switch the field off " + @when + " (card " + PcscInterop.FormatRc(cardRc) + ", no PC/SC context for a direct connection) — " + ifNot);
                return false;
            }

            int directRc = cardRc;
            // Up to ten direct escapes with a 30 ms pause after each failure, about 300 ms at
            // worst; directRc keeps the last code for the warning.
            for (int attempt = 1; !fieldOff && attempt <= 10; attempt++)
            {
                fieldOff = PcscInterop.Escape(_gateContext, reader, new byte[][] { RfOffEscape }, out directRc)[0] != null;
                if (!fieldOff)
                {
                    Thread.Sleep(30);
                }
            }
            if (!fieldOff)
            {
                Console.Error.WriteLine("[CLI] WARNING: " + by + ": could not switch the field off " + @when + " (card " + PcscInterop.FormatRc(cardRc) + ", direct " + PcscInterop.FormatRc(directRc) + ") — " + ifNot);
                return false;
            }

            // State is set under _fieldLock, and the thread count is raised before the thread
            // starts so FieldRestoreInFlightV2 already sees a restore in flight.
            lock (_fieldLock)
            {
                _fieldOffSinceUtc = DateTime.UtcNow;
                _fieldOffBy = by;
                Interlocked.Increment(ref _fieldRestoreThreads);
                _fieldOffPending = true;
            }
            if (by != StaleCycleBy)
            {
                LogDebug(string.Format("[CLI] {0}: field off for {1}ms {2}", by, V2_FIELD_OFF_MS, @when));
            }

            try
            {
                new Thread(() =>
                {
                    try
                    {
                        bool restored;
                        try
                        {
                            Thread.Sleep(V2_FIELD_OFF_MS);
                            restored = RestoreFieldV2(reader, @when);
                        }
                        finally
                        {
                            // The count drops as soon as the restore attempt ends, whether or not
                            // RestoreFieldV2 throws, and before afterRestore runs.
                            Interlocked.Decrement(ref _fieldRestoreThreads);
                        }
                        // afterRestore is told whether the field came back; its exceptions are
                        // logged like restore exceptions.
                        afterRestore?.Invoke(restored);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("[CLI] " + by + ": field restore EXCEPTION: " + ex.Message);
                    }
                })
                { IsBackground = true, Name = "field-restore" }.Start();
            }
            catch (Exception ex)
            {
                // Undoes the increment when the thread cannot start; _fieldOffPending stays set,
                // and FieldRestoreInFlightV2 then reports no restore in flight.
                Interlocked.Decrement(ref _fieldRestoreThreads);
                Console.Error.WriteLine("[CLI] WARNING: " + by + ": field restore thread not started (" + ex.Message + ") — the next polls switch the field back on");
            }
            return true;
        }

        /// <summary>
        /// Switches the field off over a card connection without reading reader state.
        /// </summary>
        private static bool SwitchFieldOffOnCardV2(out int rc)
        {
            string state;
            return SwitchFieldOffOnCardV2(out rc, out state, false);
        }

        /// <summary>
        /// Connects to the item in the field over the shared gate context and sends the field-off
        /// control on that card handle. The context is set up lazily as in PreselectOse and dropped
        /// on setup failure or a stale-context connect code. rc ends as the last PC/SC or control
        /// code; state is empty unless readerState asks for ReaderStateOnCardV2 before the
        /// field-off.
        /// </summary>
        private static bool SwitchFieldOffOnCardV2(out int rc, out string state, bool readerState)
        {
            state = "";
            if (_gateContext == IntPtr.Zero || string.IsNullOrEmpty(_gateReader))
            {
                _gateReader = ResolvePiccReaderName();
                rc = PcscInterop.SCardEstablishContext(PcscInterop.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out _gateContext);
                if (rc != 0 || string.IsNullOrEmpty(_gateReader))
                {
                    DropGateContext();
                    return false;
                }
            }

            IntPtr card;
            uint protocol;
            rc = PcscInterop.SCardConnect(_gateContext, _gateReader, PcscInterop.SCARD_SHARE_SHARED, PcscInterop.SCARD_PROTOCOL_T0 | PcscInterop.SCARD_PROTOCOL_T1, out card, out protocol);
            if (rc != 0)
            {
                if (ReaderLogic.GateContextIsStale(rc))
                {
                    DropGateContext();
                }
                return false;
            }

            try
            {
                if (readerState)
                {
                    state = ReaderStateOnCardV2(card);
                }
                return PcscInterop.Control(card, RfOffEscape, out rc) != null;
            }
            finally
            {
                PcscInterop.SCardDisconnect(card, PcscInterop.SCARD_LEAVE_CARD);
            }
        }

        /// <summary>
        /// Reads polling option, type and status over an open card handle and returns them as hex
        /// text, with "?" for any read that gave no data. On a PollingOff verdict it also restores
        /// the option, appends the outcome and resets _pollingCheckUtc so the next
        /// CheckReaderPollingV2 call runs at once.
        /// </summary>
        private static string ReaderStateOnCardV2(IntPtr card)
        {
            string Hex(byte[] data)
            {
                if (data == null)
                {
                    return "?";
                }
                return BitConverter.ToString(data).Replace("-", "");
            }

            int rc;
            byte[] option = ReaderLogic.EscapeResultData(PcscInterop.Control(card, new byte[] { 0xE0, 0x00, 0x00, 0x23, 0x00 }, out rc));
            byte[] type = ReaderLogic.EscapeResultData(PcscInterop.Control(card, new byte[] { 0xE0, 0x00, 0x01, 0x20, 0x00 }, out rc));
            byte[] status = ReaderLogic.EscapeResultData(PcscInterop.Control(card, new byte[] { 0xE0, 0x00, 0x00, 0x25, 0x00 }, out rc));
            string state = "polling=" + Hex(option) + "/" + Hex(type) + " status=" + Hex(status);

            if (ReaderLogic.JudgePolling(option, type) != ReaderLogic.PollingVerdict.PollingOff)
            {
                return state;
            }

            byte restore = ReaderLogic.PollingOptionToRestore(option[0]);
            int restoreRc;
            bool restored = PcscInterop.Control(card, new byte[] { 0xE0, 0x00, 0x00, 0x23, 0x01, restore }, out restoreRc) != null;
            _pollingCheckUtc = DateTime.MinValue;
            return state + string.Format(", auto-polling was OFF — turned it back on (E0 00 00 23 01 {0:X2}: {1})", restore, restored ? "ok" : PcscInterop.FormatRc(restoreRc));
        }

        /// <summary>
        /// Switches the field back on for a pending field-off, returning true at once if another
        /// restore already cleared _fieldOffPending. It holds _fieldLock throughout, so a new
        /// FieldOffBrieflyV2 waits for it. The reader semaphore is awaited up to
        /// V2_GOOGLE_WATCHDOG_MS, but the restore goes ahead without it and releases it only if
        /// taken.
        /// </summary>
        private static bool RestoreFieldV2(string reader, string @when)
        {
            lock (_fieldLock)
            {
                if (!_fieldOffPending)
                {
                    return true;
                }

                bool haveSemaphore = _readerSemaphore.Wait(V2_GOOGLE_WATCHDOG_MS);
                try
                {
                    int rc = 0;
                    // Up to fifteen attempts with 100 ms pauses, about 1.5 s at worst; success
                    // records when and by whom the field came back and tells _stale when the
                    // field-off was a stale cycle.
                    for (int attempt = 1; attempt <= 15; attempt++)
                    {
                        if (PcscInterop.Escape(reader, new byte[][] { RfOnWithPollingEscape }, out rc)[0] != null)
                        {
                            _fieldOffPending = false;
                            _fieldOnUtc = DateTime.UtcNow;
                            _fieldOnBy = _fieldOffBy;
                            if (_fieldOffBy == StaleCycleBy)
                            {
                                _stale.NoteFieldOn(_fieldOnUtc);
                            }
                            LogDebug(string.Format("[CLI] {0}: field back on {1:F0}ms after it went off ({2})", _fieldOffBy, (DateTime.UtcNow - _fieldOffSinceUtc).TotalMilliseconds, @when));
                            return true;
                        }
                        Thread.Sleep(100);
                    }
                    Console.Error.WriteLine("[CLI] WARNING: " + _fieldOffBy + ": could not switch the field back on (" + @when + ", " + PcscInterop.FormatRc(rc) + ") — trying again at the next poll");
                    return false;
                }
                finally
                {
                    if (haveSemaphore)
                    {
                        _readerSemaphore.Release();
                    }
                    // Resetting _pollingCheckUtc on every exit makes the next CheckReaderPollingV2
                    // call check the reader at once.
                    _pollingCheckUtc = DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// True only while a field-off is pending, a restore thread is still counted and under 4300
        /// ms have passed since the field went off. Field off at t and queried at t+4400 ms gives
        /// false even if the thread still runs; a pending field-off whose thread never started also
        /// gives false.
        /// </summary>
        private static bool FieldRestoreInFlightV2()
        {
            if (_fieldOffPending && Volatile.Read(ref _fieldRestoreThreads) > 0)
            {
                return (DateTime.UtcNow - _fieldOffSinceUtc).TotalMilliseconds < 4300d;
            }
            return false;
        }

        /// <summary>
        /// Polls every 20 ms until no restore is in flight; false when the cycle or read pass is
        /// aborted, the program stops or the deadline passes. True does not prove the field is on,
        /// since FieldRestoreInFlightV2 also turns false after 4300 ms or once no restore thread is
        /// counted.
        /// </summary>
        private static bool WaitForFieldBackV2(ReadCycle cycle, DateTime cycleDeadlineUtc)
        {
            while (FieldRestoreInFlightV2())
            {
                if (cycle.IsAborted || _readPassAborted || !_running || DateTime.UtcNow >= cycleDeadlineUtc)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// Asks _stale whether an unanswered presence may have its field cycled and stores the
        /// verdict name in cycle.Stale. Cycle runs the field cycle and marks CycleFailed if it
        /// fails; StaleMarked sets cycle.Quiet from quietOk and logs only when NoteStalePoll says
        /// so; every other verdict is logged once per presence and verdict through
        /// DescribeStaleRefusal.
        /// </summary>
        private static void HandleUnansweredItemV2(ReadCycle cycle, int seq, string atr, int rc, int attempts, bool quietOk)
        {
            DateTime nowUtc = DateTime.UtcNow;
            StaleCycleVerdict verdict = _stale.Decide(StaleTrigger.Unanswered, seq, atr, cycle.CardArrivalUtc, nowUtc, _fieldOffPending);
            cycle.Stale = verdict.ToString();

            switch (verdict)
            {
                case StaleCycleVerdict.Cycle:
                    if (!CycleStalePresenceV2(cycle, StaleTrigger.Unanswered, seq, atr, rc, null, attempts))
                    {
                        cycle.Stale = "CycleFailed";
                    }
                    return;
                case StaleCycleVerdict.StaleMarked:
                    cycle.Quiet = quietOk;
                    int pollsInMinute;
                    double secondsSinceCycle;
                    if (_stale.NoteStalePoll(nowUtc, out pollsInMinute, out secondsSinceCycle))
                    {
                        Console.Error.WriteLine(string.Format("[CLI] Presence gate: stale presence #{0} (ATR: {1}) still reported {2:F0}s after its field cycle — ", seq, atr, secondsSinceCycle)
                            + string.Format("{0} unanswered polls in the last minute; reads go on through it", pollsInMinute));
                    }
                    return;
                default:
                    if (_stale.TakeLogOnce(seq, verdict))
                    {
                        Console.Error.WriteLine(string.Format("[CLI] Presence gate: no field cycle for presence #{0} (ATR: {1}): {2}", seq, atr, DescribeStaleRefusal(verdict, nowUtc)));
                    }
                    return;
            }
        }

        /// <summary>
        /// Turns a refusal verdict into log text. The counts shown (5, 4, 3 and 2) are literals in
        /// this method, not read from _stale, so changing its limits does not change these
        /// messages; unlisted verdicts log their enum name.
        /// </summary>
        private static string DescribeStaleRefusal(StaleCycleVerdict verdict, DateTime nowUtc)
        {
            switch (verdict)
            {
                case StaleCycleVerdict.PresenceUnknown:
                    return "PresenceUnknown, no presence id or ATR to tell it by";
                case StaleCycleVerdict.FieldBusy:
                    // FieldBusy wording follows FieldRestoreInFlightV2: a restore still in flight
                    // versus a field left off after its restore gave up.
                    if (!FieldRestoreInFlightV2())
                    {
                        return "FieldBusy, the field is still off after its restore gave up — the next poll's backstop switches it on";
                    }
                    return "FieldBusy, another field-off is in flight — the next poll waits for it";
                case StaleCycleVerdict.TooSoon:
                    return string.Format("TooSoon, the last field-off attempt was {0:F1}s ago (one per {1}s) — tried again later", _stale.LastAttemptAgeSeconds(nowUtc), 5);
                case StaleCycleVerdict.MinuteBudget:
                    return string.Format("MinuteBudget, {0} field-off attempts in the last minute — tried again later", 4);
                case StaleCycleVerdict.AlreadyCycled:
                    return "AlreadyCycled, this presence has had its field cycle (its outcome is logged on its own) — counted towards parking while it stays";
                case StaleCycleVerdict.EpisodeCap:
                    return string.Format("EpisodeCap, back within {0}s of our field-on with nothing answered, after {1} cycles — no third; parked as before if it stays", 3, 2);
                default:
                    return string.Format("{0}", verdict);
            }
        }

        /// <summary>
        /// Handles a NotAWallet item whose ATR marks a card behind a phone. A UID equal to
        /// cycle.HeldPayload is read at once as stale. Otherwise a Cycle verdict switches the field
        /// off and returns a no_card error, so the card is read on a later poll under its own ATR;
        /// a failed cycle, or any other verdict (logged once per presence and verdict), reads the
        /// card now with the stale flag set.
        /// </summary>
        private static ReadPassInternalResult ReadCardBehindPhoneAtrV2(ReadCycle cycle, int seq, string atr, OsePreselect pre)
        {
            if (!string.IsNullOrEmpty(pre.Uid) && pre.Uid == cycle.HeldPayload)
            {
                return ReadPhysicalCard(atr, cycle, pre.Uid, true);
            }

            StaleCycleVerdict verdict = _stale.Decide(StaleTrigger.CardBehindPhoneAtr, seq, atr, cycle.CardArrivalUtc, DateTime.UtcNow, _fieldOffPending);
            cycle.Stale = verdict.ToString();
            if (verdict == StaleCycleVerdict.Cycle)
            {
                if (CycleStalePresenceV2(cycle, StaleTrigger.CardBehindPhoneAtr, seq, atr, pre.Rc, pre.Uid, 1))
                {
                    return ReadPassInternalResult.Error("no_card", "A card behind a stale presence: the field went off, it is read under its own ATR next");
                }
                cycle.Stale = "CycleFailed";
            }
            else if (_stale.TakeLogOnce(seq, verdict))
            {
                Console.Error.WriteLine(string.Format("[CLI] Presence gate: no field cycle for presence #{0} (ATR: {1}): {2} — the card ", seq, atr, verdict)
                    + "(SELECT OSE 6A81, UID " + (string.IsNullOrEmpty(pre.Uid) ? "unread" : pre.Uid) + ") is read now, a phone or a card by its UID alone");
            }
            return ReadPhysicalCard(atr, cycle, pre.Uid ?? "", true);
        }
    }
}
