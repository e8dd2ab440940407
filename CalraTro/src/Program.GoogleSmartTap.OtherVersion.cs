using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using CSAppleVasAPI;
using GoogleVasAPI;

namespace CalraTro
{
    partial class Program
    {
        private static (bool success, string payload, List<object> records, string errorCode, string errorMessage) TryReadGoogleSmartTap(string oseResponseHex, ReadCycle cycle = null, bool isRetry = false)
        {
            // Circuit breaker: once the limit of consecutive timeouts is reached, every call
            // returns at once without touching the reader. The count is reset by a completed read
            // or by instance replacement.
            if (_consecutiveGoogleTimeouts >= MAX_GOOGLE_TIMEOUTS_BEFORE_SKIP)
            {
                LogDebug(string.Format("[CLI] Google VAS circuit breaker: skipping after {0} consecutive timeouts", _consecutiveGoogleTimeouts));
                return (false, null, null, "timeout", "Google SmartTap skipped (circuit breaker)");
            }

            try
            {
                // Each call takes a fresh token. A callback or background failure whose token no
                // longer matches belongs to an earlier read and must not overwrite this read's
                // results or signal its event. Legacy timing turns this check off.
                var callToken = Interlocked.Increment(ref _googleCallToken);
                _googleErrorCode = GoogleVasAPI.GoogleVas.ErrorCode.VasNoError;
                _googleRecords = null;
                _googleStatus = "";
                _googleOseResponse = "";
                // Reset all shared result fields before starting. Otherwise a stale value from the
                // previous read would be read as this read's answer if the event fired.
                _googleCompleteEvent.Reset();

                GoogleVasAPI.GoogleVas.GetDataCallback callback = (records, status, errCode, oseResponse) =>
                {
                    if (!_legacyTiming && callToken != Volatile.Read(ref _googleCallToken))
                    {
                        LogDebug("[CLI] Ignoring a late Google Smart Tap callback from an earlier read");
                        return;
                    }
                    _googleRecords = records;
                    _googleErrorCode = (GoogleVasAPI.GoogleVas.ErrorCode)errCode;
                    _googleStatus = status ?? "";
                    _googleOseResponse = oseResponse ?? "";
                    _googleCompleteEvent.Set();
                };

                var serviceList = new List<GoogleVasAPI.GoogleVas.ServiceType> { GoogleVasAPI.GoogleVas.ServiceType.SmartTap };
                // Five zero bytes are passed as capabilities.
                var capabilities = new byte[5]; // Empty capabilities - matching standalone working code

                var googleVasInstance = GetGoogleVas();
                var operationStart = DateTime.Now;
                var cardDetectedAtEntry = DateTime.UtcNow;
                Task googleTask = null;
                googleTask = Task.Run(() =>
                {
                    try
                    {
                        // GoogleVas.GetData(collectorId, locationId, terminalId, merchantName, merchantCategory, serviceList, capabilities, callback, OSE_RESPONSE_STR)
                        googleVasInstance.GetData(_googleCollectorId, (uint)_googleLocationId, (uint)_googleTerminalId, _googleMerchantName, _googleMerchantCategory, serviceList, capabilities, callback, oseResponseHex);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("[CLI] Google VAS GetData background thread exception: " + ex.Message);
                        if (_legacyTiming || callToken == Volatile.Read(ref _googleCallToken))
                        {
                            _googleErrorCode = (GoogleVasAPI.GoogleVas.ErrorCode)(-2);
                            _googleCompleteEvent.Set();
                        }
                    }
                    finally
                    {
                        // Clear the tracked task only if it is still this one. A newer read may
                        // already have replaced it.
                        Interlocked.CompareExchange(ref _googleGetDataTask, null, googleTask);
                    }
                });
                // The task is published after Task.Run. The CompareExchange in finally only clears
                // this exact task, so a fast finish leaves a completed task here, which
                // HandleAbort skips.
                _googleGetDataTask = googleTask;
                _lastGoogleTask = googleTask;

                // The watchdog only runs while a card is actually in the field
                // (cycle.CardDetectedUtc set by TryReadApple). Before a card arrives, GetData
                // keeps its old 8s cap — polling costs nothing with no phone there.
                bool completed;
                // Legacy timing, or a call with no cycle, keeps the single fixed 8s wait with no
                // watchdog and no abort handle.
                if (_legacyTiming || cycle == null)
                {
                    completed = _googleCompleteEvent.WaitOne(8000);
                }
                else
                {
                    // completed: the callback signaled; aborted: the abort command set the
                    // reading pass's cancel event while Google was still running (a late
                    // timeout would otherwise surface as "timeout" after the abort line was
                    // already printed to the service log, i.e. after "tap phone again" was up).
                    WaitHandle[] set = { _googleCompleteEvent, cycle.Abort };
                    int idx;
                    var watchdogExpired = false;
                    while (true)
                    {
                        // Identical to the earlier behaviour: one 8s wait on the primary call.
                        var remainingMs = 8000 - (int)(DateTime.Now - operationStart).TotalMilliseconds;
                        // Once the budget is spent, treat it as a plain timeout. A 0 or negative
                        // wait would not end the loop correctly.
                        if (remainingMs <= 0)
                        {
                            idx = WaitHandle.WaitTimeout;
                            break;
                        }
                        // With the watchdog off (0 or less), this is a single wait for the whole
                        // remaining budget. With it on, the wait is sliced to 50ms so the watchdog
                        // is rechecked often. Example: 8000ms cap with 3200ms already spent leaves
                        // 4800ms, waited as 50ms slices.
                        var waitMs = _googleWatchdogMs > 0 ? Math.Min(remainingMs, 50) : remainingMs;
                        idx = WaitHandle.WaitAny(set, waitMs);
                        if (idx == WaitHandle.WaitTimeout)
                        {
                            // The watchdog only starts once a card has been seen, either at entry
                            // or via cycle.CardDetectedUtc. Until it expires, keep polling in 50ms
                            // slices inside the 8s cap.
                            if (!ReaderLogic.GoogleWatchdogExpired(cardDetectedAtEntry, cycle.CardDetectedUtc, DateTime.UtcNow, _googleWatchdogMs))
                                continue;
                            watchdogExpired = true;
                        }
                        break;
                    }
                    // Check the event again even when WaitAny reported abort or timeout. The
                    // callback may have set it between the wait and this line, and a real reply
                    // takes priority over both.
                    completed = idx == 0 || _googleCompleteEvent.WaitOne(0);
                    // The abort command signalled the cycle while Google was still running. Return
                    // at once as "timeout" without touching the circuit breaker, so no late
                    // timeout follows the abort line in the log.
                    if (!completed && idx == 1)
                    {
                        try { googleVasInstance.Abort(); } catch { }
                        var stalled = (DateTime.Now - operationStart).TotalMilliseconds;
                        // Timings are only recorded when a card was actually present. Without a
                        // card, an abort simply ends an idle poll.
                        if (cycle.CardDetectedUtc != DateTime.MinValue)
                        {
                            if (isRetry) cycle.GoogleRetryMs = stalled; else cycle.GoogleMs = stalled;
                            Console.Error.WriteLine(string.Format("[CLI] WARNING: Google Smart Tap{0} cut by the read deadline after {1:F0}ms ({2:F0}ms after card detection)",
                                isRetry ? " retry" : "", stalled, (DateTime.UtcNow - cycle.CardDetectedUtc).TotalMilliseconds));
                        }
                        else
                        {
                            LogDebug(string.Format("[CLI] Google Smart Tap wait ended by the poll deadline after {0:F0}ms (no card)", stalled));
                        }
                        return (false, null, null, "timeout", "Operation aborted by timeout watchdog");
                    }
                    else if (!completed && watchdogExpired)
                    {
                        var stalled = (DateTime.Now - operationStart).TotalMilliseconds;
                        if (isRetry) cycle.GoogleRetryMs = stalled; else cycle.GoogleMs = stalled;
                        // Capture the slot state before Abort, so the stall verdict can compare
                        // the card seen at the stall with the card seen after replacement.
                        var stallSnapshot = _presence?.Snapshot();
                        try { googleVasInstance.Abort(); } catch { }
                        var abortAt = DateTime.UtcNow;
                        // Give GetData up to 200ms to unwind after Abort. The result tells
                        // HandleGoogleStallV2 whether the call stopped or is still running.
                        var exitedOnAbort = SafeWait(googleTask, V2_GOOGLE_STALL_ABORT_WAIT_MS);
                        var abortWaitMs = (int)(DateTime.UtcNow - abortAt).TotalMilliseconds;
                        // Abort can win the heartbeat-loop race after HandleGetData
                        // has already completed. Prefer a real reply if it is already there; only
                        // genuine nothing-to-show stalls are replaced.
                        if ( !_googleCompleteEvent.WaitOne(0) || (int)_googleErrorCode == -5 )
                            return HandleGoogleStallV2( googleVasInstance, googleTask, stalled, exitedOnAbort, abortWaitMs, stallSnapshot, cycle, isRetry );
                        Console.Error.WriteLine(string.Format(
                            "[CLI] WARNING: Google Smart Tap answered {0}ms after the watchdog's Abort ({1}) — using that answer", abortWaitMs, _googleErrorCode));
                        completed = true;
                    }
                }
                // Bumping the token once the read has settled makes any later callback from this
                // same GetData look stale, so it cannot overwrite results that are already being
                // used.
                if (completed && !_legacyTiming) Interlocked.Increment(ref _googleCallToken);
                var googleElapsed = (DateTime.Now - operationStart).TotalMilliseconds;
                if (cycle != null) { if (isRetry) cycle.GoogleRetryMs = googleElapsed; else cycle.GoogleMs = googleElapsed; }
                if (!completed || _googleErrorCode != GoogleVasAPI.GoogleVas.ErrorCode.VasNoError)
                    Console.Error.WriteLine(string.Format("[CLI] WARNING: Google VAS result: {0}completed={1}, errorCode={2}, elapsed={3:F0}ms, records={4}", isRetry ? "watchdog retry, " : "", completed, _googleErrorCode, googleElapsed, _googleRecords?.Count ?? -1));
                else if (isRetry)
                    Console.Error.WriteLine(string.Format("[CLI] Google VAS OK: {0} records in {1:F0}ms (Smart Tap watchdog retry)", _googleRecords?.Count ?? 0, googleElapsed));
                else
                    Console.Error.WriteLine(string.Format("[CLI] Google VAS OK: {0} records in {1:F0}ms", _googleRecords?.Count ?? 0, googleElapsed));
                if (completed)
                {
                    var errCodeSnapshot = _googleErrorCode;
                    // Codes -5, -2 and -1 do not count as evidence that the phone answered. Every
                    // other completed result refreshes presence and marks the card as reached.
                    if ((int)errCodeSnapshot != -5 && (int)errCodeSnapshot != -2 && (int)errCodeSnapshot != -1)
                    {
                        // The golden use case — a phone left on the reader answers only
                        // AndroidPay SELECT for 4+ minutes with the ATR unchanged as the sole signal.
                        _lastPresenceUtc = DateTime.UtcNow;
                        if (cycle != null)
                        {
                            cycle.GoogleReachedCard = true;
                            // A Google answer is enough on its own to record card detection, for
                            // cycles where the Apple poll saw nothing.
                            if (cycle.CardDetectedUtc == DateTime.MinValue) cycle.CardDetectedUtc = DateTime.UtcNow;
                        }
                        // Remembering AndroidPay evidence lets later reads skip Apple VAS while
                        // the same presence stays.
                        if (!_legacyTiming)
                            NoteAndroidOse(_googleOseResponse, "Google Smart Tap");
                    }
                    // No detail line is logged for success, for the -10 code
                    // (reported as other_card) or for -5.
                    if (errCodeSnapshot != GoogleVasAPI.GoogleVas.ErrorCode.VasNoError && (int)errCodeSnapshot != -10 && (int)errCodeSnapshot != -5)
                        LogGoogleFailureDetail(errCodeSnapshot);
                }

                // Always Abort after the Google read settles — not only after success.
                // Reader-reset reports are back-to-back transactions while the card is still
                // on the reader; Abort must clear lingering CCID state.
                if (completed)
                {
                    try
                    {
                        googleVasInstance.Abort();
                        Console.Error.WriteLine("[CLI] Google VAS Abort() called to release card lock for feedback");
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("[CLI] Google VAS Abort() exception (non-fatal): " + ex.Message);
                    }
                }

                if (!completed)
                {
                    // Only a timeout without completion counts toward the breaker. Any completed
                    // answer, even an error, resets the count below.
                    _consecutiveGoogleTimeouts++;
                    if (_consecutiveGoogleTimeouts == MAX_GOOGLE_TIMEOUTS_BEFORE_SKIP)
                    {
                        Console.Error.WriteLine(string.Format("[CLI] Google VAS circuit breaker ACTIVATED after {0} consecutive timeouts — skipping Google VAS until next VAS recreation or successful read",
                            _consecutiveGoogleTimeouts));
                    }
                    try { googleVasInstance.Abort(); } catch { }
                    // Store -2 so callers reading _googleErrorCode see a timeout, not the initial
                    // VasNoError.
                    _googleErrorCode = (GoogleVasAPI.GoogleVas.ErrorCode)(-2);
                    return (false, null, null, "timeout", "Google SmartTap callback did not fire within 8s");
                }

                _consecutiveGoogleTimeouts = 0;

                if (_googleErrorCode == GoogleVasAPI.GoogleVas.ErrorCode.VasNoError)
                {
                    if (_googleRecords == null || _googleRecords.Count == 0)
                    {
                        Console.Error.WriteLine("[CLI] WARNING: Google VAS returned VasNoError but with 0 records - LTPK may be incorrect or collector mismatch");
                    }
                }

                if (_googleErrorCode == GoogleVasAPI.GoogleVas.ErrorCode.VasNoError && _googleRecords != null && _googleRecords.Count > 0)
                {
                    var outRecords = new List<object>();
                    string payload = null;

                    foreach (var record in _googleRecords)
                    {
                        var recordItems = new List<object>();
                        foreach (var item in record.items)
                        {
                            var valueHex = BitConverter.ToString(item.Value).Replace("-", "");
                            // The returned payload is the first item value of the first
                            // record, not the OSE reply itself.
                            if (payload == null)
                                payload = valueHex;
                            recordItems.Add(new
                            {
                                name = item.Key.ToString(),
                                value = valueHex
                            });
                        }
                        outRecords.Add(new
                        {
                            issuer = record.issuer,
                            collectorId = record.collectorId,
                            items = recordItems
                        });
                    }

                    return (true, payload, outRecords, null, null);
                }

                if ((int)_googleErrorCode == -8)
                {
                    return (false, null, null, "user_intervention", "Please check the phone for instruction");
                }

                if ((int)_googleErrorCode == -10)
                {
                    return (false, null, null, "other_card", "Physical NFC card detected");
                }

                return (false, null, null, "google_error", _googleErrorCode.ToString());
            }
            catch (Exception ex)
            {
                return (false, null, null, "exception", ex.Message);
            }
        }

