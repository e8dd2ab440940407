using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GoogleVasAPI;

namespace CalraTro
{
    internal partial class Program
    {
                // Try to read Google SmartTap from the card
        // NOTE: We intentionally do NOT abort other active Google instances here.
        private static (bool success, string payload, List<object> records, string errorCode, string errorMessage) TryReadGoogleSmartTap(string oseResponseHex, ReadCycle cycle = null, bool isRetry = false)
        {
            // Skip Google entirely if we've hit too many consecutive timeouts
            // This avoids wasting ~8s per pass when terminal never sends AndroidPay
            if (_consecutiveGoogleTimeouts >= MAX_GOOGLE_TIMEOUTS_BEFORE_SKIP)
            {
                // This returns before a token is taken or any shared field is reset, so a skipped
                // call leaves the previous read's result fields as they were.
                LogDebug($"[CLI] Google VAS circuit breaker: skipping after {_consecutiveGoogleTimeouts} consecutive timeouts");
                return (false, null, null, "timeout", "Google SmartTap skipped (circuit breaker)");
            }

            try
            {
                // Token identifies this call: a completion that arrives after the watchdog gave up does not
                // belong to this read (each read creates a new token).
                int callToken = Interlocked.Increment(ref _googleCallToken);
                // The result fields are static and shared by every read, so they are cleared
                // before this call begins. Otherwise the previous read's code or records could be
                // taken as this read's answer.
                _googleErrorCode = GoogleVas.ErrorCode.VasNoError;
                _googleRecords = null;
                _googleStatus = "";
                _googleOseResponse = "";
                // The reset must come before GetData starts. A reset after it could clear this
                // read's own Set, and the wait would then run to its timeout.
                _googleCompleteEvent.Reset();

                DateTime callStartUtc = DateTime.UtcNow;
                var callback = new GoogleVas.GetDataCallback((records, status, errCode, oseResponse) =>
                {
                    // Legacy timing skips the token check, so there any callback, late ones
                    // included, overwrites the shared result fields.
                    if (!_legacyTiming && callToken != Volatile.Read(ref _googleCallToken))
                    {
                        Console.Error.WriteLine($"[CLI] Ignoring a late Google Smart Tap callback from an earlier read: " +
                            $"{(GoogleVas.ErrorCode)errCode}, records={records?.Count ?? 0}, status='{status ?? ""}', " +
                            $"{(DateTime.UtcNow - callStartUtc).TotalMilliseconds:F0}ms after that call began");
                        return; // a late callback from an earlier read: do not overwrite this read's answer
                    }
                    _googleRecords = records;
                    _googleErrorCode = (GoogleVas.ErrorCode)errCode;
                    _googleStatus = status ?? "";
                    _googleOseResponse = oseResponse ?? "";
                    _googleCompleteEvent.Set();
                });

                // Build Google parameters
                var serviceList = new List<GoogleVas.ServiceType> { GoogleVas.ServiceType.TRANSPORT };
                var capabilities = new byte[5];

                var googleVasInstance = GetGoogleVas();
                var googleStart = DateTime.Now;

                var getDataStartUtc = DateTime.UtcNow;

                Task googleTask = null;
                // googleTask is declared first so the lambda can name its own task in the
                // CompareExchange in its finally block.
                googleTask = Task.Run(() =>
                {
                        try
                        {
                            googleVasInstance.GetData(
                                _googleCollectorId,
                                _googleLocationId,
                                _googleTerminalId,
                                _googleMerchantName,
                                _googleMerchantCategory,
                                serviceList,
                                capabilities,
                                callback,
                                oseResponseHex);
                        }
                        catch (Exception getDataEx)
                        {
                            Console.Error.WriteLine($"[CLI] Google VAS GetData background thread exception: {getDataEx.Message}");
                            // Only signal/publish if this call still owns the slot — a replacement or a newer
                            // token's call must not be clobbered by a late failure.
                            if (_legacyTiming || callToken == Volatile.Read(ref _googleCallToken))
                            {
                                _googleErrorCode = (GoogleVas.ErrorCode)(-2);
                                _googleCompleteEvent.Set();
                            }
                        }
                        finally
                        {
                            // Clear only if it is still our task — a recreated instance sets its own later.
                            Interlocked.CompareExchange(ref _googleGetDataTask, null, googleTask);
                        }
                    });
                // Published so HandleAbort can wait for the running GetData, and so the next poll
                // can see a task still in progress.
                _googleGetDataTask = googleTask;
                _lastGoogleTask = googleTask;

                bool completed;
                if (_legacyTiming || cycle == null)
                {
                    completed = _googleCompleteEvent.WaitOne(8000);
                }
                else
                {
                    // Poll loop: 8s deadline, the cycle's abort, and the Google watchdog measured from the
                    // cycle's card detection.
                    var waits = new[] { _googleCompleteEvent, cycle.Abort };
                    int rc;
                    var watchdogFired = false;
                    while (true)
                    {
                        // The 8s is counted from googleStart, just before the task starts. After
                        // 7,960ms, remaining is 40 and the next slice is 40ms; at 8,000ms or more
                        // the loop ends as a timeout.
                        var remaining = 8000 - (int)(DateTime.Now - googleStart).TotalMilliseconds;
                        if (remaining <= 0) { rc = WaitHandle.WaitTimeout; break; }
                        // With the watchdog on, waits run in slices of at most 50ms so the
                        // watchdog is checked between them; with it off, one wait covers the rest
                        // of the 8s. WaitAny reports the lowest signalled index, so completion (0)
                        // wins over the cycle's abort (1).
                        rc = WaitHandle.WaitAny(waits,
                            _googleWatchdogMs > 0 ? Math.Min(remaining, 50) : remaining);
                        if (rc == WaitHandle.WaitTimeout)
                        {
                            if (!ReaderLogic.GoogleWatchdogExpired(getDataStartUtc, cycle.CardDetectedUtc, DateTime.UtcNow, _googleWatchdogMs))
                                continue;
                            watchdogFired = true;
                        }
                        break;
                    }
                    // Re-check the event with a zero wait: the callback can set it just after a
                    // timeout slice or the abort won, so a finished answer is not thrown away.
                    completed = rc == 0 || _googleCompleteEvent.WaitOne(0);

                    // The read cycle was aborted while the instance is still alive: give up on it.
                    if (!completed && rc == 1)
                    {
                        try { googleVasInstance.Abort(); } catch { }
                        var ms = (DateTime.Now - googleStart).TotalMilliseconds;
                        // CardDetectedUtc still at MinValue means no card was seen in this cycle,
                        // so no Google timing is recorded against it.
                        if (cycle.CardDetectedUtc != DateTime.MinValue)
                        {
                            if (isRetry) cycle.GoogleRetryMs = ms; else cycle.GoogleMs = ms;
                            Console.Error.WriteLine($"[CLI] WARNING: Google Smart Tap{(isRetry ? " retry" : "")} cut by the read deadline after {ms:F0}ms ({(DateTime.UtcNow - cycle.CardDetectedUtc).TotalMilliseconds:F0}ms after card detection)");
                        }
                        else
                        {
                            LogDebug($"[CLI] Google Smart Tap wait ended by the poll deadline after {ms:F0}ms (no card)");
                        }
                        return (false, null, null, "timeout", "Operation aborted by timeout watchdog");
                    }

                    // Google watchdog: card detected but no callback within its budget. Abort, and let the
                    // stall handling decide whether Google Smart Tap is retried once in this same cycle.
                    if (!completed && watchdogFired)
                    {
                        var ourMs = (DateTime.Now - googleStart).TotalMilliseconds;
                        if (isRetry) cycle.GoogleRetryMs = ourMs; else cycle.GoogleMs = ourMs;
                        // The presence snapshot is taken before Abort, so the stall decision
                        // compares the slot at the moment of the stall with its later state.
                        var stallAt = _presence?.Snapshot();
                        try { googleVasInstance.Abort(); } catch { }
                        var abortWaitStopwatch = System.Diagnostics.Stopwatch.StartNew();
                        bool exitedOnAbort = SafeWait(googleTask, V2_GOOGLE_STALL_ABORT_WAIT_MS);  // give the GetData call a moment to return
                        int abortWaitMs = (int)abortWaitStopwatch.Elapsed.TotalMilliseconds;
                        // Code -5 is the ending our own Abort produces, so it is not taken as an
                        // answer. Any other completion that arrived during the 200ms window is
                        // used.
                        if (_googleCompleteEvent.WaitOne(0) && (int)_googleErrorCode != -5)
                        {
                            // The transaction got the answer while the watchdog was tearing it down: use it.
                            Console.Error.WriteLine($"[CLI] WARNING: Google Smart Tap answered {abortWaitMs}ms after the watchdog's Abort ({_googleErrorCode}) — using that answer");
                            completed = true;
                        }
                        else
                        {
                            return HandleGoogleStallV2(googleVasInstance, googleTask, ourMs, exitedOnAbort, abortWaitMs, stallAt, cycle, isRetry);
                        }
                    }
                }
                
                // Read has concluded (success or outcome known). Advance the token now so a late
                // callback from this read can no longer reach _googleRecords/_googleErrorCode.
                if (completed && !_legacyTiming) Interlocked.Increment(ref _googleCallToken);
                var durationMs = (DateTime.Now - googleStart).TotalMilliseconds;
                if (cycle != null)
                {
                    if (isRetry) cycle.GoogleRetryMs = durationMs; else cycle.GoogleMs = durationMs;
                }

                if (!completed || _googleErrorCode != GoogleVas.ErrorCode.VasNoError)
                {
                    Console.Error.WriteLine($"[CLI] WARNING: Google VAS result: {(isRetry ? "watchdog retry, " : "")}completed={completed}, errorCode={_googleErrorCode}, elapsed={durationMs:F0}ms, records={_googleRecords?.Count ?? -1}");
                }
                else
                {
                    if (isRetry) Console.Error.WriteLine($"[CLI] Google VAS OK: {_googleRecords?.Count ?? 0} records in {durationMs:F0}ms (Smart Tap watchdog retry)");
                    else Console.Error.WriteLine($"[CLI] Google VAS OK: {_googleRecords?.Count ?? 0} records in {durationMs:F0}ms");
                }

                // Track if Google reached card-level communication. Abort (-5), timeout (-2) and -1
                // endings do not count.
                if (completed)
                {
                    // Take a snapshot so both checks below test the same value even if a late
                    // callback writes the field in between.
                    var errCodeSnapshot = _googleErrorCode;
                    // Only the abort, timeout and -1 endings are excluded. Every other code,
                    // failures included, counts as contact with the card and refreshes
                    // _lastPresenceUtc.
                    if ((int)errCodeSnapshot != -5 && (int)errCodeSnapshot != -2 && (int)errCodeSnapshot != -1)
                    {
                        _lastPresenceUtc = DateTime.UtcNow;
                        if (cycle != null)
                        {
                            cycle.GoogleReachedCard = true;
                            if (cycle.CardDetectedUtc == DateTime.MinValue)
                                cycle.CardDetectedUtc = DateTime.UtcNow; // Google detected the card itself
                        }
                        // Remember the wallet answered AndroidPay while a phone is on the reader: a re-detection
                        // of the same phone skips Apple VAS.
                        if (!_legacyTiming) NoteAndroidOse(_googleOseResponse, "Google Smart Tap");
                    }
                    if (errCodeSnapshot != GoogleVas.ErrorCode.VasNoError && (int)errCodeSnapshot != -10 && (int)errCodeSnapshot != -5)
                    {
                        LogGoogleFailureDetail(errCodeSnapshot);
                    }
                }

                // Call Abort() to release the card once the read has completed.
                if (completed)
                {
                    // Abort runs even after a success so the card is released before feedback
                    // plays. An exception here is only logged.
                    try
                    {
                            googleVasInstance.Abort();
                        Console.Error.WriteLine($"[CLI] Google VAS Abort() called to release card lock for feedback");
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine($"[CLI] Google VAS Abort() exception (non-fatal): {ex.Message}");
                    }
                }

                if (!completed)
                {
                    // Only the plain 8s timeout reaches this counter. The cycle-abort path and the
                    // watchdog-stall path return earlier, so neither counts toward the circuit
                    // breaker.
                    _consecutiveGoogleTimeouts++;
                    // The equality check logs activation once. Later timeouts keep counting, and
                    // the check at the top of this method skips Google from then on.
                    if (_consecutiveGoogleTimeouts == MAX_GOOGLE_TIMEOUTS_BEFORE_SKIP)
                    {
                        Console.Error.WriteLine($"[CLI] Google VAS circuit breaker ACTIVATED after {_consecutiveGoogleTimeouts} consecutive timeouts — skipping Google VAS until next VAS recreation or successful read");
                    }

                    // Abort to unblock the callback thread so cleanup doesn't hang.
                    try { googleVasInstance.Abort(); } catch { }

                    _googleErrorCode = (GoogleVas.ErrorCode)(-2); // Timeout
                    return (false, null, null, "timeout", "Google SmartTap callback did not fire within 8s");
                }

                // Reset circuit breaker on successful read (we have a valid completed result)
                _consecutiveGoogleTimeouts = 0;

                // Diagnostic: log when VAS returned VasNoError but with no records
                // This is unusual — VAS said the SmartTap transaction was valid but found nothing.
                // Usually this means LTPK mismatch (wrong key version) or collector ID mismatch.
                if (_googleErrorCode == GoogleVas.ErrorCode.VasNoError)
                {
                    if (_googleRecords == null || _googleRecords.Count == 0)
                    {
                        Console.Error.WriteLine($"[CLI] WARNING: Google VAS returned VasNoError but with 0 records - LTPK may be incorrect or collector mismatch");
                    }
                }

                // Check for success FIRST (before checking user intervention)
                if (_googleErrorCode == GoogleVas.ErrorCode.VasNoError && _googleRecords != null && _googleRecords.Count > 0)
                {
                    var recordsData = new List<object>();
                    string payload = null; // Already hex, no conversion needed

                    foreach (var record in _googleRecords)
                    {
                        var recordItems = new List<object>();
                        foreach (var item in record.items)
                        {
                            // Hex encode for OSE strict format: [{"type":"KEY","data":"DATA_HEX"}]
                            var hexData = BitConverter.ToString(item.Value).Replace("-", "");

                            // The first item's data is used as payload
                            if (payload == null) payload = hexData;

                            recordItems.Add(new { type = item.Key.ToString(), data = hexData });
                        }
                        recordsData.Add(new { issuer = record.issuer, collectorId = record.collectorId, items = recordItems });
                    }

                    // Return with payload (hex) for OSE feedback
                    return (true, payload, recordsData, null, null);
                }

                // Now check for user intervention
                if ((int)_googleErrorCode == -8)
                {
                    return (false, null, null, "user_intervention", "Please check the phone for instruction");
                }
                else if ((int)_googleErrorCode == -10)
                {
                    return (false, null, null, "other_card", "Physical NFC card detected");
                }

                var errorCode = _googleErrorCode.ToString();
                return (false, null, null, "google_error", errorCode);
            }
            catch (Exception ex)
            {
                return (false, null, null, "exception", ex.Message);
            }
        }

