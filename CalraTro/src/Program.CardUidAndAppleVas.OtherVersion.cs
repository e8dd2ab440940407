/*
 * Reads a physical card's UID over PC/SC, runs a callback-driven Apple VAS read, and sends
 * feedback escape-command sequences to the reader. ReadPhysicalCard picks a UID source: a pre-read
 * UID, the legacy sequence, or the non-legacy sequence that first gives a running Google task a
 * short wait. It then stamps the cycle and either returns success or decides whether a GET UID
 * failure is the same card, an already-reported unreadable card, or a new read failure.
 * TryReadAppleVas loads keys and pass identifiers, starts GetVasData on a background task, and
 * waits on _appleCompleteEvent, which AppleVasCallback sets after copying its results into shared
 * static fields. _appleCallToken lets the non-legacy path drop callbacks from earlier reads, and
 * the feedback methods give up when _feedbackCounter no longer matches their id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CalraTro
{
    partial class Program
    {
        // Read a card over PC/SC and annotate the result with the ATR-match phone signal.
        private static ReadPassInternalResult ReadPhysicalCard(string atr, ReadCycle? cycle, string? preReadUid = null)
        {
            // t0 covers everything spent getting the UID, including the wait of up to 300 ms for
            // the Google task, and is stored in cycle.UidMs below.
            var t0 = DateTime.Now;
            string cardUid;
            // A caller-supplied UID skips all reader access, but the cycle stamping, phone check
            // and suppression arming below still run, so it is handled like a fresh read.
            if (preReadUid != null)
            {
                cardUid = preReadUid;
            }
            else if (_legacyTiming)
            {
                cardUid = TryGetCardUid();
            }
            else
            {
                // V2: give a still-running Google task a bounded moment to release the
                // shared PC/SC handle before GET UID is sent.
                var g = _lastGoogleTask;
                // SafeWait returns false only if the task is still running after 300 ms. In that
                // case a warning is logged and GET UID is sent anyway. A null or completed task
                // skips the wait entirely.
                if (g != null && !g.IsCompleted && !SafeWait(g, 300))
                    Console.Error.WriteLine($"[CLI] WARNING: Google VAS task still running {300}ms after Abort — trying GET UID anyway");
                cardUid = TryGetCardUidV2();
            }
            if (cycle != null)
            {
                // The cycle gets its timing and ATR even when the read fails, so later reporting
                // can still see which card was tapped.
                cycle.UidMs = (DateTime.Now - t0).TotalMilliseconds;
                cycle.Atr = atr ?? "";
                // CardDetectedUtc is only set when still unset, for example when no Apple callback
                // has set it yet, so the earliest detection time is kept.
                if (cycle.CardDetectedUtc == DateTime.MinValue)
                    cycle.CardDetectedUtc = DateTime.UtcNow;
            }
            if (!string.IsNullOrEmpty(cardUid))
            {
                // isPhone is informational only: the result is still a success, and the flag
                // travels in the payload.
                bool isPhone = ReaderLogic.IsPhoneLike(atr, cardUid);
                if (isPhone)
                    Console.Error.WriteLine($"[CLI] Physical read {cardUid} (ATR {atr}) looks like a phone, not a card — isPhone=true");
                // Arm suppression for the immediate re-emission of this same card.
                _lastPhysicalAtr = atr ?? "";
                // _lastPhysicalAtr, _lastPhysicalReadUtc and _lastPhysicalPresenceSeq together
                // form the recently-read record that IsSameCardRecentlyRead consults when a later
                // GET UID fails.
                _lastPhysicalReadUtc = DateTime.UtcNow;
        // Stamp the presence sequence so the suppression also requires presence continuity.
        var snapR = _presence?.Snapshot();
        // -1 means the presence monitor is missing or unhealthy. The log below then reports the
        // match as "ATR only" rather than "same presence".
        _lastPhysicalPresenceSeq = (snapR != null && snapR.Healthy) ? snapR.PresenceSeq : -1;
        // A successful read clears the unreadable-card latch, so a later failure on some card is
        // reported again rather than silently suppressed.
        _readFailedPresenceSet = false;
                return ReadPassInternalResult.Success(
                    new { status = "ok", source = "physical", id = cardUid, uid = cardUid, atr, isPhone,
                        message = "Physical NFC card detected" });
            }
            // V2: a GET UID failure moments after reading THIS card is the same card, not a
            // new one: don't emit a duplicate event or a "read failed" screen.
            if (!_legacyTiming)
            {
                // One timestamp serves both the same-card window check and the elapsed-seconds
                // figure in the log, so the two cannot disagree.
                var sameCardNow = DateTime.UtcNow;
                var snapNow = SettledSnapshot(_presence, 150);
                var es = StateOf(snapNow);
                // As with the stored sequence, -1 stands for an unknown presence sequence when the
                // snapshot is missing or unhealthy.
                int seqNow = (snapNow != null && snapNow.Healthy) ? snapNow.PresenceSeq : -1;
                // When the failed card matches the one just read (ATR, age within
                // V2_SAME_CARD_WINDOW_MS, slot state and presence sequence, as judged by
                // ReaderLogic), the failure is turned into a quiet "no_card" result instead of an
                // error screen.
                if (ReaderLogic.IsSameCardRecentlyRead(_lastPhysicalAtr, _lastPhysicalReadUtc,
                        _lastPhysicalPresenceSeq, atr, sameCardNow,
                        V2_SAME_CARD_WINDOW_MS, es, seqNow))
                {
                    Console.Error.WriteLine($"[CLI] GET UID failed on the card read {(sameCardNow - _lastPhysicalReadUtc).TotalSeconds:F1}s ago (same ATR {atr}, {(es == SlotState.Present && _lastPhysicalPresenceSeq >= 0 ? "same presence" : "presence unknown — ATR only")}) — treating it as the same card still on the reader, not as a read failure");
                    if (cycle != null) cycle.SuppressedReadFailure = true;
                    return ReadPassInternalResult.Error("no_card", "Card read moments ago is still on the reader");
                }
        // An unreadable card still on the reader is reported once, until its
        // presence sequence or ATR changes.
        if (es == SlotState.Present)
        {
            // Latch check. Example: the first failure on a card with PresenceSeq 7 sets the latch
            // below and falls through to card_read_failed. A second failure while the sequence is
            // still 7 with the same normalized ATR returns "no_card" quietly. After a re-tap the
            // sequence becomes 8, so the failure is reported again.
            if (_readFailedPresenceSet && snapNow.PresenceSeq == _readFailedPresenceId
                && ReaderLogic.NormalizeHex(snapNow.Atr) == ReaderLogic.NormalizeHex(_readFailedAtr))
            {
                LogDebug($"[CLI] GET UID failed again on the same unreadable card (ATR {atr}) — already reported, waiting for a new tap");
                if (cycle != null) cycle.SuppressedReadFailure = true;
                return ReadPassInternalResult.Error("no_card", "Unreadable card still on the reader — already reported");
            }
            // The latch is only armed while the slot is Present. In Empty or unknown states every
            // failure falls through and is reported.
            _readFailedPresenceSet = true;
            _readFailedPresenceId = snapNow.PresenceSeq;
            _readFailedAtr = snapNow.Atr;
                }
            }
            // Reached on the legacy path, on the first failure for a present card, or when the
            // slot is not Present. The ATR is deliberately not returned as an identifier.
            Console.Error.WriteLine($"[CLI] WARNING: card present (ATR: {atr}) but GET UID failed — reporting a read failure rather than the non-unique ATR");
            return ReadPassInternalResult.ErrorWithData("card_read_failed", "Card detected but could not be read — please tap again",
                new { status = "error", code = "card_read_failed", message = "Card detected but could not be read — please tap again", atr });
        }

        // Bounded task settlement. A task wedged in native PC/SC may never complete;
        // observing the timeout lets the next card operation go ahead anyway.
        private static bool SafeWait(Task task, int timeoutMs)
        {
            // A null task counts as settled, so callers can pass a field that may not hold a task.
            if (task == null) return true;
            // Negative timeouts are clamped to 0, a non-blocking check, because Task.Wait(-1)
            // would block forever. A faulted or cancelled task throws from Wait; since it has
            // finished, that also counts as settled.
            try { return task.Wait(Math.Max(0, timeoutMs)); }
            catch { return true; }
        }

        /// <summary>
        /// Takes the queued feedback type and plays it on a freshly connected feedback instance.
        /// The previous instance is dropped first. If ConnectDirect fails or an exception occurs,
        /// the feedback is not retried, because the pending type has already been cleared.
        /// </summary>
        private static void PlayPendingFeedbackSynchronous()
        {
            string? pendingType = null;
            // Reading and clearing under the lock means each queued type is consumed by exactly
            // one caller, even if several threads call this at once.
            lock (_pendingFeedbackLock)
            {
                pendingType = _pendingFeedbackType;
                _pendingFeedbackType = null;
            }
            if (pendingType == null) return;

            Console.Error.WriteLine($"[CLI] Playing feedback synchronously: {pendingType}");
            try
            {
                // The previous feedback instance is disconnected and dropped before GetFeedbackVas
                // is asked for one.
                try { _feedbackVas?.Disconnect(); } catch { }
                _feedbackVas = null;
                var fv = GetFeedbackVas();
                if (!fv.ConnectDirect())
                {
                    Console.Error.WriteLine("[CLI] PlayPendingFeedbackSynchronous: ConnectDirect failed");
                    return;
                }

                string resp;
                // Only "success", "error" and "warning" have sequences. Any other type goes
                // straight to the closing command.
                if (pendingType == "success")
                {
                    fv.SendEscapeCommand("E0 00 00 29 01 02", "*", out resp);
                    fv.SendEscapeCommand("E0 00 00 28 01 05", "*", out resp);
                    // The second command of the success branch is sent twice with a 100 ms gap,
                    // followed by 200 ms before the closing command.
                    Thread.Sleep(100);
                    fv.SendEscapeCommand("E0 00 00 28 01 05", "*", out resp);
                    Thread.Sleep(200);
                }
                else if (pendingType == "error")
                {
                    fv.SendEscapeCommand("E0 00 00 29 01 01", "*", out resp);
                    fv.SendEscapeCommand("E0 00 00 28 01 64", "*", out resp);
                    Thread.Sleep(V2_SUCCESS_DRAIN_MS);
                }
                else if (pendingType == "warning")
                {
                    fv.SendEscapeCommand("E0 00 00 29 01 03", "*", out resp);
                    fv.SendEscapeCommand("E0 00 00 28 01 0A", "*", out resp);
                    Thread.Sleep(200);
                }

                // The closing escape command is sent after every branch, including for
                // unrecognised types, and precedes Disconnect.
                fv.SendEscapeCommand("E0 00 00 29 01 00", "*", out resp);
                fv.Disconnect();
                Console.Error.WriteLine($"[CLI] PlayPendingFeedbackSynchronous: {pendingType} complete");
            }
            catch (Exception exPF)
            {
                Console.Error.WriteLine($"[CLI] PlayPendingFeedbackSynchronous EXCEPTION: {exPF.Message}");
                // The instance is discarded on failure so the next feedback call does not reuse a
                // connection left in an unknown state.
                try { _feedbackVas?.Disconnect(); } catch { }
                _feedbackVas = null;
            }
        }

        /// <summary>
        /// A feedbackId of -1 disables cancellation. Any other id is compared with _feedbackCounter
        /// before connecting and again after, so a newer feedback request supersedes this one.
        /// Failures are logged, never thrown.
        /// </summary>
        private static void ExecuteFeedbackDirect(bool isSuccess, int feedbackId = -1)
        {
            // V2: Check if this feedback was cancelled
            if (feedbackId >= 0 && _feedbackCounter != feedbackId)
            {
                Console.Error.WriteLine($"[CLI] ExecuteFeedbackDirect CANCELLED - counter changed");
                return;
            }
            try
            {
                // Retry connection up to 3 times with short delays
                bool connected = false;
                int attempts = 0;
                // Up to three connect attempts, each failure followed by discarding the instance
                // and a 100 ms sleep. Example: two failures then a success leave attempts at 2.
                // Three failures leave attempts at 3, which the failure log reports.
                while (!connected && attempts < 3)
                {
                    try
                    {
                        connected = GetFeedbackVas().ConnectDirect();
                        if (!connected)
                        {
                            try { _feedbackVas?.Disconnect(); } catch { }
                            _feedbackVas = null;
                            Thread.Sleep(100);
                            attempts++;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine($"[CLI] ExecuteFeedbackDirect connect exception: {ex.Message}");
                        try { _feedbackVas?.Disconnect(); } catch { }
                        _feedbackVas = null;
                        Thread.Sleep(100);
                        attempts++;
                    }
                }
                
                if (connected)
                {
                    // V2: Check again before playing - might have been cancelled during Connect
                    if (feedbackId >= 0 && _feedbackCounter != feedbackId)
                    {
                        Console.Error.WriteLine($"[CLI] ExecuteFeedbackDirect CANCELLED - counter changed after connect");
                        // The direct connection is closed before abandoning, so the reader is not
                        // left held by a cancelled feedback.
                        GetFeedbackVas().Disconnect();
                        return;
                    }
                    
                    string response;
                    // isSuccess false plays the error sequence, which ends with a 300 ms pause
                    // instead of the success sequence's 100 ms and 150 ms pauses.
                    if (isSuccess)
                    {
                        GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 02", "*", out response);
                        GetFeedbackVas().SendEscapeCommand("E0 00 00 28 01 05", "*", out response);
                        Thread.Sleep(100);
                        GetFeedbackVas().SendEscapeCommand("E0 00 00 28 01 05", "*", out response);
                        Thread.Sleep(150);
                    }
                    else
                    {
                        GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 01", "*", out response);
                        GetFeedbackVas().SendEscapeCommand("E0 00 00 28 01 64", "*", out response);
                        Thread.Sleep(300);
                    }
                    // Closes with the same final escape command used by
                    // PlayPendingFeedbackSynchronous before disconnecting.
                    GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 00", "*", out response);
                    GetFeedbackVas().Disconnect();
                    Console.Error.WriteLine($"[CLI] ExecuteFeedbackDirect complete (success={isSuccess})");
                }
                else
                {
                    Console.Error.WriteLine($"[CLI] ExecuteFeedbackDirect FAILED - could not connect after {attempts} attempts");
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[CLI] ExecuteFeedbackDirect EXCEPTION: {ex.Message}");
            }
        }

        /// <summary>
        /// Warning variant of ExecuteFeedbackDirect with the same retry loop. It checks for
        /// cancellation only before connecting and logs nothing when all three connect attempts
        /// fail.
        /// </summary>
        private static void ExecuteFeedbackWarningDirect(int feedbackId = -1)
        {
            // V2: Check if this feedback was cancelled
            if (feedbackId >= 0 && _feedbackCounter != feedbackId)
            {
                Console.Error.WriteLine($"[CLI] ExecuteFeedbackWarningDirect CANCELLED - counter changed");
                return;
            }
            try
            {
                // Retry connection up to 3 times with short delays
                bool connected = false;
                int attempts = 0;
                while (!connected && attempts < 3)
                {
                    try
                    {
                        connected = GetFeedbackVas().ConnectDirect();
                        if (!connected)
                        {
                            try { _feedbackVas?.Disconnect(); } catch { }
                            _feedbackVas = null;
                            Thread.Sleep(100);
                            attempts++;
                        }
                    }
                    catch
                    {
                        try { _feedbackVas?.Disconnect(); } catch { }
                        _feedbackVas = null;
                        Thread.Sleep(100);
                        attempts++;
                    }
                }
                
                if (connected)
                {
                    string response;
                    GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 03", "*", out response);
                    GetFeedbackVas().SendEscapeCommand("E0 00 00 28 01 0F", "*", out response);
                    Thread.Sleep(150);
                    GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 00", "*", out response);
                    GetFeedbackVas().Disconnect();
                    Console.Error.WriteLine($"[CLI] ExecuteFeedbackWarningDirect complete");
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[CLI] ExecuteFeedbackWarningDirect EXCEPTION: {ex.Message}");
            }
        }

        /// <summary>
        /// All five values are written before the event is set, so a waiter that wakes on
        /// _appleCompleteEvent reads the results of this callback. The legacy path uses this method
        /// directly; the non-legacy path reaches it through a token-checking closure.
        /// </summary>
        private static void AppleVasCallback(CSAppleVasAPI.CSAppleVas.ErrorCode errorCode, string message, long timeStamp, string vasDataHex, string oseResponseHex)
        {
            _appleErrorCode = errorCode;
            _appleMessage = message;
            _appleTimestamp = timeStamp;
            _appleVasDataHex = vasDataHex;
            _appleOseResponseHex = oseResponseHex;
            _appleCompleteEvent.Set();
        }

        // Callback-driven Apple VAS read, mirroring TryReadGoogleSmartTap
        private static (bool success, string? message, long timestamp, string? error, string? errorMessage) TryReadAppleVas(
            ref string? oseResponseHex, ref string? atrMessage, ReadCycle? cycle = null, int silentMs = 0)
        {
            // Returns a tuple whose error strings are: no_config, timeout, apple_silent,
            // user_intervention, other_card, no_card, no_reader, apple_error or exception. The ref
            // parameters are only written on the path where a callback result arrived.
            // oseResponseHex also seeds the buffer passed to GetVasData.
            try
            {
                // Keys are cleared on every call, so keys from an earlier call never carry into
                // this read.
                GetAppleVas().ClearPrivateKeys();
                
                // Add available private keys
                bool keyAdded1 = false, keyAdded2 = false;
                if (!string.IsNullOrEmpty(_applePrivateKey1))
                {
                    // A key counts only if AddPrivateKey returns Success. An empty or rejected key
                    // leaves its flag false.
                    keyAdded1 = GetAppleVas().AddPrivateKey(_applePrivateKey1) == CSAppleVasAPI.CSAppleVas.ErrorCode.Success;
                }
                if (!string.IsNullOrEmpty(_applePrivateKey2))
                {
                    keyAdded2 = GetAppleVas().AddPrivateKey(_applePrivateKey2) == CSAppleVasAPI.CSAppleVas.ErrorCode.Success;
                }
                
                // If no private keys were added successfully, skip Apple VAS
                if (!keyAdded1 && !keyAdded2)
                {
                    return (false, null, 0, "no_config", "Apple VAS not configured - no valid private key");
                }
                
                // Set terminal config
                GetAppleVas().SetTerminalConfig(CSAppleVasAPI.CSAppleVas.TerminalMode.Stay, CSAppleVasAPI.CSAppleVas.TerminalType.OnlineCapable);
                
                // Set pass type identifiers
                if (keyAdded1 && keyAdded2 && !string.IsNullOrEmpty(_applePassId1) && !string.IsNullOrEmpty(_applePassId2))
                {
                    // Both identifiers are used only when both keys loaded and both ids are set.
                    // Otherwise the first key that loaded and has an id wins. Example: key1 is
                    // rejected, key2 loads and id2 is set, so id2 alone is used. If key1 loads but
                    // id1 is empty and key2 did not load, the result is no_config.
                    GetAppleVas().SetPassTypeIdentifierMultiple(ref _applePassId1, ref _applePassId2);
                }
                else if (keyAdded1 && !string.IsNullOrEmpty(_applePassId1))
                {
                    GetAppleVas().SetPassTypeIdentifier(ref _applePassId1);
                }
                else if (keyAdded2 && !string.IsNullOrEmpty(_applePassId2))
                {
                    GetAppleVas().SetPassTypeIdentifier(ref _applePassId2);
                }
                else
                {
                    return (false, null, 0, "no_config", "Apple VAS not configured - no pass type identifier");
                }

                // Callback-driven GetVasData: the callback delivers completion, so we
                // neither block the process on a synchronous call nor need to Abort()
                // one from another thread.
                // V2: each read gets a token; a late callback from an earlier read is dropped.
                int callToken = _legacyTiming ? 0 : Interlocked.Increment(ref _appleCallToken);
                _appleCompleteEvent.Reset();
                // FeatureNotSupported is preloaded as the "no result" code, so if the event is set
                // without a real callback, as on the background-exception path, the result maps to
                // the no-card/no-reader branch.
                _appleErrorCode = CSAppleVasAPI.CSAppleVas.ErrorCode.FeatureNotSupported;
                _appleMessage = "";
                _appleTimestamp = 0;
                _appleVasDataHex = "";
                _appleOseResponseHex = oseResponseHex;

                var appleVasInstance = GetAppleVas();
                var appleT0 = DateTime.Now;
                // Legacy: static delegate; V2: per-call closure with the token guard.
                CSAppleVasAPI.CSAppleVas.GetVasDataCallback cb;
                if (_legacyTiming)
                {
                    cb = AppleVasCallback;
                }
                else
                {
                    // The token is retired after a result is taken or a silent window gives up. A
                    // callback that arrives after that sees a different counter value and returns
                    // without touching the shared fields or the event.
                    cb = (code, message, timeStamp, vasDataHex, ose) =>
                    {
                        // A callback can arrive after its call has moved on.
                        if (callToken != Volatile.Read(ref _appleCallToken))
                        {
                            LogDebug($"[CLI] Ignoring a late Apple VAS callback from an earlier read ({code})");
                            return;
                        }
                        AppleVasCallback(code, message, timeStamp, vasDataHex, ose);
                    };
                }
                // GetVasData runs on a thread-pool task while this thread waits on the completion
                // event, so a stuck native call does not block the caller past the wait window.
                var beginTask = Task.Run(() =>
                {
                    try
                    {
                        appleVasInstance.GetVasData(cb,
                            CSAppleVasAPI.CSAppleVas.Protocol.Emv_Vcpa,
                            true,
                            ref _appleOseResponseHex);
                        // The delegate must stay alive as long as native code can
                        // still invoke it.
                        GC.KeepAlive(cb);
                    }
                    catch (Exception taskEx)
                    {
                        // Completion must be observable even on an unexpected native
                        // error, else the wait below would idle out its full window.
                        Console.Error.WriteLine($"[CLI] Apple VAS GetVasData background thread exception: {taskEx.Message}");
                        _appleErrorCode = CSAppleVasAPI.CSAppleVas.ErrorCode.FeatureNotSupported;
                        _appleCompleteEvent.Set();
                    }
                    finally
                    {
                        // _appleGetDataTask is cleared when the task ends, while _lastAppleTask
                        // keeps the reference for code that needs to wait on the last Apple read.
                        _appleGetDataTask = null;
                    }
                });
                _appleGetDataTask = beginTask;
                _lastAppleTask = beginTask;

                bool signaled;
                // The legacy path and calls without a cycle use a plain 8 s wait, with no abort
                // handle and no silent window.
                if (_legacyTiming || cycle == null)
                {
                    signaled = _appleCompleteEvent.WaitOne(8000);
                }
                else
                {
                    // V2: the cycle's abort handle (timeout watchdog) can end the wait early.
                    var w = silentMs > 0 ? silentMs : 8000;
                    // Index 0 is completion and 1 is the cycle's abort handle. On timeout WaitAny
                    // returns WaitHandle.WaitTimeout, so the extra WaitOne(0) also counts a
                    // completion that raced with the abort or the timeout.
                    int wi = WaitHandle.WaitAny(new WaitHandle[] { _appleCompleteEvent, cycle.Abort }, w);
                    signaled = wi == 0 || _appleCompleteEvent.WaitOne(0);
                    // The watchdog fired before any result, so the native read is aborted and the
                    // cycle reports a timeout.
                    if (!signaled && wi == 1)
                    {
                        try { appleVasInstance.Abort(); } catch { }
                        return (false, null, 0, "timeout", "Operation aborted by timeout watchdog");
                    }
                    // With a silent window, Abort is followed by a drain of up to 600 ms, and if
                    // needed a second Abort with 900 ms, so up to 1.5 s in total. A result that
                    // arrived meanwhile is kept only if its code is not one of the three no-result
                    // codes; otherwise apple_silent reports "stopped" or "still running".
                    if (!signaled && silentMs > 0)
                    {
                        // Silent window expired: Abort() and drain; if the task is still
                        // running, one more Abort() with a longer drain.
                        try { appleVasInstance.Abort(); } catch { }
                        bool done = SafeWait(beginTask, 600);
                        if (!done)
                        {
                            try { appleVasInstance.Abort(); } catch { }
                            done = SafeWait(beginTask, 900);
                        }
                        var lastErrEarly = _appleErrorCode;
                        if (_appleCompleteEvent.WaitOne(0)
                            && lastErrEarly != CSAppleVasAPI.CSAppleVas.ErrorCode.OperationCancelled
                            && lastErrEarly != CSAppleVasAPI.CSAppleVas.ErrorCode.Failure
                            && lastErrEarly != CSAppleVasAPI.CSAppleVas.ErrorCode.FeatureNotSupported)
                        {
                            signaled = true;
                        }
                        else
                        {
                            // No real result: retire this call's token so a late callback is dropped.
                            Interlocked.Increment(ref _appleCallToken);
                            return (false, null, 0, "apple_silent", done ? "stopped" : "still running");
                        }
                    }
                }
                // Reached after the full 8 s wait, or the non-legacy wait with no silent window,
                // ends without a callback.
                if (!signaled)
                    return (false, null, 0, "timeout", "Apple VAS GetVasData callback did not fire");
                // V2: the result is in; retire the token.
                if (!_legacyTiming) Interlocked.Increment(ref _appleCallToken);

                var elapsedMs = (DateTime.Now - appleT0).TotalMilliseconds;
                Console.Error.WriteLine($"[CLI] Apple VAS callback fired in {elapsedMs:F0}ms, result={_appleErrorCode}, waitOpened={appleT0:HH:mm:ss.fff}");

                // The ref outputs are copied only now, after a callback result exists.
                oseResponseHex = _appleOseResponseHex;
                atrMessage = _appleMessage;

                var appleErr = _appleErrorCode;
                // Any code other than FeatureNotSupported, OperationCancelled or Failure counts as
                // evidence that something answered on the reader, including UnableToCommunicate
                // and UserInterventionRequired.
                bool appleFreshPresence = appleErr != CSAppleVasAPI.CSAppleVas.ErrorCode.FeatureNotSupported
                    && appleErr != CSAppleVasAPI.CSAppleVas.ErrorCode.OperationCancelled
                    && appleErr != CSAppleVasAPI.CSAppleVas.ErrorCode.Failure;
                if (appleFreshPresence)
                    _lastPresenceUtc = DateTime.UtcNow;
                if (cycle != null)
                {
                    cycle.AppleCallbackUtc = DateTime.UtcNow;
                    cycle.AppleMs = elapsedMs;
                    cycle.AppleCode = appleErr;
                    // The first completion callback with a real card marks the card as detected.
                    if (appleFreshPresence && cycle.CardDetectedUtc == DateTime.MinValue)
                        cycle.CardDetectedUtc = DateTime.UtcNow;
                    // A non-Apple device reports its ATR in the callback message.
                    if (appleErr == CSAppleVasAPI.CSAppleVas.ErrorCode.UnableToCommunicate)
                        cycle.Atr = _appleMessage ?? "";
                }
                // In the non-legacy path the Apple VAS session is aborted after every callback, so
                // the next card operation starts with the reader free. A failing Abort is only
                // logged.
                if (!_legacyTiming)
                {
                    // V2: end the Apple VAS session before the next card operation.
                    try { appleVasInstance.Abort(); }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine($"[CLI] Apple VAS Abort() after callback failed (non-fatal): {ex.Message}");
                    }
                    // Only UnableToCommunicate waits for the task, because that result hands the
                    // card to Google Smart Tap. The wait is bounded by V2_HANDOVER_DRAIN_MS and
                    // recorded in cycle.AppleDrainMs.
                    if (appleErr == CSAppleVasAPI.CSAppleVas.ErrorCode.UnableToCommunicate)
                    {
                        // Bounded drain before Google Smart Tap takes over the reader.
                        var drainT0 = DateTime.Now;
                        bool drained = SafeWait(beginTask, V2_HANDOVER_DRAIN_MS);
                        if (cycle != null) cycle.AppleDrainMs = (DateTime.Now - drainT0).TotalMilliseconds;
                        if (!drained)
                        {
                            Console.Error.WriteLine($"[CLI] WARNING: Apple VAS task still running {V2_HANDOVER_DRAIN_MS}ms after Abort — handing the card over anyway");
                        }
                    }
                }
                {
                    var lastErr = _appleErrorCode;
                    if (lastErr == CSAppleVasAPI.CSAppleVas.ErrorCode.Success)
                    {
                        return (true, _appleMessage, _appleTimestamp, null, null);
                    }
                    else if (lastErr == CSAppleVasAPI.CSAppleVas.ErrorCode.UserInterventionRequired)
                    {
                        return (false, null, 0, "user_intervention", "Please check the phone for instruction");
                    }
                    else if (lastErr == CSAppleVasAPI.CSAppleVas.ErrorCode.UnableToCommunicate)
                    {
                        // Apple VAS returns this immediately for Android/other cards
                        string ose = _appleOseResponseHex ?? "";
                        // The label comes from ReaderLogic when it recognises the OSE response.
                        // Otherwise it is "unlabelled" for a non-empty response and "none" for an
                        // empty one.
                        string wallet = ReaderLogic.OseWalletLabel(ose) ?? (ose.Length > 0 ? "unlabelled" : "none");
                        Console.Error.WriteLine($"[CLI] WARNING: Android/non-Apple device detected in {elapsedMs:F0}ms (OSE wallet: {wallet}) - trying Google Smart Tap (ATR: {_appleMessage})");
                        // The OSE response is passed to NoteAndroidOse with its source only on the
                        // non-legacy path.
                        if (!_legacyTiming) NoteAndroidOse(ose, "Apple VAS");
                        return (false, null, 0, "other_card", "Non-Apple VAS card detected");
                    }
                    else if (lastErr == CSAppleVasAPI.CSAppleVas.ErrorCode.FeatureNotSupported)
                    {
                        // No result: a gated cycle marks the Apple instance suspect, then
                        // an empty reader is told apart from a missing one.
                        if (cycle != null && cycle.Gated)
                            _appleInstanceSuspect = true;
                        if (IsReaderPhysicallyPresent())
                            return (false, null, 0, "no_card", "No card or phone on reader");
                        return (false, null, 0, "no_reader", "Reader not found");
                    }
                    else
                    {
                        // Any other code is returned as "apple_error" with the enum name as the
                        // message.
                        return (false, null, 0, "apple_error", _appleErrorCode.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers exceptions thrown on this thread during setup or mapping. Exceptions
                // inside GetVasData are handled on the background task.
                return (false, null, 0, "exception", ex.Message);
            }
        }
        
        // Legacy UID read: re-arm auto-polling over a direct connection, then read
        // the UID over a shared connection.
        private static string TryGetCardUid()
        {
            try
            {
                // The Apple instance is disconnected first so ConnectDirect starts from a closed
                // handle. The escape command is only sent if the direct connection succeeds, and
                // its response is ignored.
                GetAppleVas().Disconnect();
                
                if (GetAppleVas().ConnectDirect())
                {
                    string response = "";
                    GetAppleVas().SendEscapeCommand("E0 00 00 23 01 01", "*", out response);
                    GetAppleVas().Disconnect();
                }
                
                // A 50 ms pause separates the direct-mode command from the shared-mode connect
                // that follows.
                System.Threading.Thread.Sleep(50);

                bool connected;
                // The connected flag is discarded here: the legacy caller only uses the UID
                // string, with "" meaning failure.
                return ReadUidOverSharedConnection(out connected);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Error getting card UID: {ex.Message}");
            }
            
            return "";
        }

        /// <summary>
        /// Tries the shared-mode read first. If it connected, its result is returned as-is, even ""
        /// from a failed GET UID, and no re-arm happens. Only a failed connect with a slot state
        /// that MayRearmAutoPolling accepts (empty, per the log) falls through to the legacy
        /// sequence.
        /// </summary>
        private static string TryGetCardUidV2()
        {
            try
            {
                string uid = ReadUidOverSharedConnection(out bool connected);
                if (connected)
                    return uid;

                // Re-arm auto-polling only when PC/SC reports the slot empty.
                var state = StateOf(SettledSnapshot(_presence, 150));
                if (!ReaderLogic.MayRearmAutoPolling(state))
                {
                    Console.Error.WriteLine(state == SlotState.Present
                        ? "[CLI] Shared connect failed on a card PC/SC still sees — not re-arming auto-polling (it left cards unresponsive for minutes)"
                        : "[CLI] Shared connect failed and PC/SC cannot tell whether the card is still there — not re-arming auto-polling");
                    return "";
                }

                Console.Error.WriteLine("[CLI] WARNING: shared connect failed and PC/SC reports the slot empty — re-arming auto-polling once (legacy GET UID sequence)");
                // The legacy sequence re-arms auto-polling and then runs a second shared-mode read
                // with up to three more connect attempts.
                return TryGetCardUid();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Error getting card UID: {ex.Message}");
            }

            return "";
        }

        /// <summary>
        /// Up to three ConnectShared attempts, each failure followed by 50 ms, so a total failure
        /// costs about 150 ms of sleeps. The connected out-parameter lets callers tell a connect
        /// failure from a GET UID failure. Disconnect runs in the finally block only after a
        /// successful connect.
        /// </summary>
        private static string ReadUidOverSharedConnection(out bool connected)
        {
            var vas = GetAppleVas();
            bool shareModeConnected = false;
            for (int attempt = 0; attempt < 3 && !shareModeConnected; attempt++)
            {
                shareModeConnected = vas.ConnectShared();
                if (!shareModeConnected) Thread.Sleep(50);
            }
            connected = shareModeConnected;
            if (!shareModeConnected)
            {
                Console.Error.WriteLine("Failed to connect in shared mode for UID retrieval");
                return "";
            }

            try
            {
                string uidResponse = "";

                // A result needs both a true return and a non-empty response, and
                // ReaderLogic.TryParseGetUidResponse must accept it. Otherwise the raw response is
                // logged with spaces removed and in upper case, and "" is returned.
                if (vas.SendApduCommand("FF CA 00 00 00", "*", ref uidResponse) && !string.IsNullOrEmpty(uidResponse))
                {
                    if (ReaderLogic.TryParseGetUidResponse(uidResponse, out var uid))
                    {
                        Console.Error.WriteLine($"Card UID retrieved: {uid}");
                        return uid;
                    }
                    Console.Error.WriteLine($"GET UID failed with response: {uidResponse.Replace(" ", "").ToUpperInvariant()}");
                }
                else
                {
                    Console.Error.WriteLine("GET UID APDU command failed");
                }
            }
            finally
            {
                vas.Disconnect();
            }

            return "";
        }
    }
}