        private static (bool success, string payload, List<object> records, string errorCode, string errorMessage)
            HandleGoogleStallV2(GoogleVas instance, Task task, double stallMs, bool exitedOnAbort, int abortWaitMs, PresenceSnapshot atStall, ReadCycle cycle, bool isRetry)
        {
            // Count stalls per cycle before any early return, so that no-retry outcomes are
            // counted too.
            cycle.GoogleStalls++;
            Console.Error.WriteLine(string.Format("[CLI] WARNING: Google Smart Tap{0} silent for {1:F0}ms with a phone on the reader ",
                    isRetry ? " retry" : "", stallMs) +
                string.Format("(watchdog {0}ms); GetData {1}; ",
                    _googleWatchdogMs, exitedOnAbort
                        ? string.Format("stopped {0}ms after Abort", abortWaitMs)
                        : string.Format("still running {0}ms after Abort", abortWaitMs)) +
                "slot: " + DescribeSlot(atStall) + " — replacing the Google instance");
            int disposeMs;
            // Replacement bumps the call token, so no callback from the stalled call can land in
            // the retry.
            var disposed = ReplaceStalledGoogleInstanceV2(instance, task, out disposeMs);
            // If Dispose is still running, a retry would start a second Smart Tap transaction at
            // the same time. The next poll waits for the tracked dispose task instead.
            if (!disposed)
            {
                Console.Error.WriteLine(string.Format("[CLI] WARNING: Google Smart Tap stall: Dispose of the stalled instance still running after {0}ms — no retry; the next poll waits for it before using Google", disposeMs));
                return (false, null, null, "timeout", "Google Smart Tap stalled (instance still being disposed)");
            }
            var settled = SettledSnapshot(_presence, 200);
            // -1 means the card was not observed at the stall or after it, so the same-card
            // comparison cannot match.
            var stallSeq = atStall != null && atStall.Healthy && atStall.Present ? atStall.PresenceSeq : -1;
            var nowSeq = settled != null && settled.Healthy ? settled.PresenceSeq : -1;
            // Retry only when the verdict says Retry. Being already in a retry, a cancelled read,
            // or a different or missing card all end here as a timeout.
            var verdict = ReaderLogic.DecideGoogleStall(isRetry, ReadCancelled(cycle), stallSeq, atStall?.Atr, StateOf(settled), nowSeq, settled?.Atr);
            if (verdict != GoogleStallVerdict.RetrySamePhone)
            {
                Console.Error.WriteLine(string.Format("[CLI] WARNING: Google Smart Tap stall: instance replaced (Dispose {0}ms), no retry ({1}); slot: {2}", disposeMs, verdict, DescribeSlot(settled)));
                return (false, null, null, "timeout", string.Format("Google Smart Tap stalled ({0})", verdict));
            }
            // Wait up to 300ms for the slot to lose exclusive or unavailable ownership. The retry
            // still goes ahead if it does not, and that is logged as "still held".
            var freedAfterMs = WaitForCardReleaseV2(_presence, V2_GOOGLE_RELEASE_WAIT_MS);
            var logAtr = cycle.Atr.Length > 0 ? cycle.Atr : (atStall?.Atr ?? "");
            Console.Error.WriteLine(string.Format("[CLI] WARNING: Google Smart Tap stall: instance replaced (Dispose {0}ms), same phone still on the reader, ", disposeMs) +
                "card " + (freedAfterMs >= 0 ? string.Format("free after {0}ms", freedAfterMs) : string.Format("still held after {0}ms", V2_GOOGLE_RELEASE_WAIT_MS)) +
                $", retrying once without Apple VAS - trying Google Smart Tap (ATR: {logAtr})");
            // The retry gets its own full protocol budget from the first
            // stall — stall detection (in the 4s watchdog window), instance replacement, card
            // release, then up to 8s in the retry's own GetData.
            cycle.GoogleRetryUntilUtc = ReaderLogic.GoogleRetryDeadline(DateTime.UtcNow, _googleWatchdogMs, V2_GOOGLE_STALL_HANDLING_MS, cycle.CardDetectedUtc, V2_TRANSACTION_BUDGET_MS, V2_GOOGLE_RETRY_MAX_EXTRA_MS);
            // An empty oseResponseHex and isRetry=true. A second stall in the retry cannot lead to
            // another retry.
            return TryReadGoogleSmartTap("", cycle, true);
        }