        // Google watchdog stall:
        //  1. Dispose the stalled instance, waiting briefly. While Dispose is still running nothing else talks to
        //     the reader: no retry in this cycle, the next poll waits for it before using Google.
        //  2. If the same phone stayed on the reader (presence event id unchanged), retry Google Smart Tap once
        //     on the fresh instance, without Apple VAS.
        //  3. Otherwise (card removed or replaced) no retry.
        // While queued pass feedback is in use the field is switched off briefly instead, so the phone re-activates.
        private static (bool success, string payload, List<object> records, string errorCode, string errorMessage) HandleGoogleStallV2(GoogleVas instance, Task task, double stallMs, bool exitedOnAbort, int abortWaitMs, PresenceSnapshot atStall, ReadCycle cycle, bool isRetry)
        {
            cycle.GoogleStalls++;
            var getDataState = exitedOnAbort ? $"stopped {abortWaitMs}ms after Abort" : $"still running {abortWaitMs}ms after Abort";
            Console.Error.WriteLine($"[CLI] WARNING: Google Smart Tap{(isRetry ? " retry" : "")} silent for {stallMs:F0}ms with a phone on the reader " +
                $"(watchdog {_googleWatchdogMs}ms); GetData {getDataState}; " +
                "slot: " + DescribeSlot(atStall) + " — replacing the Google instance");

            bool disposed = ReplaceStalledGoogleInstanceV2(instance, task, out int disposeMs);
            // While the gate is active the field is cycled instead of retrying, even when Dispose
            // has not finished.
            if (GateActive)
            {
                return ReactivateAfterGoogleStallV2(atStall, disposed, disposeMs, cycle);
            }
            // No retry while Dispose is still running, so nothing else talks to the reader during
            // it.
            if (!disposed)
            {
                Console.Error.WriteLine($"[CLI] WARNING: Google Smart Tap stall: Dispose of the stalled instance still running after {disposeMs}ms — no retry; the next poll waits for it before using Google");
                return (false, null, null, "timeout", "Google Smart Tap stalled (instance still being disposed)");
            }

            var now = SettledSnapshot(_presence, 200);
            // -1 stands for "no usable presence" when the snapshot is missing, unhealthy or shows
            // no card.
            int stallSeq = atStall != null && atStall.Healthy && atStall.Present ? atStall.PresenceSeq : -1;
            int nowSeq = now != null && now.Healthy ? now.PresenceSeq : -1;
            var verdict = ReaderLogic.DecideGoogleStall(isRetry, ReadCancelled(cycle), stallSeq, atStall?.Atr, StateOf(now), nowSeq, now?.Atr);
            if (verdict != GoogleStallVerdict.RetrySamePhone)
            {
                Console.Error.WriteLine($"[CLI] WARNING: Google Smart Tap stall: instance replaced (Dispose {disposeMs}ms), no retry ({verdict}); slot: {DescribeSlot(now)}");
                return (false, null, null, "timeout", $"Google Smart Tap stalled ({verdict})");
            }

            // The wait for release is capped at 300ms. Its result only shapes the log line; the
            // retry goes ahead either way.
            int releasedMs = WaitForCardReleaseV2(_presence, V2_GOOGLE_RELEASE_WAIT_MS);
            string atr = cycle.Atr.Length > 0 ? cycle.Atr : (atStall?.Atr ?? "");
            Console.Error.WriteLine($"[CLI] WARNING: Google Smart Tap stall: instance replaced (Dispose {disposeMs}ms), same phone still on the reader, " +
                "card " + (releasedMs >= 0 ? $"free after {releasedMs}ms" : "still held after 300ms") +
                ", retrying once without Apple VAS - trying Google Smart Tap (ATR: " + atr + ")");
            // The retry deadline is set before the recursive call so the retry runs within the
            // remaining budget.
            cycle.GoogleRetryUntilUtc = ReaderLogic.GoogleRetryDeadline(DateTime.UtcNow, _googleWatchdogMs, V2_GOOGLE_STALL_HANDLING_MS, cycle.CardDetectedUtc, V2_TRANSACTION_BUDGET_MS, V2_GOOGLE_RETRY_MAX_EXTRA_MS);
            // The retry passes an empty OSE response and isRetry = true, so its timing is stored
            // in GoogleRetryMs.
            return TryReadGoogleSmartTap("", cycle, true);
        }

