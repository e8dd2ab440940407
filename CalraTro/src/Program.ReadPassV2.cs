/*
 * Serves one read_pass poll. It works out a deadline, passes the poll through several gates that
 * can answer with a timeout before any read starts, runs the read on a pool task and answers
 * through a ResponseLatch. The gates are a parked item, the removal hold after a successful read,
 * a deliberate field-off and a wait for card presence. State shared with later polls lives in
 * static fields: _parked, the _awaitRemoval* hold, _heldCheck, _staleReadTask and
 * _readPassExpectedEndUtc. The cleanup and presence bookkeeping after each read set up the gates
 * the next poll will check. _readerSemaphore is taken only after the gates; once taken, the inner
 * finally always releases it, even on early returns.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.IO;
using System.Security.AccessControl;
using System.Text.Json;
using Microsoft.Win32;
using GoogleVasAPI;
using CSAppleVasAPI;

namespace CalraTro
{
    partial class Program
    {
        /// <summary>
        /// The effective timeout is never below V2_GOOGLE_WATCHDOG_MS, so a requested timeout of 0
        /// still gets that full window. The fallback deadline is measured from cycle.ReceivedUtc,
        /// not from the moment this code runs, so any delay before this call is already spent.
        /// Every exit path leaves through the latch, and both finally blocks check latch.responded
        /// so that each path sends some answer.
        /// </summary>
        private static void HandleReadPassV2(int requestedTimeout)
        {
            int timeout = Math.Max(requestedTimeout, V2_GOOGLE_WATCHDOG_MS);
            var cycle = new ReadCycle();
            DateTime fallbackDeadlineUtc = cycle.ReceivedUtc.AddMilliseconds(timeout);
            // Publishes the new cycle and clears the abort flag from an earlier poll before any
            // wait, because WaitWhileSamePresence and the local abort check read _readPassAborted.
            _currentCycle = cycle;
            _readPassAborted = false;
            // _readPassExpectedEndUtc is always the current deadline plus V2_LATE_RESULT_WAIT_MS;
            // it is recomputed each time fallbackDeadlineUtc or the pass deadline moves.
            _readPassExpectedEndUtc = fallbackDeadlineUtc.AddMilliseconds(V2_LATE_RESULT_WAIT_MS);
            var latch = new ResponseLatch { cycle = cycle, timeout = timeout };
            Action<object> Respond = latch.Respond;

            try
            {
                // --- Pre-invocation presence gate ---
                PresenceMonitor monitor = EnsurePresenceMonitor();
                // The same ParkedCheck instance goes to the gated or ungated runner below, so the
                // runner and this method share one monitor and latch.
                var parkedCheck = new ParkedCheck { monitor = monitor, latch = latch };
                // monitor may be null (legacy timing), in which case a null snapshot is passed on.
                NoteStalePresenceGoneV2(monitor?.Snapshot(), "by the next poll");

                // Checked twice: once here and again after _readerSemaphore is acquired, because
                // the cycle can be aborted or the process stopped during the semaphore wait.
                bool CycleAbortedBeforeInvocation()
                {
                    if (cycle.IsAborted || _readPassAborted || !_running)
                    {
                        Console.Error.WriteLine("[CLI] HandleReadPass: cycle aborted/shutdown before invocation — no response");
                        return true;
                    }
                    return false;
                }

                // Sequence re-check right before the first invocation
                if (CycleAbortedBeforeInvocation())
                    return;

                // A parked item found by an earlier poll is reported once, before any wait.
                if (parkedCheck.TryReportParked())
                    return;

                // Set only when the parked item's re-check time has come; it lets exactly one read
                // through the parked block near the start of the read section.
                bool parkedProbe = false;
                if (_parked.Parked)
                {
                    // A parked record whose presence the stale tracker marks as stale is dropped
                    // here. Polls then read normally instead of waiting on it.
                    if (_stale.IsStale(_parked.PresenceId, _parked.Atr))
                    {
                        Console.Error.WriteLine(
                            $"[CLI] Parked item: presence #{_parked.PresenceId} (ATR: {_parked.Atr}) survived a field cycle — " +
                            "a stale presence, not an item; reads go on through it");
                        _parked.Clear();
                    }
                }

                if (_parked.Parked)
                {
                    // The dwell ends at whichever comes first, the parked re-check time or this
                    // poll's deadline.
                    DateTime dwellUntil = _parkedRecheckUtc < fallbackDeadlineUtc ? _parkedRecheckUtc : fallbackDeadlineUtc;
                    PresenceWait parkedWait = WaitWhileSamePresence(monitor, cycle, _parked.PresenceId, _parked.Atr, dwellUntil);
                    // Both outcomes end the parked state. Unavailable is also what
                    // WaitWhileSamePresence returns when monitor is null, so without a monitor a
                    // parked item is cleared at once.
                    if (parkedWait == PresenceWait.Changed || parkedWait == PresenceWait.Unavailable)
                    {
                        Console.Error.WriteLine(
                            $"[CLI] Parked item {(parkedWait == PresenceWait.Changed ? "removed or replaced" : "no longer observable")} " +
                            $"after {(DateTime.UtcNow - _parked.SinceUtc).TotalSeconds:F0}s — resuming reads");
                        _parked.Clear();
                    }
                    else if (parkedWait == PresenceWait.Aborted || DateTime.UtcNow >= fallbackDeadlineUtc)
                    {
                        // The parked record is kept, so the next poll goes through this dwell
                        // again.
                        latch.result = ReadPassInternalResult.Error("timeout", "parked item still on the reader");
                        Respond(latch.TimeoutResponse());
                        return;
                    }
                    else
                    {
                        // Re-check dwell elapsed: one read attempt to see whether the item is still there.
                        _parkedRecheckUtc = DateTime.UtcNow.AddMilliseconds(V2_PARKED_RECHECK_MS);
                        parkedProbe = true;
                        Console.Error.WriteLine(
                            $"[CLI] Parked item still on the reader after {(DateTime.UtcNow - _parked.SinceUtc).TotalSeconds:F0}s — one read attempt to re-check");
                    }
                }

                // Held item (removal hold after a successful read)
                if (_awaitRemovalActive)
                {
                    // The removal hold is checked against the earlier of its own end and this
                    // poll's deadline.
                    DateTime holdUntil = _awaitRemovalUntilUtc < fallbackDeadlineUtc ? _awaitRemovalUntilUtc : fallbackDeadlineUtc;
                    // If the hold window has already passed, there is no wait and the result
                    // counts as TimedOut straight away.
                    PresenceWait holdWait = DateTime.UtcNow < holdUntil
                        ? WaitWhileSamePresence(monitor, cycle, _awaitRemovalPresenceId, _awaitRemovalAtr, holdUntil)
                        : PresenceWait.TimedOut;
                    // A timeout caused by the poll deadline rather than the hold's end answers
                    // timeout and leaves _awaitRemovalActive set. The hold continues on the next
                    // poll.
                    if (holdWait == PresenceWait.Aborted ||
                        (holdWait == PresenceWait.TimedOut && holdUntil < _awaitRemovalUntilUtc))
                    {
                        latch.result = ReadPassInternalResult.Error("timeout", "read card still on the reader");
                        Respond(latch.TimeoutResponse());
                        return;
                    }
                    // The held check is dropped only when the slot is empty now and the last
                    // deliberate field-off started before _heldSeenUtc.
                    if (_heldCheck && holdWait == PresenceWait.Changed)
                    {
                        // The card left during the hold: drop the held check when the slot is empty now.
                        if (StateOf(monitor?.Snapshot()) == SlotState.Empty &&
                            _fieldOffSinceUtc < _heldSeenUtc)
                            _heldCheck = false;
                    }
                    // Decide now (before the first connect attempt changes the observable state) whether the
                    // held presence was stale.
                    bool holdPresenceStale = _stale.IsStale(_awaitRemovalPresenceId, _awaitRemovalAtr);
                    // The hold ran its full length on the same non-stale presence. The hold is
                    // extended by V2_REMOVAL_HOLD_MS; card_parked is sent once per hold (the flag
                    // is reset when a hold is armed or a real read succeeds), and later polls get
                    // plain timeouts.
                    if (holdWait == PresenceWait.TimedOut && !holdPresenceStale)
                    {
                        // Still held: report card_parked once, then answer timeouts while it stays.
                        _awaitRemovalUntilUtc = DateTime.UtcNow.AddMilliseconds(V2_REMOVAL_HOLD_MS);
                        if (!_awaitRemovalParkedReported)
                        {
                            _awaitRemovalParkedReported = true;
                            Console.Error.WriteLine(
                                $"[CLI] Parked item: the card or phone read {(DateTime.UtcNow - _awaitRemovalSinceUtc).TotalSeconds:F0}s ago " +
                                "(ATR: " + _awaitRemovalAtr + ") is still on the reader — not reading it again until it is lifted");
                            latch.result = ReadPassInternalResult.Error("card_parked", "Card or phone left on the reader");
                            // The card_parked answer carries the held ATR so the caller can see
                            // which item is still on the reader.
                            Respond(new
                            {
                                status = "error",
                                error = "card_parked",
                                atr = _awaitRemovalAtr,
                                message = "Card or phone left on the reader — remove it to continue scanning"
                            });
                        }
                        else
                        {
                            latch.result = ReadPassInternalResult.Error("timeout", "read card still on the reader");
                            Respond(latch.TimeoutResponse());
                        }
                        return;
                    }
                    if (holdWait == PresenceWait.TimedOut && holdPresenceStale)
                    {
                        // The withheld presence was a stale record, not a lingering item: keep the held
                        // check so the read below re-verifies it.
                        _heldCheck = true;
                    }
                    // Reached when the held item changed, became unobservable, or was found stale;
                    // the hold ends and the read goes ahead.
                    _awaitRemovalActive = false;
                }

                // Guard: if we're waiting for removal-time re-verification but there's no held item, clear.
                if (_heldCheck)
                {
                    // A held check needs the payload from the earlier read, which
                    // HeldItemReadAgainV2 compares against later on. Without that payload the
                    // check is dropped.
                    if (_awaitRemovalPayload != null)
                        cycle.HeldPayload = _awaitRemovalPayload;
                    else
                        _heldCheck = false;
                }

                // Stays null unless WaitForCardV2 reports Present. The gated branch later reads
                // card.PresenceSeq and card.Atr.
                PresenceSnapshot card = null;

                // Reconnect the deliberate field-off and wait for presence to return
                if (_fieldOffPending &&
                    (DateTime.UtcNow - _fieldOffSinceUtc).TotalMilliseconds >= 4300)
                    RestoreFieldV2(ResolvePiccReaderName(), "at the next poll");
                // If the field is still off and does not come back before the deadline, the poll
                // answers timeout without touching the reader.
                if (_fieldOffPending && !WaitForFieldBackV2(cycle, fallbackDeadlineUtc))
                {
                    latch.result = ReadPassInternalResult.Error("timeout", "the field is off for a moment");
                    Respond(latch.TimeoutResponse());
                    return;
                }

                // The held-check re-verification works only when the presence gate is on and the
                // reader polls for it; otherwise it is dropped and no held payload is carried.
                if (_presenceGate)
                    CheckReaderPollingV2(monitor);
                if (!_presenceGate || !_readerPollsForGate)
                {
                    _heldCheck = false;
                    cycle.HeldPayload = null;
                }
                if (_presenceGate && _readerPollsForGate)
                {
                    // WaitForCardV2 decides between a gated read (Present), an ungated read
                    // (Unobservable) and an early timeout (TimedOut, Aborted, Unreachable).
                    CardWait wait = WaitForCardV2(monitor, cycle, fallbackDeadlineUtc, out card);
                    if (wait == CardWait.Unreachable)
                    {
                        // card is cleared after the unreachable item is recorded, so nothing below
                        // treats it as a presence to gate on.
                        ObserveUnreachableItemV2(card);
                        card = null;
                    }
                    if (wait == CardWait.TimedOut || wait == CardWait.Aborted || wait == CardWait.Unreachable)
                    {
                        // The held check is cleared only after a plain timeout with no field-off
                        // pending and an observably empty slot. After an abort or an unreachable
                        // item it is kept.
                        if (wait == CardWait.TimedOut && !_fieldOffPending && StateOf(monitor?.Snapshot()) == SlotState.Empty)
                        {
                            // Nothing on the reader now — clear the held check for a clean retry.
                            _heldCheck = false;
                        }
                        // Only Aborted gets its own message; TimedOut and Unreachable both report
                        // that no card was seen within the timeout.
                        string gateError = wait == CardWait.Aborted
                            ? "Operation aborted"
                            : $"No card detected within {timeout}ms";
                        latch.result = ReadPassInternalResult.Error("timeout", gateError);
                        Respond(latch.TimeoutResponse());
                        return;
                    }
                    // Unobservable falls through to the ungated read, with nothing left to clear a
                    // held item.
                    if (wait == CardWait.Unobservable)
                    {
                        // No presence to gate on: a held item can no longer be cleared by observation.
                        _heldCheck = false;
                        cycle.HeldPayload = null;
                    }
                    // _ungatedLogUtc rate-limits this warning to at most one every 60 seconds.
                    if (wait == CardWait.Unobservable && (DateTime.UtcNow - _ungatedLogUtc).TotalSeconds >= 60)
                    {
                        _ungatedLogUtc = DateTime.UtcNow;
                        Console.Error.WriteLine(
                            "[CLI] WARNING: Presence gate: PC/SC presence not observable — " +
                            "this poll lets the VAS DLL wait for the card (logged at most once a minute)");
                    }
                    if (wait == CardWait.Present)
                    {
                        // Gated selects GatedRunner in the read section. The deadline can only
                        // move later here. For example, a fallback 1 s away is pushed out to now +
                        // V2_TRANSACTION_BUDGET_MS when that is later.
                        cycle.Gated = true;
                        cycle.CardArrivalUtc = card.LastArrivalUtc;
                        cycle.Atr = card.Atr;
                        // Present = item in field → a read is due; give it the enlarged window.
                        DateTime enlarged = DateTime.UtcNow.AddMilliseconds(V2_TRANSACTION_BUDGET_MS);
                        if (enlarged > fallbackDeadlineUtc)
                            fallbackDeadlineUtc = enlarged;
                        _readPassExpectedEndUtc = fallbackDeadlineUtc.AddMilliseconds(V2_LATE_RESULT_WAIT_MS);
                    }
                }

                // --- Read (pass engine) ---
                int remainingMs = (int)(fallbackDeadlineUtc - DateTime.UtcNow).TotalMilliseconds;
                // With under 100 ms left, no read is started at all.
                if (remainingMs < 100)
                {
                    latch.result = ReadPassInternalResult.Error("timeout", "poll budget spent waiting");
                    Respond(latch.TimeoutResponse());
                    return;
                }

                // Wait for any read in progress to finish
                if (!_readerSemaphore.Wait(Math.Min(V2_SEMAPHORE_WAIT_MS, remainingMs)))
                {
                    Respond(new { status = "error", error = "reader_busy", message = "Reader is busy with another operation", retry_after_ms = V2_SUCCESS_DRAIN_MS });
                    return;
                }

                PresenceSnapshot preInvoke = null;
                PresenceSnapshot postInvoke = null;
                Task<ReadPassInternalResult> readTask = null;

                // These defaults apply unless a path below overrides them; releaseAfterCleanup
                // goes false only when an unfinished read task still holds the reader.
                CleanupKind cleanup = CleanupKind.Other;
                string protocolType = null;
                bool releaseAfterCleanup = true;

                try
                {
                    // Catches an abort that arrived while this poll waited for the semaphore;
                    // Gentle cleanup is used because no read ran.
                    if (cycle.IsAborted)
                    {
                        latch.result = ReadPassInternalResult.Error("timeout", "Operation aborted");
                        cleanup = CleanupKind.Gentle;
                        Respond(latch.TimeoutResponse());
                        return;
                    }

                    if (CycleAbortedBeforeInvocation())
                    {
                        cleanup = CleanupKind.Gentle;
                        return;
                    }

                    // Item still on the reader: no VAS read at all — report it again and move on.
                    if ((_parked.Parked && !parkedProbe) || _awaitRemovalActive)
                    {
                        latch.result = ReadPassInternalResult.Error("timeout", _awaitRemovalActive ? "read card still on the reader" : "parked item still on the reader");
                        cleanup = CleanupKind.Gentle;
                        Respond(latch.TimeoutResponse());
                        return;
                    }

                    // Previous cycle's read task still running.
                    if (!AwaitStaleReadWorkV2(fallbackDeadlineUtc))
                    {
                        latch.result = ReadPassInternalResult.Error("timeout", "previous read still running");
                        cleanup = CleanupKind.Timeout;
                        releaseAfterCleanup = false;
                        Respond(latch.TimeoutResponse());
                        return;
                    }
                    if (FieldRestoreInFlightV2())
                    {
                        latch.result = ReadPassInternalResult.Error("timeout", "the field is off for a moment");
                        cleanup = CleanupKind.Gentle;
                        Respond(latch.TimeoutResponse());
                        return;
                    }

                    // Presence confirmed. If the snapshot aged, refresh it so cycle.Atr is the card actually seen.
                    if (cycle.Gated)
                    {
                        PresenceSnapshot current = monitor?.Snapshot();
                        if (current != null && current.Healthy && current.Present && !current.Unavailable &&
                            !current.Mute && current.Atr.Length > 0)
                        {
                            if (current.PresenceSeq != card.PresenceSeq ||
                                ReaderLogic.NormalizeHex(current.Atr) != ReaderLogic.NormalizeHex(card.Atr))
                            {
                                card = current;
                                cycle.CardArrivalUtc = current.LastArrivalUtc;
                                cycle.Atr = current.Atr;
                            }
                        }
                        preInvoke = card;
                        DateTime detectedUtc = DateTime.UtcNow;
                        // The detection time is capped at ReceivedUtc + timeout. For example, with
                        // timeout 5000 and detection 6000 ms after receipt, CardDetectedUtc
                        // becomes receipt + 5000. The transaction budget then counts from that
                        // point, and fallbackDeadlineUtc is only ever pushed later, never earlier.
                        DateTime cycleDeadline = cycle.ReceivedUtc.AddMilliseconds(timeout);
                        cycle.CardDetectedUtc = detectedUtc < cycleDeadline ? detectedUtc : cycleDeadline;
                        // Budget now runs from the detection; keep the orphan backstop consistent
                        DateTime extended = cycle.CardDetectedUtc.AddMilliseconds(V2_TRANSACTION_BUDGET_MS);
                        if (extended > fallbackDeadlineUtc)
                            fallbackDeadlineUtc = extended;
                        _readPassExpectedEndUtc = fallbackDeadlineUtc.AddMilliseconds(V2_LATE_RESULT_WAIT_MS);
                        cycle.WaitOpenedUtc = detectedUtc;

                        // The ATR and sequence are copied into locals before the runner starts, so
                        // later changes to card do not reach the running task.
                        string gatedAtr = card.Atr;
                        int gatedSeq = card.PresenceSeq;
                        readTask = Task.Run(new GatedRunner { gatedAtr = gatedAtr, gatedSeq = gatedSeq, parkedCheck = parkedCheck }.Run);
                    }
                    else
                    {
                        // Ungated path: pending feedback plays and the LED is reset before the
                        // pre-read snapshot, so neither overlaps the read.
                        PlayPendingFeedbackSynchronous();

                        // Force the reader LED shut before every scan (no-op when it's already off)
                        SafeResetLed();

                        // Snapshot for the fast path only
                        preInvoke = SettledSnapshot(monitor, V2_SETTLE_START_MS);
                        string fastPathAtr = null;
                        string knownAndroidAtr = null;
                        // preInvoke is null without a monitor; then neither shortcut applies and
                        // CardDetectedUtc stays unset until the wait loop sees an arrival.
                        if (preInvoke != null)
                        {
                            if (preInvoke.Healthy && preInvoke.Present)
                                cycle.CardArrivalUtc = preInvoke.LastArrivalUtc;
                            // The storage fast path is tried first. The known-Android match is
                            // checked only when it does not apply and _googleCollectorId is
                            // non-zero. Either choice sets CardDetectedUtc, so the transaction
                            // budget starts at once.
                            if (ReaderLogic.TakesStorageFastPath(StateOf(preInvoke), preInvoke.Mute, preInvoke.Atr))
                            {
                                fastPathAtr = preInvoke.Atr;
                                // Treat the item as already detected so the pass deadline applies at once.
                                cycle.CardDetectedUtc = DateTime.UtcNow;
                            }
                            else if (_googleCollectorId != 0 &&
                                     _knownAndroid.Matches(StateOf(preInvoke), preInvoke.PresenceSeq, preInvoke.Atr))
                            {
                                knownAndroidAtr = preInvoke.Atr;
                                cycle.CardDetectedUtc = DateTime.UtcNow;
                            }

                        }

                        // Only arrivals at or after this moment count as detections in the wait
                        // loop, so a card that was already there before the read started is not
                        // counted again.
                        cycle.WaitOpenedUtc = DateTime.UtcNow;

                        // Execute the pass (solo, no detector)
                        readTask = Task.Run(new UngatedRunner { fastPathAtr = fastPathAtr, knownAndroidAtr = knownAndroidAtr, parkedCheck = parkedCheck }.Run);
                    }

                    // --- Wait for completion, post-card gate, or cycle abort ---
                    while (!SafeWait(readTask, 100))
                    {
                        if (cycle.CardDetectedUtc == DateTime.MinValue && monitor != null)
                        {
                            PresenceSnapshot live = monitor.Snapshot();
                            if (live.Healthy && live.Present && live.LastArrivalUtc >= cycle.WaitOpenedUtc)
                                cycle.CardDetectedUtc = live.LastArrivalUtc;
                        }
                        DateTime passDeadlineUtc = ReaderLogic.ComputeReadDeadline(
                            fallbackDeadlineUtc, cycle.CardDetectedUtc, V2_TRANSACTION_BUDGET_MS, cycle.GoogleRetryUntilUtc);
                        _readPassExpectedEndUtc = passDeadlineUtc.AddMilliseconds(V2_LATE_RESULT_WAIT_MS);
                        if (DateTime.UtcNow >= passDeadlineUtc || cycle.IsAborted)
                            break;
                    }

                    if (!readTask.IsCompleted)
                    {
                        // On a deadline the cycle is flagged and aborted, and both VAS instances
                        // get Abort calls, each wrapped so an exception in one does not skip the
                        // other.
                        cycle.DeadlineHit = true;
                        LogDebug(cycle.CardDetectedUtc != DateTime.MinValue
                            ? $"[CLI] HandleReadPass: transaction budget ({V2_TRANSACTION_BUDGET_MS}ms after card detection" +
                              (cycle.GoogleRetryUntilUtc != DateTime.MinValue ? ", extended for the Google retry" : "") + ") spent - aborting VAS"
                            : $"[CLI] HandleReadPass TIMEOUT after {timeout}ms - no card detected");
                        _readPassAborted = true;
                        cycle.Abort.Set();

                        // Unblock the pass
                        try { _appleVas?.Abort(); } catch { }
                        try { _googleVas?.Abort(); } catch { }

                        // If the background task finishes within the salvage window, send its result
                        // instead of this timeout.
                        if (SafeWait(readTask, V2_LATE_RESULT_WAIT_MS))
                        {
                            ReadPassInternalResult salvaged = ReadTaskResult(readTask);
                            if (salvaged != null && ReaderLogic.ShouldAcceptLateResult(salvaged.IsSuccess, salvaged.ErrorCode, salvaged.ErrorMessage))
                            {
                                Console.Error.WriteLine(salvaged.IsSuccess
                                    ? "[CLI] HandleReadPass: RECOVERED late scan result during abort — sending it instead of timeout"
                                    : $"[CLI] HandleReadPass: late result during abort ({salvaged.ErrorCode}: {salvaged.ErrorMessage}) — sending it instead of timeout");
                                latch.result = salvaged;
                            }
                        }
                        else
                        {
                            // The 3000 ms in this message matches the extra wait in the inner
                            // finally block before the task is recorded as stale.
                            Console.Error.WriteLine(
                                $"[CLI] WARNING: Background read task did not finish within {V2_LATE_RESULT_WAIT_MS}ms " +
                                $"after abort — answering now; the reader stays locked until it finishes (≤{3000}ms more)");
                        }

                        // Used when no late result was accepted.
                        if (latch.result == null)
                            latch.result = ReadPassInternalResult.Error("timeout", $"No card detected within {timeout}ms");
                    }
                    else
                    {
                        latch.result = ReadTaskResult(readTask);
                    }

                    // The post-read snapshot only fills in an arrival time and ATR that the gate
                    // and pre-read steps left unset; values already set are kept.
                    postInvoke = monitor?.Snapshot();
                    if (postInvoke != null && postInvoke.Healthy && postInvoke.Present)
                    {
                        if (cycle.CardArrivalUtc == DateTime.MinValue)
                            cycle.CardArrivalUtc = postInvoke.LastArrivalUtc;
                        if (cycle.Atr.Length == 0)
                            cycle.Atr = postInvoke.Atr;
                    }

                    // The cleanup kind is based on the read's own result, before a held-item
                    // re-check can replace that result below.
                    cleanup = ReaderLogic.CleanupKindFor(
                        latch.result.IsSuccess, latch.result.IsUserIntervention, latch.result.ErrorCode, latch.result.ErrorMessage, out protocolType);

                    // HeldItemReadAgainV2 may return null, in which case the read result stands.
                    if (cycle.HeldPayload != null)
                        latch.result = HeldItemReadAgainV2(cycle, latch.result, postInvoke, latch.TimeoutResponse()) ?? latch.result;

                    if (latch.result.IsSuccess)
                    {
                        // Every success clears the parked state, but only a real read (not user
                        // intervention) resets the protocol failure streaks, the card_parked flag
                        // and the held check.
                        bool realRead = !latch.result.IsUserIntervention;
                        NoteReaderInteraction(realRead);
                        _parked.Clear();
                        if (realRead)
                        {
                            _consecutiveAppleProtocolFailures = 0;
                            _consecutiveGoogleProtocolFailures = 0;
                            _awaitRemovalParkedReported = false;
                            _heldCheck = false;
                        }
                        Respond(latch.result.ResponseData);
                    }
                    else
                    {
                        string errorCode = latch.result.ErrorCode ?? "";
                        string errorMessage = latch.result.ErrorMessage ?? "";
                        // Error data from the read is sent as-is when present. Otherwise an error
                        // code builds a generic error, with "Unknown error" when the message is
                        // empty. With no code at all, the answer is no_pass.
                        Respond(latch.result.ErrorData ?? (errorCode.Length > 0
                            ? (object)new { status = "error", error = errorCode, message = errorMessage.Length > 0 ? errorMessage : "Unknown error" }
                            : new { status = "error", error = "no_pass", message = "No mobile wallet pass detected" }));
                    }
                }
                finally
                {
                    // Exception before the result exists: still answer the poll
                    if (!latch.responded)
                        Respond(new { status = "error", error = "read_pass_error", message = "read_pass ended without a result" });

                    // Stale read task diagnostics
                    if (readTask != null && !readTask.IsCompleted)
                    {
                        // A task still running gets up to 3000 ms more. Past that it becomes
                        // _staleReadTask with its start time, and the reader is not released. The
                        // next poll's AwaitStaleReadWorkV2 then waits for it or, after
                        // V2_STALE_READ_GIVE_UP_MS, gives up on it.
                        if (!SafeWait(readTask, 3000))
                        {
                            Console.Error.WriteLine(
                                $"[CLI] WARNING: read task still running {3000}ms after its response " +
                                "— no Disconnect/recreation under it; the next poll waits for it before touching the reader");
                            _staleReadTask = readTask;
                            _staleReadSinceUtc = DateTime.UtcNow;
                            releaseAfterCleanup = false;
                        }
                    }

                    // Also keeps the reader held when a stale task from an earlier poll is still
                    // inside its give-up window.
                    if (StaleReadHoldsReaderV2())
                        releaseAfterCleanup = false;
                    // Cleanup exceptions are logged and swallowed so that presence bookkeeping and
                    // the semaphore release below still run.
                    try
                    {
                        CleanupAfterReadV2(cleanup, protocolType, preInvoke, monitor, releaseAfterCleanup);
                    }
                    catch (Exception cleanupEx)
                    {
                        Console.Error.WriteLine($"[CLI] Post-read cleanup EXCEPTION: {cleanupEx.Message}");
                    }

                    // Optional tail feedback (RalriVik success/error tone)
                    if (releaseAfterCleanup)
                        PlayPendingFeedbackSynchronous();

                    try
                    {
                        // releaseAfterCleanup is passed as readerQuiet; when false, the
                        // bookkeeping skips the LTPK self-heal steps.
                        AfterReadPresenceBookkeepingV2(monitor, cycle, latch.result, preInvoke, postInvoke, releaseAfterCleanup);
                    }
                    catch (Exception presenceEx)
                    {
                        Console.Error.WriteLine($"[CLI] Post-read presence bookkeeping EXCEPTION: {presenceEx.Message}");
                    }

                    // Released on every path that got past the semaphore wait, including the early
                    // returns inside the inner try.
                    _readerSemaphore.Release();
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions from the gates and from the semaphore wait, as well as any
                // that escape the inner block.
                Console.Error.WriteLine($"[CLI] HandleReadPassV2 EXCEPTION: {ex.Message}");
                Respond(new { status = "error", error = "read_pass_error", message = ex.Message });
            }
            finally
            {
                // Answer if nothing else did
                if (!latch.responded)
                    Respond(new { status = "error", error = "read_pass_error", message = "read_pass ended without a result" });

                // Timings are logged on every exit. When the Apple or Google step ran (AppleCode
                // set or GoogleMs not negative), _pollingCheckUtc is reset to DateTime.MinValue.
                LogReadTimings(cycle, latch.result);

                if (cycle.AppleCode.HasValue || cycle.GoogleMs >= 0)
                    _pollingCheckUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// A task that finished with a null result counts as no_pass. A faulted task's Result
        /// throws AggregateException; only its first inner exception is logged and returned as
        /// read_pass_error.
        /// </summary>
        private static ReadPassInternalResult ReadTaskResult(Task<ReadPassInternalResult> readTask)
        {
            try
            {
                return readTask.Result ?? ReadPassInternalResult.Error("no_pass", "No mobile wallet pass detected");
            }
            catch (AggregateException aggEx)
            {
                var inner = aggEx.InnerExceptions.Count > 0 ? aggEx.InnerExceptions[0] : aggEx;
                Console.Error.WriteLine("[CLI] HandleReadPass exception: " + inner.Message);
                return ReadPassInternalResult.Error("read_pass_error", inner.Message);
            }
        }

        /// <summary>
        /// Waits for outstanding read work of a previous poll (the read task and the Apple/Google GetData
        /// tasks) before a new read starts. Returns false while the previous read task still blocks the reader.
        /// </summary>
        private static bool AwaitStaleReadWorkV2(DateTime cycleDeadlineUtc)
        {
            // Local snapshots: the wrappers clear the fields themselves and may outpace the wait
            Task<ReadPassInternalResult> stale = _staleReadTask;
            // All three fields are copied first, so each check and wait below uses one consistent
            // task reference.
            Task apple = _lastAppleTask;
            Task google = _lastGoogleTask;
            bool readUnfinished = stale != null && !stale.IsCompleted;
            bool appleUnfinished = apple != null && !apple.IsCompleted;
            bool googleUnfinished = google != null && !google.IsCompleted;

            // A finished stale task is forgotten at once, even when VAS tasks are still running.
            if (!readUnfinished)
                _staleReadTask = null;
            if (!readUnfinished && !appleUnfinished && !googleUnfinished)
                return true;

            DateTime start = DateTime.UtcNow;
            // Left() shares one budget across the three waits in turn. For example, with a 600 ms
            // budget and a stale-task wait of 400 ms, the Apple and Google waits get at most 200
            // ms between them.
            int budget = ReaderLogic.StaleBarrierBudgetMs(readUnfinished, start, cycleDeadlineUtc, V2_STALE_READ_WAIT_MS, V2_PREREAD_BARRIER_MS, 200);
            int Left() => Math.Max(0, budget - (int)(DateTime.UtcNow - start).TotalMilliseconds);

            Console.Error.WriteLine(
                $"[CLI] Previous read still busy (readTask={(readUnfinished ? "running" : "done")}, apple={(appleUnfinished ? "running" : "done")}, google={(googleUnfinished ? "running" : "done")}) — aborting again and waiting ≤{budget}ms before touching the reader");

            // Every poll aborts again
            if (appleUnfinished)
            {
                try { _appleVas?.Abort(); } catch { }
            }
            if (googleUnfinished)
            {
                try { _googleVas?.Abort(); } catch { }
            }

            if (readUnfinished) readUnfinished = !SafeWait(stale, Left());
            if (appleUnfinished) appleUnfinished = !SafeWait(apple, Left());
            if (googleUnfinished) googleUnfinished = !SafeWait(google, Left());

            // The read task is done; any VAS GetData still running no longer blocks the read.
            // VasToReplaceAfterBarrier picks which instance to recreate, using the elapsed time
            // and 1000, or returns null so the read starts with the instances as they are.
            if (!readUnfinished)
            {
                _staleReadTask = null;
                if (appleUnfinished || googleUnfinished)
                {
                    int elapsedMs = (int)(DateTime.UtcNow - start).TotalMilliseconds;
                    string busyVas = ReaderLogic.VasToReplaceAfterBarrier(appleUnfinished, googleUnfinished, elapsedMs, 1000);
                    string units = $"apple={(appleUnfinished ? "running" : "done")}, google={(googleUnfinished ? "running" : "done")}";
                    if (busyVas == null)
                        Console.Error.WriteLine($"[CLI] WARNING: VAS GetData still running after the barrier ({units}) — starting the read anyway");
                    else
                    {
                        Console.Error.WriteLine($"[CLI] WARNING: VAS GetData still running after the barrier ({units}), {elapsedMs}ms after its Abort — replacing the {busyVas} VAS instance before this read");
                        ReplaceStuckVasInstancesV2(busyVas);
                    }
                }
                return true;
            }
            // The stale read still running is allowed to block only until V2_STALE_READ_GIVE_UP_MS
            // after _staleReadSinceUtc; past that it is dropped and the read goes ahead.
            if (!ReaderLogic.StaleReadStillBlocks(true, _staleReadSinceUtc, DateTime.UtcNow, V2_STALE_READ_GIVE_UP_MS))
            {
                Console.Error.WriteLine($"[CLI] WARNING: read task from an earlier poll still running after {(DateTime.UtcNow - _staleReadSinceUtc).TotalSeconds:F0}s — no longer waiting for it");
                _staleReadTask = null;
                return true;
            }
            // Returning false makes HandleReadPassV2 answer timeout with Timeout cleanup and keep
            // the reader unreleased.
            Console.Error.WriteLine("[CLI] WARNING: read task from the previous poll is still running — answering timeout without touching the reader");
            return false;
        }

        // Recreate only the stuck VAS instance; the other keeps running
        private static void ReplaceStuckVasInstancesV2(string vasType)
        {
            // "google" clears only the Google task references and "apple" only the Apple ones; any
            // other value clears both. Clearing them means the next barrier does not wait on tasks
            // from the replaced instance.
            ForceVasRecreation(vasType, 0);
            if (vasType != "google") { _lastAppleTask = null; _appleGetDataTask = null; }
            if (vasType != "apple") { _lastGoogleTask = null; _googleGetDataTask = null; }
        }

        /// <summary>
        /// True while an unfinished stale read task is still inside its give-up window; a completed
        /// or absent task never holds the reader.
        /// </summary>
        private static bool StaleReadHoldsReaderV2()
        {
            Task<ReadPassInternalResult> stale = _staleReadTask;
            return ReaderLogic.StaleReadStillBlocks(
                stale != null && !stale.IsCompleted, _staleReadSinceUtc, DateTime.UtcNow, V2_STALE_READ_GIVE_UP_MS);
        }

        // --- Presence monitor + read-pass cleanup (V2) ---
        private static PresenceMonitor EnsurePresenceMonitor()
        {
            // With legacy timing there is no monitor. Callers then take their null-monitor paths:
            // StateOf gives Unknown, WaitWhileSamePresence gives Unavailable and SettledSnapshot
            // gives null.
            if (_legacyTiming)
                return null;
            // Lock-free fast path. The lock below keeps two polls from starting two monitors, and
            // _presence is published only after Start.
            var existing = _presence;
            if (existing != null)
                return existing;

            lock (_presenceInitLock)
            {
                if (_presence == null)
                {
                    var monitor = new PresenceMonitor(ResolvePiccReaderName, line => Console.Error.WriteLine(line));
                    monitor.Start();
                    _presence = monitor;
                    Console.Error.WriteLine("[CLI] PresenceMonitor started (passive SCardGetStatusChange on the PICC reader; it never connects to the card)");
                }
                return _presence;
            }
        }

        private static SlotState StateOf(PresenceSnapshot s)
        {
            // A null snapshot maps to Unknown, so callers can pass monitor?.Snapshot() without a
            // null check.
            return s == null ? SlotState.Unknown
                : ReaderLogic.SlotStateOf(s.Healthy, s.Unavailable, s.Present, s.Empty);
        }

        /// <summary>
        /// Takes a presence snapshot; while the reader is healthy but reports the slot as unavailable,
        /// keeps taking snapshots until that clears or maxWaitMs has passed.
        /// </summary>
        private static PresenceSnapshot SettledSnapshot(PresenceMonitor monitor, int maxWaitMs)
        {
            if (monitor == null)
                return null;
            DateTime giveUpUtc = DateTime.UtcNow.AddMilliseconds(maxWaitMs);
            PresenceSnapshot snapshot = monitor.Snapshot();
            // Polls every 20 ms. The last snapshot is returned even if still unavailable, so
            // callers must check its state; a 100 ms limit gives about five re-reads.
            while (snapshot.Healthy && snapshot.Unavailable && DateTime.UtcNow < giveUpUtc)
            {
                Thread.Sleep(20);
                snapshot = monitor.Snapshot();
            }
            return snapshot;
        }

        /// <summary>
        /// Waits until presence changes from the given (presenceId, ATR) baseline — via state-change events
        /// (at most 250ms per wait, or whatever remains of untilUtc) — or until untilUtc.
        /// </summary>
        private static PresenceWait WaitWhileSamePresence(PresenceMonitor monitor, ReadCycle cycle, int presenceId, string atr, DateTime untilUtc)
        {
            if (monitor == null)
                return PresenceWait.Unavailable;
            while (true)
            {
                // Abort and shutdown are checked on every pass, so a long dwell ends within one
                // update wait, which lasts at most 250 ms.
                if (cycle.IsAborted || _readPassAborted || !_running)
                    return PresenceWait.Aborted;
                PresenceSnapshot s = monitor.Snapshot();
                if (!s.Healthy)
                    return PresenceWait.Unavailable;
                // The change check comes before the timeout check, so a change seen on the last
                // pass is reported as Changed, not TimedOut.
                if (ReaderLogic.PresenceChanged(presenceId, atr, s.Present, s.Empty, s.PresenceSeq, s.Atr))
                    return PresenceWait.Changed;

                int remainingMs = (int)(untilUtc - DateTime.UtcNow).TotalMilliseconds;
                if (remainingMs <= 0)
                    return PresenceWait.TimedOut;

                // Feedback (optional) plays during the removal-waits of otherwise idle polls.
                PlayPendingFeedbackWhileIdle();
                // Waiting on s.Version wakes the loop when a newer snapshot is published, not only
                // when the 250 ms slice ends.
                monitor.WaitForUpdate(s.Version, Math.Min(remainingMs, 250));
            }
        }

        /// <summary>
        /// No cycle or no Apple code means the Apple read never ran. Aborted is checked before
        /// could-not-connect; any other code means the card was reached.
        /// </summary>
        private static AppleOutcome AppleOutcomeOf(ReadCycle cycle)
        {
            if (cycle == null || !cycle.AppleCode.HasValue)
                return AppleOutcome.NotRun;
            CSAppleVas.ErrorCode code = cycle.AppleCode.Value;
            if (ReaderLogic.IsAppleAborted(code))
                return AppleOutcome.Aborted;
            return ReaderLogic.IsAppleCouldNotConnect(code) ? AppleOutcome.CouldNotConnect : AppleOutcome.ReachedCard;
        }

        /// <summary>
        /// Runs after every read to update the shared state that the next poll's gates use. A
        /// successful real read may arm the removal hold on the settled presence, and a failed read
        /// may feed the parked detector or mark the reader healthy. When readerQuiet is true, it
        /// also advances the LTPK self-heal. settled is non-null here because SettledSnapshot
        /// returns null only without a monitor. endSeq is -1 when no healthy end snapshot exists.
        /// </summary>
        private static void AfterReadPresenceBookkeepingV2(PresenceMonitor monitor, ReadCycle cycle, ReadPassInternalResult result, PresenceSnapshot s0, PresenceSnapshot sEnd, bool readerQuiet)
        {
            if (monitor == null || result == null)
                return;

            PresenceSnapshot settled = SettledSnapshot(monitor, V2_SETTLE_AFTER_MS);
            SlotState settledState = StateOf(settled);
            SlotState startState = StateOf(s0);
            int startSeq = s0 != null ? s0.PresenceSeq : -1;

            bool readSucceeded = result.IsSuccess && !result.IsUserIntervention;
            int endSeq = sEnd != null && sEnd.Healthy ? sEnd.PresenceSeq : -1;
            if (ReaderLogic.ShouldArmRemovalHold(readSucceeded, settledState, settled.PresenceSeq, endSeq))
            {
                // Arming records the settled presence and its payload; this is what the hold gate
                // and held-check re-verification at the start of the next poll compare against.
                _awaitRemovalActive = true;
                _awaitRemovalPresenceId = settled.PresenceSeq;
                _awaitRemovalAtr = settled.Atr;
                _awaitRemovalSinceUtc = DateTime.UtcNow;
                _awaitRemovalUntilUtc = DateTime.UtcNow.AddMilliseconds(V2_REMOVAL_HOLD_MS);
                _awaitRemovalParkedReported = false;
                _awaitRemovalPayload = result.Payload;
                _heldCheck = false;
            }
            else if (readSucceeded)
                LogDebug("[CLI] No removal hold: the read item " + (settledState == SlotState.Empty ? "has already been lifted" : settledState == SlotState.Unknown ? "is not observable right now" : "was replaced"));

            if (!result.IsSuccess)
            {
                AppleOutcome appleOutcome = AppleOutcomeOf(cycle);
                bool failedConnect = ReaderLogic.IsFailedConnectObservation(
                    startState, startSeq, s0 != null ? s0.Atr : null,
                    settledState, settled.PresenceSeq, settled.Atr,
                    result.ErrorCode, cycle.SuppressedReadFailure,
                    cycle.GoogleReachedCard, appleOutcome, cycle.DeadlineHit, cycle.GateUnanswered,
                    _stale.IsStale(settled.PresenceSeq, settled.Atr));
                // Failed-connect observations build the parked streak. When ObserveFailure reports
                // a new parked item, a re-check time is set and a pending report is flagged.
                if (failedConnect)
                {
                    if (_parked.ObserveFailure(settled.PresenceSeq, settled.Atr, DateTime.UtcNow, settled.LastArrivalUtc))
                    {
                        _parkedRecheckUtc = DateTime.UtcNow.AddMilliseconds(V2_PARKED_RECHECK_MS);
                        _parkedReportPending = true;
                        Console.Error.WriteLine(
                            $"[CLI] WARNING: card_parked — a card or phone (ATR: {settled.Atr}) has sat on the reader for " +
                            $"{(DateTime.UtcNow - settled.LastArrivalUtc).TotalSeconds:F0}s through {_parked.Streak} read attempts " +
                            "that could not reach it; waiting for it to be removed instead of reconnecting");
                    }
                    else if (!_parked.Parked)
                    {
                        LogDebug($"[CLI] Read attempt could not reach the item on the reader ({result.ErrorCode}), " +
                            $"streak {_parked.Streak}/{ParkedDetector.Threshold}, on the reader " +
                            $"{(DateTime.UtcNow - settled.LastArrivalUtc).TotalSeconds:F0}s (parked needs ≥{10}s)");
                    }
                }
                else if (appleOutcome == AppleOutcome.ReachedCard || cycle.GoogleReachedCard)
                {
                    // The reader reached the card, so it is healthy again
                    _parked.ObserveHealthy();
                }
            }

            // While a stale read may still be using the reader, the LTPK self-heal is neither
            // counted nor continued.
            if (!readerQuiet)
                return;

            // LTPK self-heal: count Google decrypt failures with the phone held still; once the streak is
            // reached, rewrite the key.
            if (_ltpkSelfHeal.Armed)
            {
                GoogleOutcome googleOutcome = ReaderLogic.GoogleOutcomeOf(
                    cycle.GoogleReachedCard, cycle.Path, readSucceeded, result.ErrorCode, result.ErrorMessage);
                // A decrypt failure counts only when the phone stayed in the field from start to
                // settled state; when Observe reports the streak is complete, the self-heal runs.
                bool stayedInField = ReaderLogic.PhoneStayedInField(startState, startSeq, settledState, settled.PresenceSeq);
                if (_ltpkSelfHeal.Observe(googleOutcome, stayedInField))
                    RunLtpkSelfHeal();
                else if (googleOutcome == GoogleOutcome.DecryptError && _ltpkSelfHeal.Armed)
                    Console.Error.WriteLine(
                        $"[CLI] LTPK self-heal: Google {result.ErrorMessage} {_ltpkSelfHeal.Streak}/{LtpkSelfHeal.Threshold} after a skipped secure-element write " +
                        $"({(stayedInField ? "phone held still" : "phone moved or not observable — not counted")})");
            }
            else if (_ltpkRewrite.Pending)
                ContinueLtpkSelfHeal();
        }

        private static void RunLtpkSelfHeal()
        {
            Console.Error.WriteLine(
                $"[CLI] WARNING: LTPK self-heal — Google Smart Tap failed to decrypt (VasDecryptError, or VasNoError without records) on {LtpkSelfHeal.Threshold} reads in a row " +
                "with the phone held still, after set_ltpk skipped the secure-element write on the strength of ltpk_provisioning.json; " +
                "invalidating the record and rewriting the LTPK (once per process)");
            // Without LTPK bytes in memory, the method returns before invalidating anything, so
            // the provisioning record stays as it was.
            if (_googleStoredLtpkBytes == null)
            {
                Console.Error.WriteLine("[CLI] WARNING: LTPK self-heal: no LTPK in memory — nothing to write");
                return;
            }
            // Order matters: the record is invalidated and the Google VAS recreated before
            // _googleLtpkWrittenToHardware is cleared and the rewrite begun. Later polls continue
            // a pending rewrite through _ltpkRewrite.Pending.
            InvalidateLtpkProvisioning("LTPK self-heal");
            ForceVasRecreation("google", 1000);
            _googleLtpkWrittenToHardware = false;
            _ltpkRewrite.Begin();
            ContinueLtpkSelfHeal();
        }
    }
}