        private static bool ReplaceStalledGoogleInstanceV2(GoogleVas instance, Task task, out int disposeMs)
        {
            // Invalidate the stalled call's token first, so any late callback is dropped before
            // the instance is released.
            Interlocked.Increment(ref _googleCallToken);
            // Only drop the shared instance if it is still the stalled one, so GetGoogleVas builds
            // a new one next time.
            if (ReferenceEquals(_googleVas, instance)) _googleVas = null;
            Interlocked.CompareExchange(ref _googleGetDataTask, null, task);
            // A replaced instance starts with a clean circuit breaker.
            _consecutiveGoogleTimeouts = 0;
            _lastVasRecreation = DateTime.Now;
            var disposeAt = DateTime.UtcNow;
            var disposeTask = Task.Run(() =>
            {
                try { instance?.Dispose(); }
                catch (Exception ex) { Console.Error.WriteLine("[CLI] Google Smart Tap stall: Dispose exception (non-fatal): " + ex.Message); }
            });
            var settled = SafeWait(disposeTask, V2_GOOGLE_STALL_DISPOSE_WAIT_MS);
            disposeMs = (int)(DateTime.UtcNow - disposeAt).TotalMilliseconds;
            // The captured `task` being the tracked one does not
            // mean settled. Keep the dispose task tracked while it is still running so the
            // next poll waits for it instead of queuing a concurrent Smart Tap transaction.
            if (ReferenceEquals(_lastGoogleTask, task)) _lastGoogleTask = settled ? null : disposeTask;
            return settled;
        }