        // Switch the field off briefly so a phone that stayed on the reader re-activates; the next poll reads
        // it afresh. A cooldown keeps repeated stalls from cycling the field over and over.
        private static (bool success, string payload, List<object> records, string errorCode, string errorMessage) ReactivateAfterGoogleStallV2(PresenceSnapshot atStall, bool disposed, int disposeMs, ReadCycle cycle)
        {
            var now = SettledSnapshot(_presence, 200);
            int stallSeq = atStall != null && atStall.Healthy && atStall.Present ? atStall.PresenceSeq : -1;
            int nowSeq = now != null && now.Healthy ? now.PresenceSeq : -1;
            // isRetry is passed as false here, unlike the retry path.
            var verdict = ReaderLogic.DecideGoogleStall(false, ReadCancelled(cycle), stallSeq, atStall?.Atr, StateOf(now), nowSeq, now?.Atr);
            string instanceState = disposed
                ? $"instance replaced (Dispose {disposeMs}ms)"
                : $"Dispose of the stalled instance still running after {disposeMs}ms";

            if (!ReaderLogic.ShouldReactivateAfterGoogleStall(verdict, _googleReactivatedUtc, DateTime.UtcNow, V2_GOOGLE_REACTIVATE_COOLDOWN_MS))
            {
                string reason = verdict == GoogleStallVerdict.RetrySamePhone
                    ? $"the last one was {(DateTime.UtcNow - _googleReactivatedUtc).TotalSeconds:F1}s ago"
                    : verdict.ToString();
                Console.Error.WriteLine("[CLI] WARNING: Google Smart Tap stall: " + instanceState + ", no re-activation (" + reason + "); slot: " + DescribeSlot(now));
                return (false, null, null, "timeout", $"Google Smart Tap stalled ({verdict})");
            }

            // The timestamp is set before the field switch, so the cooldown applies even if the
            // switch fails.
            _googleReactivatedUtc = DateTime.UtcNow;
            bool fieldCycled = FieldOffBrieflyV2(SwitchFieldOffOnCardV2(out int switchResult), switchResult, "Google Smart Tap stall", "so the phone re-activates", "the member has to re-tap", null);
            Console.Error.WriteLine("[CLI] WARNING: Google Smart Tap stall: " + instanceState + ", same phone still on the reader — " +
                (fieldCycled ? "field off for 300ms so it re-activates; the next poll reads it afresh" : "the field stayed on"));
            // This path always reports a failure; the phone is read again on the next poll.
            return (false, null, null, "timeout", fieldCycled ? "Google Smart Tap stalled (phone re-activated)" : "Google Smart Tap stalled");
        }