        // Wait bounded for the slot to leave the unavailable state and
        // exclusive ownership, then report how long it took (-1 if it did not or the
        // slot is not observable).
        private static int WaitForCardReleaseV2(PresenceMonitor monitor, int maxMs)
        {
            if (monitor == null) return -1;
            var start = DateTime.UtcNow;
            while (true)
            {
                var snap = monitor.Snapshot();
                if (!snap.Healthy) return -1;
                var elapsed = (int)(DateTime.UtcNow - start).TotalMilliseconds;
                // Released means neither unavailable nor held exclusively. An unhealthy monitor
                // makes the slot unobservable and returns -1 at once.
                if (!snap.Unavailable && !snap.Exclusive) return elapsed;
                if (elapsed >= maxMs) return -1;
                // Wake on the next monitor update or after at most 25ms, never past maxMs.
                monitor.WaitForUpdate(snap.Version, Math.Min(25, maxMs - elapsed));
            }
        }

        private static string DescribeSlot(PresenceSnapshot s)
        {
            if (s == null || !s.Healthy) return "not observable";
            // Unavailable is reported ahead of present and empty, because it masks the presence
            // state.
            var state = s.Unavailable ? "unavailable" : (s.Present ? "present" : (s.Empty ? "empty" : "unknown"));
            return string.Format("{0}{1}{2}, presence #{3}",
                state, s.Exclusive ? ", held exclusively" : "", s.InUse ? ", in use" : "", s.PresenceSeq);
        }

        // Remembers AndroidPay-SELECT evidence from a Google Smart Tap exchange,
        // so that while the same presence stays, the next reads skip Apple VAS.
        private static void NoteAndroidOse(string oseHex, string source)
        {
            var snap = _presence?.Snapshot();
            // Evidence is only recorded for a healthy, present slot, tied to its presence number
            // and ATR.
            if (snap == null || !snap.Healthy || !snap.Present) return;
            var alreadyKnown = _knownAndroid.Matches(SlotState.Present, snap.PresenceSeq, snap.Atr);
            // Log only the first time this presence is learned, not on every read.
            if (_knownAndroid.Remember(oseHex, snap.PresenceSeq, snap.Atr) && !alreadyKnown)
                LogDebug(string.Format("[CLI] {0}: the wallet answered AndroidPay — while presence #{1} stays, reads skip Apple VAS", source, snap.PresenceSeq));
        }

        // GoogleVas.ErrorCode is a small observed set — map each code to a
        // one-line suggestion for the service log so the next capture shows what to try.
        private static void LogGoogleFailureDetail(GoogleVasAPI.GoogleVas.ErrorCode code)
        {
            string hint;
            switch ((int)code)
            {
                case -8: hint = "phone needs the member: unlock it or pick the pass"; break;
                case -6: hint = "usually the phone left the field mid-exchange (SCardTransmit 0x458/0x1F just before it); persistent on a phone held still points to an LTPK/collector mismatch"; break;
                case -4: hint = "the handset rejected the Smart Tap request (stale key version for this collector, a pass in a bad state, or an unsupported Smart Tap version) — not recreating VAS"; break;
                case -3: hint = "RF link lost mid-exchange (phone moved)"; break;
                default: hint = ""; break;
            }
            var oseTail = (_googleOseResponse ?? "");
            // Cap the OSE response at 160 characters, so one log line stays readable.
            if (oseTail.Length > 160) oseTail = oseTail.Substring(0, 160) + "…";
            Console.Error.WriteLine(string.Format(
                "[CLI] WARNING: Google Smart Tap {0}: status='{1}' collectorId={2} ", code, _googleStatus, _googleCollectorId) +
                string.Format("ltpkCollectorId={0} ltpkVersion={1} ", _googleStoredCollectorIdForLtpk, _googleStoredLtpkVersion) +
                "oseResponse=" + (oseTail.Length > 0 ? oseTail : "-") +
                (hint.Length > 0 ? " — " + hint : ""));
        }
        private static void HandleAbort()
        {
            // Send abort SCardCancel() signal to interrupt NFC communication:
            // each interface should abort automatically when timeout, just
            // wait a few MS to flush any status data to the buffer and send ok to the caller.

            _readPassAborted = true;

            // An abort landing during the first Apple poll could set
            // only the global flag while the consuming GetData loop's per-cycle token was
            // still clear. Set the pass's own token too.
            try { _currentCycle?.Abort.Set(); } catch { }

            try { _appleVas?.Abort(); } catch { }
            try { _googleVas?.Abort(); } catch { }

            // Await outstanding VAS tasks with a bounded ceiling; log any that
            // still refuse to unwind so the latent hang stays visible.
            try
            {
                // Copy the task fields into locals first, because the tasks clear these fields
                // themselves when they finish.
                var g = _googleGetDataTask;
                var a = _appleGetDataTask;
                // Bounded waits: Google up to 500ms, Apple up to 200ms. The abort reply is sent
                // even if a task never unwinds.
                if (g != null && !g.IsCompleted) g.Wait(500);
                if (a != null && !a.IsCompleted) a.Wait(200);
            }
            catch { }

            // Clear any pending feedback
            try
            {
                lock (_feedbackLock)
                {
                    // Cancelling and bumping the counter stops any running DoFeedbackSuccess at
                    // its next check.
                    _feedbackCts?.Cancel();
                    _feedbackCounter++;
                }
                lock (_pendingFeedbackLock)
                {
                    // Drop deferred feedback, so the next read_pass does not play it after an
                    // abort.
                    _pendingFeedbackType = null;
                }
            }
            catch { }

            // "ok" is sent in every case, because every cleanup step above ignores its own
            // failures.
            SendResponse(new { status = "ok", message = "Aborted" });
        }
        private static void HandleBeep(JsonElement root)
        {
            // Acquire reader lock with short timeout - respond cleanly if reader is busy
            if (!_readerSemaphore.Wait(200))
            {
                SendError("reader_busy", "Reader is busy");
                return;
            }
            try
            {
                // Even with the semaphore held, an earlier read task may still be using the
                // reader. Report busy rather than send escape commands into it.
                if (StaleReadHoldsReaderV2())
                {
                    SendError("reader_busy", "Reader is busy");
                    return;
                }

                int duration = 100;
                // GetInt32 throws for a non-integer value. That throw is reported as beep_error.
                if (root.TryGetProperty("duration", out var d))
                    duration = d.GetInt32();

                // Convert ms to 10ms units (reader's unit), rounding to the nearest unit:
                // 100ms -> 10, 450ms -> 45, 3000ms -> 255.
                int count = Math.Max(1, Math.Min(255, (duration + 5) / 10));

                // DO NOT restart CCID if already connected — the restart proved catastrophic
                // in production. We share the existing CCID connection; if the reader is gone,
                // ConnectDirect() fails and we return not_connected below.
                string cmd = $"E0 00 00 28 01 {count:X2}";  // One 10ms beep unit per count
                if (GetAppleVas().ConnectDirect())
                {
                    GetAppleVas().SendEscapeCommand(cmd, "*", out string res);
                    GetAppleVas().Disconnect();
                    SendResponse(new { status = "ok" });
                }
                else
                {
                    SendError("not_connected", "Could not connect to reader");
                }
            }
            catch (Exception ex)
            {
                SendError("beep_error", ex.Message);
            }
            finally
            {
                // Released on every path, including the early busy and not_connected returns,
                // since they all sit inside this try.
                _readerSemaphore.Release();
            }
        }