        // Retire the stalled instance: late callbacks lose their token, the next read creates a fresh instance,
        // and the old one is disposed in the background. Returns whether Dispose finished within 300ms.
        private static bool ReplaceStalledGoogleInstanceV2(GoogleVas instance, Task task, out int disposeMs)
        {
            // The token is advanced first so any late callback from the stalled instance is
            // ignored from here on.
            Interlocked.Increment(ref _googleCallToken);
            // The field is cleared only if it still holds the stalled instance, so an instance
            // created in the meantime is kept.
            if (ReferenceEquals(_googleVas, instance)) _googleVas = null;
            Interlocked.CompareExchange(ref _googleGetDataTask, null, task);
            // A fresh instance starts with a clean circuit breaker.
            _consecutiveGoogleTimeouts = 0;
            _lastVasRecreation = DateTime.Now;

            var disposeStartUtc = DateTime.UtcNow;
            var disposeTask = Task.Run(() =>
            {
                try
                {
                    instance?.Dispose();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[CLI] Google Smart Tap stall: Dispose exception (non-fatal): " + ex.Message);
                }
            });
            bool disposed = SafeWait(disposeTask, V2_GOOGLE_STALL_DISPOSE_WAIT_MS);
            disposeMs = (int)(DateTime.UtcNow - disposeStartUtc).TotalMilliseconds;

            // A Dispose still running is what the next poll has to wait for.
            if (ReferenceEquals(_lastGoogleTask, task)) _lastGoogleTask = disposed ? null : disposeTask;
            return disposed;
        }