        private static void HandleLed(JsonElement root)
        {
            // Acquire reader lock with short timeout - respond cleanly if reader is busy
            if (!_readerSemaphore.Wait(200))
            {
                SendError("reader_busy", "Reader is busy");
                return;
            }
            try
            {
                if (StaleReadHoldsReaderV2())
                {
                    SendError("reader_busy", "Reader is busy");
                    return;
                }

                int state = 0;
                if (root.TryGetProperty("state", out var s))
                    state = s.GetInt32();

                // Real 0x29 state byte is the LED IO mask: 02 = green, 04 = red, 00 = off (live-validated).
                // DO NOT restart CCID — put LED command directly into the existing session.
                string cmd = $"E0 00 00 29 01 {state:X2}";
                if (GetAppleVas().ConnectDirect())
                {
                    GetAppleVas().SendEscapeCommand(cmd, "*", out string res);
                    GetAppleVas().Disconnect();
                    SendResponse(new { status = "ok" });
                }
                else
                {
                    SendError("not_connected", "Could not connect to reader");
                }
            }
            catch (Exception ex)
            {
                SendError("led_error", ex.Message);
            }
            finally
            {
                _readerSemaphore.Release();
            }
        }

        private static void HandleConfigureBuzzer(JsonElement root)
        {
            // Acquire reader lock with short timeout - respond cleanly if reader is busy
            if (!_readerSemaphore.Wait(200))
            {
                SendError("reader_busy", "Reader is busy");
                return;
            }
            try
            {
                if (StaleReadHoldsReaderV2())
                {
                    SendError("reader_busy", "Reader is busy");
                    return;
                }

                bool enable = false;
                if (root.TryGetProperty("enable", out var e))
                    enable = e.GetBoolean();

                string cmd = enable ? "E0 00 00 21 01 0F" : "E0 00 00 21 01 07";
                // DO NOT restart CCID — share existing connection.
                if (GetAppleVas().ConnectDirect())
                {
                    GetAppleVas().SendEscapeCommand(cmd, "*", out string res);
                    GetAppleVas().Disconnect();
                    SendResponse(new { status = "ok", enabled = enable });
                }
                else
                {
                    SendError("not_connected", "Could not connect to reader");
                }
            }
            catch (Exception ex)
            {
                SendError("configure_buzzer_error", ex.Message);
            }
            finally
            {
                _readerSemaphore.Release();
            }
        }