        // Milliseconds until the card is no longer held (neither unavailable nor exclusive), or -1.
        private static int WaitForCardReleaseV2(PresenceMonitor monitor, int maxMs)
        {
            // Returns -1 when there is no monitor, the monitor is unhealthy, or maxMs passes with
            // the card still held.
            if (monitor == null) return -1;
            var startUtc = DateTime.UtcNow;
            while (true)
            {
                var s = monitor.Snapshot();
                if (!s.Healthy) return -1;
                int elapsedMs = (int)(DateTime.UtcNow - startUtc).TotalMilliseconds;
                if (!s.Unavailable && !s.Exclusive) return elapsedMs;
                if (elapsedMs >= maxMs) return -1;
                // Each wait is for a new snapshot version, at most 25ms and never past maxMs. With
                // maxMs 300 and 290ms elapsed, the wait is 10ms.
                monitor.WaitForUpdate(s.Version, Math.Min(25, maxMs - elapsedMs));
            }
        }

        private static string DescribeSlot(PresenceSnapshot s)
        {
            if (s == null || !s.Healthy) return "not observable";
            // The first matching state wins: unavailable, then present, then empty.
            string state = s.Unavailable ? "unavailable" : s.Present ? "present" : s.Empty ? "empty" : "unknown";
            return $"{state}{(s.Exclusive ? ", held exclusively" : "")}{(s.InUse ? ", in use" : "")}, presence #{s.PresenceSeq}";
        }

        /// <summary>
        /// One Android Smart Tap answer while a phone is present: remember this presence (ATR), so reads while
        /// the phone stays on the reader skip Apple VAS.
        /// </summary>
        private static void NoteAndroidOse(string oseHex, string source)
        {
            var s = _presence?.Snapshot();
            if (s == null || !s.Healthy || !s.Present) return;
            // known is computed before Remember so the message is logged only when this presence
            // is first noted.
            bool known = _knownAndroid.Matches(SlotState.Present, s.PresenceSeq, s.Atr);
            if (_knownAndroid.Remember(oseHex, s.PresenceSeq, s.Atr) && !known)
                LogDebug($"[CLI] {source}: the wallet answered AndroidPay — while presence #{s.PresenceSeq} stays, reads skip Apple VAS");
        }

        // Translate Google Smart Tap failure codes so "why did the transaction fail" is answered by the
        // log alone: code + status + the start of the OSE response.
        private static void LogGoogleFailureDetail(GoogleVas.ErrorCode code)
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
            var tailSource = _googleOseResponse ?? "";
            // Only the first 160 characters are logged, with an ellipsis when cut.
            string oseTail = tailSource.Length > 160 ? tailSource.Substring(0, 160) + "…" : tailSource;
            Console.Error.WriteLine($"[CLI] WARNING: Google Smart Tap {code}: status='{_googleStatus}' collectorId={_googleCollectorId} " +
                $"ltpkCollectorId={_googleStoredCollectorIdForLtpk} ltpkVersion={_googleStoredLtpkVersion} " +
                $"oseResponse={(oseTail.Length > 0 ? oseTail : "-")}" + (hint.Length > 0 ? $" — {hint}" : ""));
        }        // --- Message Handlers ---