        private static void HandleFeedbackSuccess()
        {
            Console.Error.WriteLine($"[CLI] HandleFeedbackSuccess called, isReadingPass={_isReadingPass}");

            // Record the feedback as pending so the next read_pass plays it if the reader
            // stays busy; try to play it now in the background without blocking the
            // command loop on the reader lock.
            lock (_pendingFeedbackLock)
            {
                // The feedback is marked pending before the attempt. If the reader stays busy, the
                // next read_pass can still play it.
                _pendingFeedbackType = "success";
            }

            Task.Run(() =>
            {
                // Wait at most V2_SUCCESS_DRAIN_MS on a pool thread, so the command loop never
                // blocks on the reader lock.
                if (!_readerSemaphore.Wait(V2_SUCCESS_DRAIN_MS))
                {
                    Console.Error.WriteLine("[CLI] HandleFeedbackSuccess: reader busy, will play deferred at next read_pass");
                    return;
                }

                try
                {
                    if (StaleReadHoldsReaderV2())
                    {
                        Console.Error.WriteLine("[CLI] HandleFeedbackSuccess: previous read task still using the reader, will play deferred at next read_pass");
                        return;
                    }

                    Console.Error.WriteLine("[CLI] HandleFeedbackSuccess: playing immediately under semaphore");
                    PlayPendingFeedbackSynchronous();
                }
                finally
                {
                    _readerSemaphore.Release();
                }
            });
        }