        private static void HandleAbort()
        {
            // Mark the running read_pass as aborted.
            _readPassAborted = true;

            // Abort all VAS readers
            try { _currentCycle?.Abort.Set(); } catch { }
            try { _appleVas?.Abort(); } catch { }
            try { _googleVas?.Abort(); } catch { }
            // Both waits are bounded and their exceptions swallowed, so the reply to the host is
            // never held up for long.
            try { var gt = _googleGetDataTask; var at = _appleGetDataTask;
                if (gt != null && !gt.IsCompleted) gt.Wait(V2_SUCCESS_DRAIN_MS);
                if (at != null && !at.IsCompleted) at.Wait(200); } catch { }
            // Stop any playing feedback so a fresh feedback after abort isn't blocked by old CTS
            try
            {

                // Cancelling and bumping the counter under the same lock lets a later feedback
                // start with fresh state. Clearing the pending type drops a deferred success.
                lock (_feedbackLock) { _feedbackCts?.Cancel(); _feedbackCounter++; }
                lock (_pendingFeedbackLock) { _pendingFeedbackType = null; }
            }
            catch { }
            SendResponse(new { status = "ok", message = "Aborted" });
        }

        private static void HandleBeep(JsonElement root)
        {
            // A timed-out wait returns before the try block, so Release runs only when the
            // semaphore was acquired. The early return inside the try still releases it in the
            // finally.
            if (!_readerSemaphore.Wait(200))
            {
                SendError("reader_busy", "Reader is busy");
                return;
            }

            try
            {
                // Leave the reader alone while a previous read task still uses it.
                if (StaleReadHoldsReaderV2()) { SendError("reader_busy", "Reader is busy"); return; }

                var duration = 100; // Default in ms
                if (root.TryGetProperty("duration", out var durElem))
                {
                    // A non-numeric "duration" makes GetInt32 throw, which is reported as
                    // "beep_error".
                    duration = durElem.GetInt32();
                }

                // Apple Escape: E0 00 00 28 [Length] [Cadence] (Cadence is in 10ms increments)
                int cadenceUnits = Math.Max(1, Math.Min(255, (duration + 5) / 10));
                var cmd = $"E0 00 00 28 01 {cadenceUnits:X2}";

                if (GetAppleVas().ConnectDirect())
                {
                    GetAppleVas().SendEscapeCommand(cmd, "*", out _);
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
                _readerSemaphore.Release();
            }
        }

        private static void HandleLed(JsonElement root)
        {
            if (!_readerSemaphore.Wait(200))
            {
                SendError("reader_busy", "Reader is busy");
                return;
            }

            try
            {
                // Leave the reader alone while a previous read task still uses it.
                if (StaleReadHoldsReaderV2()) { SendError("reader_busy", "Reader is busy"); return; }

                var state = 0; // Default off
                if (root.TryGetProperty("state", out var stateElem))
                {
                    // A non-numeric "state" makes GetInt32 throw, which is reported as
                    // "led_error".
                    state = stateElem.GetInt32();
                }

                // Apple Escape: E0 00 00 29 01 [State]
                var cmd = $"E0 00 00 29 01 {state:X2}";

                if (GetAppleVas().ConnectDirect())
                {
                    GetAppleVas().SendEscapeCommand(cmd, "*", out _);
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
            if (!_readerSemaphore.Wait(200))
            {
                SendError("reader_busy", "Reader is busy");
                return;
            }

            try
            {
                // Leave the reader alone while a previous read task still uses it.
                if (StaleReadHoldsReaderV2()) { SendError("reader_busy", "Reader is busy"); return; }

                var enable = false;
                if (root.TryGetProperty("enable", out var enableElem))
                {
                    // A missing "enable" disables the buzzer. A non-boolean value makes GetBoolean
                    // throw, reported as "configure_buzzer_error".
                    enable = enableElem.GetBoolean();
                }

                var cmd = enable ? "E0 00 00 21 01 0F" : "E0 00 00 21 01 07";

                if (GetAppleVas().ConnectDirect())
                {
                    GetAppleVas().SendEscapeCommand(cmd, "*", out _);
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

            // Remember the success feedback, so the next read_pass plays it if it cannot play now.
            lock (_pendingFeedbackLock)
            {
                // The pending type is recorded before the attempt, so if the immediate play cannot
                // get the reader, the next read_pass still plays it.
                _pendingFeedbackType = "success";
                _pendingFeedbackSinceUtc = DateTime.UtcNow;
            }

            // Also try to play immediately (will defer if read_pass is active)
            Task.Run(() =>
            {
                // Wait only briefly for the reader.
                if (!_readerSemaphore.Wait(V2_SUCCESS_DRAIN_MS))
                {
                    Console.Error.WriteLine("[CLI] HandleFeedbackSuccess: reader busy, will play deferred at next read_pass");
                    return;
                }
                try
                {
                    // An older read's task may still use the reader: leave the feedback deferred for the
                    // next read_pass instead.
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
    }
}