        private static void DoFeedbackSuccess(int myFeedbackId)
        {
            LogDebug($"[CLI] DoFeedbackSuccess started, myId={myFeedbackId}, currentCounter={_feedbackCounter}");

            // Check immediately if we've been superseded before we even start
            if (_feedbackCounter != myFeedbackId)
            {
                Console.Error.WriteLine($"[CLI] DoFeedbackSuccess CANCELLED early - myId={myFeedbackId} != counter={_feedbackCounter}");
                return;
            }

            // Get the cancellation token
            CancellationToken token;
            lock (_feedbackLock)
            {
                token = _feedbackCts?.Token ?? CancellationToken.None;
            }

            // Check again
            if (_feedbackCounter != myFeedbackId)
            {
                Console.Error.WriteLine($"[CLI] DoFeedbackSuccess CANCELLED - myId={myFeedbackId} != counter={_feedbackCounter}");
                return;
            }

            // Connect to reader with multiple retries
            bool connected = false;
            int retries = 0;
            while (!connected && retries < 3)
            {
                try
                {
                    Console.Error.WriteLine($"[CLI] DoFeedbackSuccess connecting to reader (attempt {retries + 1})...");
                    // Up to three connect attempts 100ms apart. Each failure throws away the
                    // feedback instance so the next attempt gets a fresh one.
                    connected = GetFeedbackVas().ConnectDirect();
                    if (connected)
                    {
                        break;
                    }

                    Console.Error.WriteLine("[CLI] DoFeedbackSuccess connect failed");

                    // Recreate VAS instance on failure
                    try { _feedbackVas?.Disconnect(); } catch { }
                    _feedbackVas = null;

                    Thread.Sleep(100);
                    retries++;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[CLI] DoFeedbackSuccess connect exception: " + ex.Message);
                    try { _feedbackVas?.Disconnect(); } catch { }
                    _feedbackVas = null;
                    Thread.Sleep(100);
                    retries++;
                }
            }

            try
            {
                if (connected)
                {
                    Console.Error.WriteLine("[CLI] DoFeedbackSuccess connected, sending GREEN LED + quick double beep");

                    // E0 00 00 28 = Buzzer/Sound, 01 = length, xx = duration in units of 10ms
                    // Quick double beep: 50ms on, 100ms off, 50ms on
                    string res;
                    GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 02", "*", out res); // Green LED on
                    GetFeedbackVas().SendEscapeCommand("E0 00 00 28 01 05", "*", out res); // First beep (50ms)

                    // Stop after the first beep if superseded. The finally block still turns the
                    // LED off.
                    if (token.IsCancellationRequested || myFeedbackId != _feedbackCounter)
                    {
                        Console.Error.WriteLine("[CLI] DoFeedbackSuccess cancelled mid-execution");
                        return;
                    }

                    Thread.Sleep(100); // 100ms gap between beeps

                    if (!token.IsCancellationRequested && myFeedbackId == _feedbackCounter)
                    {
                        GetFeedbackVas().SendEscapeCommand("E0 00 00 28 01 05", "*", out res); // Second beep (50ms)
                    }

                    // Reduce hold time: only keep green LED for 200ms total (50ms beeps + gaps are hardware-driven)
                    for (int i = 0; i < 4 && !token.IsCancellationRequested && myFeedbackId == _feedbackCounter; i++)
                    {
                        Thread.Sleep(50);
                    }
                }
                else
                {
                    Console.Error.WriteLine("[CLI] DoFeedbackSuccess FAILED to connect to reader");
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[CLI] DoFeedbackSuccess EXCEPTION: " + ex.Message);
            }
            finally
            {
                // Always clean up the connection to prevent reader lock
                try
                {
                    if (connected)
                    {
                        string res;
                        // LED off and disconnect on every connected path, so the reader is not
                        // left held by feedback.
                        GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 00", "*", out res);
                        GetFeedbackVas().Disconnect();
                    }
                }
                catch
                {
                    // If cleanup fails, try to force disconnect to prevent lock
                    try
                    {
                        try { _feedbackVas?.Disconnect(); } catch { }
                        _feedbackVas = null;

                        if (GetFeedbackVas().ConnectDirect())
                        {
                            string res;
                            GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 00", "*", out res);
                            GetFeedbackVas().Disconnect();
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        private static void HandleFeedbackError()
        {
            Console.Error.WriteLine($"[CLI] HandleFeedbackError called, isReadingPass={_isReadingPass}");

            // Record the feedback as pending so the next read_pass plays it if the reader
            // stays busy; try to play it now in the background without blocking the
            // command loop on the reader lock.
            lock (_pendingFeedbackLock)
            {
                // Same pattern as the success handler: mark the feedback pending, then try to play
                // it now in the background.
                _pendingFeedbackType = "error";
            }

            Task.Run(() =>
            {
                if (!_readerSemaphore.Wait(V2_SUCCESS_DRAIN_MS))
                {
                    Console.Error.WriteLine("[CLI] HandleFeedbackError: reader busy, will play deferred at next read_pass");
                    return;
                }

                try
                {
                    if (StaleReadHoldsReaderV2())
                    {
                        Console.Error.WriteLine("[CLI] HandleFeedbackError: previous read task still using the reader, will play deferred at next read_pass");
                        return;
                    }

                    Console.Error.WriteLine("[CLI] HandleFeedbackError: playing immediately under semaphore");
                    PlayPendingFeedbackSynchronous();
                }
                finally
                {
                    _readerSemaphore.Release();
                }
            });
        }
    }
}
