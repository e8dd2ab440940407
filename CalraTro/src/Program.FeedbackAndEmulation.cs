/*
 * Drives the reader's LED and buzzer feedback, NFC tag emulation, the JSON reply channel and the
 * heartbeat for this command-line process. Error and warning requests are parked as a pending type
 * and played under _readerSemaphore. Each DoFeedback* routine carries an id that must still equal
 * _feedbackCounter, so HandleCancelFeedback and HandleResetLed stop an older routine by bumping
 * the counter and cancelling the shared token. Emulation runs enter, then URL writes and status
 * polls, then exit, all sharing one connection in _emulationVas: enter creates it, write and
 * status reuse it, and exit takes it over and closes it. Every command reports back through
 * SendResponse as one JSON line.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Numerics;
using GoogleVasAPI;
using CSAppleVasAPI;

namespace CalraTro
{
    partial class Program
    {
        // Feedback helpers
        static void DoFeedbackSuccess(int myFeedbackId)
        {
            // Plays the success pattern only while myFeedbackId still equals _feedbackCounter, so
            // any bump of the counter makes this call a no-op or cuts it short. An uncancelled run
            // sends LED on, a beep, waits 100 ms, beeps again, then waits up to four 50 ms slices
            // (about 300 ms of sleeps in all) before the finally block turns the LED off. Unlike
            // the error and warning routines, its first line goes through LogDebug, so it is muted
            // once reduced logging starts.
            LogDebug($"[CLI] DoFeedbackSuccess started, myId={myFeedbackId}, currentCounter={_feedbackCounter}");
            if (_feedbackCounter != myFeedbackId)
            {
                Console.Error.WriteLine($"[CLI] DoFeedbackSuccess CANCELLED early - myId={myFeedbackId} != counter={_feedbackCounter}");
                return;
            }

            CancellationToken token;
            // The token is read under _feedbackLock, the lock HandleCancelFeedback holds while
            // cancelling. If no CTS is set, CancellationToken.None is used and only the counter
            // checks can stop the waits.
            lock (_feedbackLock)
            {
                token = _feedbackCts?.Token ?? CancellationToken.None;
            }

            // Rechecked after taking the lock, because a cancel may have bumped the counter while
            // this thread waited for it. Without the recheck, a stale call could run with a token
            // taken after the cancel.
            if (_feedbackCounter != myFeedbackId)
            {
                Console.Error.WriteLine($"[CLI] DoFeedbackSuccess CANCELLED - myId={myFeedbackId} != counter={_feedbackCounter}");
                return;
            }

            // Up to three connect attempts. A failed or throwing attempt disconnects and clears
            // the cached _feedbackVas before the next GetFeedbackVas call, then sleeps 100 ms.
            // Three failures therefore cost about 300 ms before the loop gives up with connected
            // still false.
            bool connected = false;
            int attempts = 0;
            while (!connected && attempts < 3)
            {
                try 
                {
                    Console.Error.WriteLine($"[CLI] DoFeedbackSuccess connecting to reader (attempt {attempts+1})...");
                    connected = GetFeedbackVas().ConnectDirect();
                    if (connected) break;
                    
                    Console.Error.WriteLine($"[CLI] DoFeedbackSuccess connect failed");
                    try { _feedbackVas?.Disconnect(); } catch { }
                    _feedbackVas = null;
                    Thread.Sleep(100);
                    attempts++;
                }
                catch (Exception cex) 
                { 
                    Console.Error.WriteLine($"[CLI] DoFeedbackSuccess connect exception: {cex.Message}");
                    try { _feedbackVas?.Disconnect(); } catch { }
                    _feedbackVas = null;
                    Thread.Sleep(100);
                    attempts++;
                }
            }

            string response;
            try
            {
                if (connected)
                {
                    Console.Error.WriteLine($"[CLI] DoFeedbackSuccess connected, sending GREEN LED + quick double beep");
                    GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 02", "*", out response); // GREEN LED ON
                    
                    // Quick double beep for success
                    
                    GetFeedbackVas().SendEscapeCommand("E0 00 00 28 01 05", "*", out response);
                    
                    // Check cancellation before beep 2
                    if (token.IsCancellationRequested || myFeedbackId != _feedbackCounter)
                    {
                         // A cancel seen after the first beep sends nothing more here; the finally
                         // block still turns the LED off.
                         Console.Error.WriteLine($"[CLI] DoFeedbackSuccess cancelled mid-execution");
                    }
                    else
                    {
                        Thread.Sleep(100);

                        // Checked again after the 100 ms gap, so a cancel that arrives during the
                        // sleep suppresses the second beep.
                        if (!token.IsCancellationRequested && myFeedbackId == _feedbackCounter)
                        {
                             GetFeedbackVas().SendEscapeCommand("E0 00 00 28 01 05", "*", out response);
                        }
                        
                        // Wait remaining time with cancellation check - EXIT EARLY if cancelled
                        for(int i=0; i<4 && !token.IsCancellationRequested && myFeedbackId == _feedbackCounter; i++) 
                        {
                            Thread.Sleep(50);
                        }
                    }
                }
                else
                {
                    Console.Error.WriteLine($"[CLI] DoFeedbackSuccess FAILED to connect to reader");
                }
            }
            catch(Exception ex)
            {
                Console.Error.WriteLine($"[CLI] DoFeedbackSuccess EXCEPTION: {ex.Message}");
            }
            finally
            {
                // Cleanup runs on every path, including cancellation and exceptions, but sends LED
                // off only when a connection was made. If that throws, the cached instance is
                // dropped and one fresh connect is tried just to send LED off again. All errors
                // are swallowed, so this routine never throws to its caller.
                try {
                    if(connected) {
                        GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 00", "*", out response); // LED off
                        GetFeedbackVas().Disconnect();
                    }
                } catch {
                    try {
                        try { _feedbackVas?.Disconnect(); } catch {}
                        _feedbackVas = null;
                        if(GetFeedbackVas().ConnectDirect()) {
                            GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 00", "*", out response);
                            GetFeedbackVas().Disconnect();
                        }
                    } catch {}
                }
            }
        }


        /// <summary>
        /// Entry point for error feedback. Parks "error" as the pending feedback
        /// (the newest feedback wins) and plays it right away if the reader is
        /// free; otherwise it plays at the next read_pass.
        /// </summary>
        static void HandleFeedbackError()
        {
            // The type and a timestamp are written under _pendingFeedbackLock, overwriting any
            // earlier pending error or warning. Playback happens on a thread-pool task, so the
            // command handler returns at once.
            Console.Error.WriteLine($"[CLI] HandleFeedbackError called, isReadingPass={_isReadingPass}");
            lock (_pendingFeedbackLock)
            {
                _pendingFeedbackType = "error";
                _pendingFeedbackSinceUtc = DateTime.UtcNow;
            }
            Task.Run(() =>
            {
                // Waits at most V2_SUCCESS_DRAIN_MS for the reader. On timeout the pending entry
                // stays in place and nothing is released, since the semaphore was never acquired.
                if (!_readerSemaphore.Wait(V2_SUCCESS_DRAIN_MS))
                {
                    Console.Error.WriteLine("[CLI] HandleFeedbackError: reader busy, will play deferred at next read_pass");
                    return;
                }
                try
                {
                    // Holding the semaphore is not enough if an earlier read task is still talking
                    // to the reader. In that case the entry stays parked, and the finally block
                    // still releases the semaphore.
                    if (StaleReadHoldsReaderV2())
                    {
                        Console.Error.WriteLine("[CLI] HandleFeedbackError: previous read task still using the reader, will play deferred at next read_pass");
                        return;
                    }
                    Console.Error.WriteLine("[CLI] HandleFeedbackError: playing immediately under semaphore");
                    // PlayPendingFeedbackSynchronous runs while this task holds _readerSemaphore,
                    // so it is serialised with any other code that takes that semaphore.
                    PlayPendingFeedbackSynchronous();
                }
                finally
                {
                    _readerSemaphore.Release();
                }
            });
        }

        // Error feedback - BLUE LED + long beep
        static void DoFeedbackError(int myFeedbackId)
        {
            // Uses the same counter guard, token and three-attempt connect as DoFeedbackSuccess.
            // It sends one LED command and the long beep, then waits up to ten 50 ms slices, so an
            // uncancelled run keeps the LED on for about 500 ms before the finally block clears
            // it.
            Console.Error.WriteLine($"[CLI] DoFeedbackError started, myId={myFeedbackId}, currentCounter={_feedbackCounter}");
            if (_feedbackCounter != myFeedbackId)
            {
                Console.Error.WriteLine($"[CLI] DoFeedbackError CANCELLED early - myId={myFeedbackId} != counter={_feedbackCounter}");
                return;
            }

            CancellationToken token;
            lock (_feedbackLock)
            {
                token = _feedbackCts?.Token ?? CancellationToken.None;
            }

            // Same post-lock recheck as the success routine, for the same reason.
            if (_feedbackCounter != myFeedbackId)
            {
                Console.Error.WriteLine($"[CLI] DoFeedbackError CANCELLED - myId={myFeedbackId} != counter={_feedbackCounter}");
                return;
            }

            bool connected = false;
            int attempts = 0;
            while (!connected && attempts < 3)
            {
                try 
                {
                    Console.Error.WriteLine($"[CLI] DoFeedbackError connecting to reader (attempt {attempts+1})...");
                    connected = GetFeedbackVas().ConnectDirect();
                    if (connected) break;
                    
                    Console.Error.WriteLine($"[CLI] DoFeedbackError connect failed");
                    try { _feedbackVas?.Disconnect(); } catch { }
                    _feedbackVas = null;
                    Thread.Sleep(100);
                    attempts++;
                }
                catch (Exception cex) 
                { 
                    Console.Error.WriteLine($"[CLI] DoFeedbackError connect exception: {cex.Message}");
                    try { _feedbackVas?.Disconnect(); } catch { }
                    _feedbackVas = null;
                    Thread.Sleep(100);
                    attempts++;
                }
            }

            string response;
            try
            {
                if (connected)
                {
                    Console.Error.WriteLine($"[CLI] DoFeedbackError connected, sending BLUE LED + long beep");
                    GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 01", "*", out response); // BLUE LED ON
                    GetFeedbackVas().SendEscapeCommand("E0 00 00 28 01 64", "*", out response); // Long beep
                    // Each 50 ms slice rechecks both the token and the counter, so a cancel ends
                    // the wait within about 50 ms instead of after the full 500 ms.
                    for(int i=0; i<10 && !token.IsCancellationRequested && myFeedbackId == _feedbackCounter; i++) Thread.Sleep(50);
                }
                else
                {
                    Console.Error.WriteLine($"[CLI] DoFeedbackError FAILED to connect to reader");
                }
            }
            catch(Exception ex)
            {
                Console.Error.WriteLine($"[CLI] DoFeedbackError EXCEPTION: {ex.Message}");
            }
            finally
            {
                // Same cleanup as the success routine: LED off and disconnect, plus one fresh
                // reconnect to retry LED off if that throws.
                try {
                    if(connected) {
                        GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 00", "*", out response); // LED off
                        GetFeedbackVas().Disconnect();
                    }
                } catch {
                    try {
                        try { _feedbackVas?.Disconnect(); } catch {}
                        _feedbackVas = null;
                        if(GetFeedbackVas().ConnectDirect()) {
                            GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 00", "*", out response);
                            GetFeedbackVas().Disconnect();
                        }
                    } catch {}
                }
            }
        }

        /// <summary>
        /// Entry point for warning feedback. Parks "warning" as the pending
        /// feedback (the newest feedback wins) and plays it right away if the
        /// reader is free; otherwise it plays at the next read_pass.
        /// </summary>
        static void HandleFeedbackWarning()
        {
            // Same parking and deferred-play flow as HandleFeedbackError, with type "warning".
            // Both write the same pending field, so whichever of the two runs later decides what
            // plays.
            Console.Error.WriteLine($"[CLI] HandleFeedbackWarning called, isReadingPass={_isReadingPass}");
            lock (_pendingFeedbackLock)
            {
                _pendingFeedbackType = "warning";
                _pendingFeedbackSinceUtc = DateTime.UtcNow;
            }
            Task.Run(() =>
            {
                if (!_readerSemaphore.Wait(V2_SUCCESS_DRAIN_MS))
                {
                    Console.Error.WriteLine("[CLI] HandleFeedbackWarning: reader busy, will play deferred at next read_pass");
                    return;
                }
                try
                {
                    if (StaleReadHoldsReaderV2())
                    {
                        Console.Error.WriteLine("[CLI] HandleFeedbackWarning: previous read task still using the reader, will play deferred at next read_pass");
                        return;
                    }
                    Console.Error.WriteLine("[CLI] HandleFeedbackWarning: playing immediately under semaphore");
                    PlayPendingFeedbackSynchronous();
                }
                finally
                {
                    _readerSemaphore.Release();
                }
            });
        }

        /// <summary>
        /// Warning counterpart of DoFeedbackError, with the same counter guard, token and
        /// three-attempt connect. It sends one LED command and the warning beep, waits up to four
        /// cancellable 50 ms slices (about 200 ms), and the finally block then turns the LED off.
        /// When the connect-failure log is reached, attempts is always 3, because the loop only
        /// ends unconnected after its third attempt.
        /// </summary>
        static void DoFeedbackWarning(int myFeedbackId)
        {
            Console.Error.WriteLine($"[CLI] DoFeedbackWarning started, myId={myFeedbackId}, currentCounter={_feedbackCounter}");
            if (_feedbackCounter != myFeedbackId)
            {
                Console.Error.WriteLine($"[CLI] DoFeedbackWarning CANCELLED early - myId={myFeedbackId} != counter={_feedbackCounter}");
                return;
            }

            CancellationToken token;
            lock (_feedbackLock)
            {
                token = _feedbackCts?.Token ?? CancellationToken.None;
            }

            // Recheck after the lock, as in the other feedback routines.
            if (_feedbackCounter != myFeedbackId)
            {
                Console.Error.WriteLine($"[CLI] DoFeedbackWarning CANCELLED - myId={myFeedbackId} != counter={_feedbackCounter}");
                return;
            }

            bool connected = false;
            int attempts = 0;
            while (!connected && attempts < 3)
            {
                try 
                {
                    Console.Error.WriteLine($"[CLI] DoFeedbackWarning connecting to reader (attempt {attempts+1})...");
                    connected = GetFeedbackVas().ConnectDirect();
                    if (connected) break;
                    
                    Console.Error.WriteLine($"[CLI] DoFeedbackWarning connect failed");
                    try { _feedbackVas?.Disconnect(); } catch { }
                    _feedbackVas = null;
                    Thread.Sleep(100);
                    attempts++;
                }
                catch (Exception cex) 
                { 
                    Console.Error.WriteLine($"[CLI] DoFeedbackWarning connect exception: {cex.Message}");
                    try { _feedbackVas?.Disconnect(); } catch { }
                    _feedbackVas = null;
                    Thread.Sleep(100);
                    attempts++;
                }
            }

            string response;
            try
            {
                if (connected)
                {
                    GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 03", "*", out response); // LED RED+YELLOW ON
                    GetFeedbackVas().SendEscapeCommand("E0 00 00 28 01 0F", "*", out response); // Warning beep
                    // Same slice-by-slice cancellation as the error routine, with a ceiling of 200
                    // ms.
                    for(int i=0; i<4 && !token.IsCancellationRequested && myFeedbackId == _feedbackCounter; i++) Thread.Sleep(50);
                }
                else
                {
                    Console.Error.WriteLine($"[CLI] DoFeedbackWarning FAILED to connect to reader after {attempts} attempts");
                }
            }
            catch(Exception ex)
            {
                Console.Error.WriteLine($"[CLI] DoFeedbackWarning EXCEPTION: {ex.Message}");
            }
            finally
            {
                try {
                    if(connected) {
                        GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 00", "*", out response); // LED off
                        GetFeedbackVas().Disconnect();
                    }
                } catch {
                    try {
                        try { _feedbackVas?.Disconnect(); } catch {}
                        _feedbackVas = null;
                        if(GetFeedbackVas().ConnectDirect()) {
                            GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 00", "*", out response);
                            GetFeedbackVas().Disconnect();
                        }
                    } catch {}
                }
            }
        }

        /// <summary>
        /// Cancels any feedback in progress and anything parked. The CTS is cancelled and
        /// _feedbackCounter incremented together under _feedbackLock, so a DoFeedback* call either
        /// holds the old token and then fails its counter check, or sees the new counter from the
        /// start. Example: a success routine with id 5 is waiting after its second beep; this call
        /// sets the counter to 6, the wait loop stops, and that routine's own finally block turns
        /// the LED off.
        /// </summary>
        static void HandleCancelFeedback()
        {
            int newId;
            lock(_feedbackLock)
            {
                _feedbackCts?.Cancel();
                newId = ++_feedbackCounter;
            }
            lock (_pendingFeedbackLock)
            {
                if (_pendingFeedbackType != null)
                {
                    Console.Error.WriteLine("[CLI] HandleCancelFeedback clearing pending feedback: " + _pendingFeedbackType);
                    _pendingFeedbackType = null;
                }
            }
            Console.Error.WriteLine($"[CLI] HandleCancelFeedback called, new counter={newId}");
        }

        /// <summary>
        /// Resets the token source and bumps _feedbackCounter under _feedbackLock, so any
        /// DoFeedback* routine still running stops at its next counter check. It then opens its own
        /// connection and sends LED off directly. It does not take _readerSemaphore and leaves the
        /// pending feedback untouched; connect failures and exceptions are only logged.
        /// </summary>
        static void HandleResetLed()
        {
            lock(_feedbackLock)
            {
                ResetFeedbackCts();
                _feedbackCounter++;
            }

            try 
            {
                if(GetFeedbackVas().ConnectDirect()) {
                    Console.Error.WriteLine("[CLI] HandleResetLed turning LED off");
                    string response;
                    GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 00", "*", out response);
                    GetFeedbackVas().Disconnect();
                } else {
                    Console.Error.WriteLine("[CLI] HandleResetLed could not connect - skipping");
                }
            }
            catch(Exception ex)
            {
                Console.Error.WriteLine("[CLI] HandleResetLed EXCEPTION: " + ex.Message);
            }
        }

        /// <summary>
        /// Best-effort LED-off used during cleanup. The cached feedback instance is always
        /// discarded before connecting, so a connection left by earlier feedback is not reused, and
        /// every exception is swallowed.
        /// </summary>
        static void SafeResetLed()
        {
            // Throttle: only run when feedback has been issued (counter > 0).
            // Safety net: run every 10th cleanup regardless.
            _safeResetLedCallCount++;
            // Example: while _feedbackCounter is 0, calls 1 to 9 return here and call 10 runs.
            // While the counter is nonzero, every call runs.
            if (_feedbackCounter == 0 && _safeResetLedCallCount % 10 != 0)
                return;

            try
            {
                try { _feedbackVas?.Disconnect(); } catch {}
                _feedbackVas = null;
                var vas = GetFeedbackVas();
                if(vas.ConnectDirect()) {
                    string response;
                    vas.SendEscapeCommand("E0 00 00 29 01 00", "*", out response);
                    vas.Disconnect();
                }
            } catch {}
        }

        /// <summary>
        /// Writes each reply as one serialized JSON line. The lock keeps replies from concurrent
        /// callers from interleaving, and the flush makes each line visible to the reading process
        /// at once. If _stdout is null the reply is dropped silently. Anonymous-object property
        /// names become the JSON keys exactly as written.
        /// </summary>
        static void SendResponse(object data)
        {
            var json = JsonSerializer.Serialize(data);
            lock (_stdoutLock)
            {
                _stdout?.WriteLine(json);
                _stdout?.Flush();
            }
        }

        /// <summary>
        /// Produces {"status":"error","code":...,"message":...}; every failure reply in this file
        /// goes through here.
        /// </summary>
        static void SendError(string code, string message)
        {
            SendResponse(new { status = "error", code, message });
        }

        /// <summary>
        /// Spaces and dashes are stripped first, so "E0 00-29" becomes "E00029" and yields three
        /// bytes. Each pair is parsed as base 16, and a non-hex pair makes Convert.ToByte throw.
        /// </summary>
        static byte[] HexStringToBytes(string hex)
        {
            hex = hex.Replace(" ", "").Replace("-", "");
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// Inverse of HexStringToBytes, with no separators: {0xE0, 0x01} gives "E001" in upper
        /// case. The emulation write command is sent to SendEscapeCommand in this form.
        /// </summary>
        static string BytesToHexString(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// Opens the dedicated emulation connection and leaves it in _emulationVas for URL writes
        /// and status polls. It waits up to V2_REMOVAL_HOLD_MS for the reader, closes any earlier
        /// emulation connection and connects. It sends the stop-emulation command, then disconnects
        /// and reconnects before sending the start command, so the start always follows a stop
        /// whether emulation was on or not. Success requires the space-stripped response to begin
        /// with "E1000000"; anything else disconnects and reports emulation_failed.
        /// </summary>
        static void HandleEnterEmulation(JsonElement root)
        {
            Console.Error.WriteLine("[CLI] HandleEnterEmulation called");
            
            // Wait longer for semaphore in case polling is in-flight
            if (!_readerSemaphore.Wait(V2_REMOVAL_HOLD_MS))
            {
                Console.Error.WriteLine("[CLI] HandleEnterEmulation - reader busy");
                SendError("busy", "Reader is busy");
                return;
            }

            CSAppleVasAPI.CSAppleVas vas = null;
            try
            {
                // Dispose any previous emulation VAS
                if (_emulationVas != null)
                {
                    // Closing the earlier session first means at most one emulation connection is
                    // kept in the field.
                    try { _emulationVas.Disconnect(); } catch {}
                    _emulationVas = null;
                }

                // Create a dedicated VAS instance for emulation — completely separate
                // from _feedbackVas so no concurrent LED/beep/status writes interfere.
                vas = new CSAppleVasAPI.CSAppleVas();
                Console.Error.WriteLine("[CLI] HandleEnterEmulation - created dedicated VAS instance");

                if (!vas.ConnectDirect())
                {
                    Console.Error.WriteLine("[CLI] HandleEnterEmulation - ConnectDirect failed");
                    SendError("connect_failed", "Failed to connect to reader");
                    return;
                }
                Console.Error.WriteLine("[CLI] HandleEnterEmulation - connected");

                // ALWAYS exit emulation first, then re-enter fresh
                // This ensures consistent state whether first time or restart
                
                string exitResp;
                vas.SendEscapeCommand("E0 00 00 40 03 00 00 00", "*", out exitResp);
                Console.Error.WriteLine($"[CLI] HandleEnterEmulation - safety exit response: {exitResp}");
                
                // The stop command is sent on one connection and the start command on a fresh one,
                // 100 ms later.
                Thread.Sleep(100);
                vas.Disconnect();
                
                if (!vas.ConnectDirect())
                {
                    Console.Error.WriteLine("[CLI] HandleEnterEmulation - reconnect after safety exit failed");
                    SendError("connect_failed", "Failed to reconnect after mode reset");
                    return;
                }

                // Now send enter emulation
                Console.Error.WriteLine("[CLI] HandleEnterEmulation - sending emulation command");
                string response;
                vas.SendEscapeCommand("E0 00 00 40 03 02 00 00", "*", out response);
                Console.Error.WriteLine($"[CLI] Enter emulation response: '{response}'");

                // A null response becomes an empty string and so counts as failure.
                if ((response?.Replace(" ", "") ?? "").StartsWith("E1000000"))
                {
                    _isEmulationMode = true;
                    _emulationVas = vas; // Keep THIS connection alive for write
                    vas = null;          // Prevent finally from disconnecting it
                    Console.Error.WriteLine("[CLI] HandleEnterEmulation - SUCCESS, connection kept alive for write");
                    SendResponse(new { status = "ok", message = "Entered NFC tag emulation mode" });
                }
                else
                {
                    Console.Error.WriteLine($"[CLI] HandleEnterEmulation - unexpected response: {response}");
                    vas.Disconnect();
                    vas = null;
                    SendError("emulation_failed", $"Failed to enter emulation mode: {response}");
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[CLI] HandleEnterEmulation exception: {ex.Message}");
                Console.Error.WriteLine($"[CLI] HandleEnterEmulation stack: {ex.StackTrace}");
                // Only a connection not yet handed to _emulationVas is closed here; once it is
                // handed over, vas is null and nothing is closed.
                try { vas?.Disconnect(); } catch {}
                SendError("exception", ex.Message);
            }
            finally
            {
                // Released on every path, including the early returns after failed connects.
                _readerSemaphore.Release();
            }
        }

        /// <summary>
        /// Ends emulation and restores normal polling. It resets the polling timestamp before
        /// waiting for the reader, then takes ownership of _emulationVas. The commands go in this
        /// order: auto polling off, stop emulation, antenna off, a 300 ms pause and reconnect, then
        /// antenna on and auto polling on. If that reconnect fails, only the restore step is
        /// skipped and the call still reports success.
        /// </summary>
        static void HandleExitEmulation()
        {
            Console.Error.WriteLine("[CLI] HandleExitEmulation called");

            // Reset polling timestamp so first read_pass after re-entering polling starts fresh
            _pollingCheckUtc = DateTime.MinValue;

            // Wait longer for semaphore
            if (!_readerSemaphore.Wait(V2_REMOVAL_HOLD_MS))
            {
                SendError("busy", "Reader is busy");
                return;
            }

            var vas = _emulationVas ?? new CSAppleVasAPI.CSAppleVas();
            var usingPersistent = _emulationVas != null;
            // The field is cleared at once, so status polls switch to temporary connections
            // instead of reusing the one this call will close.
            _emulationVas = null;

            try
            {
                // Fallback: create new connection if we lost the persistent one
                if (!usingPersistent)
                {
                    // With no persistent connection and no fresh one either, the mode flag is
                    // cleared and success is reported. No command is sent and the VAS objects are
                    // not recreated on this path.
                    if (!vas.ConnectDirect())
                    {
                        Console.Error.WriteLine("[CLI] HandleExitEmulation - ConnectDirect failed, trying anyway");
                        _isEmulationMode = false;
                        SendResponse(new { status = "ok", message = "Exited emulation mode (connect failed)" });
                        return;
                    }
                }
                Console.Error.WriteLine($"[CLI] HandleExitEmulation - using {(usingPersistent ? "persistent" : "new")} connection");

                try
                {
                    // Disable auto polling FIRST - prevents automatic tag detection
                    string pollingResponse;
                    vas.SendEscapeCommand("E0 00 00 23 01 00", "*", out pollingResponse);
                    Console.Error.WriteLine($"[CLI] Auto polling OFF: {pollingResponse}");
                    
                    // Exit NFC emulation mode with mode = 0x00 (stop emulation)
                    string exitResp;
                    vas.SendEscapeCommand("E0 00 00 40 03 00 00 00", "*", out exitResp);
                    Console.Error.WriteLine($"[CLI] Exit emulation (mode=00): {exitResp}");

                    string antennaOff;
                    vas.SendEscapeCommand("E0 00 00 25 01 00", "*", out antennaOff);
                    Console.Error.WriteLine($"[CLI] Antenna OFF: {antennaOff}");
                    
                    // Restore Auto Polling and Antenna ON after exiting emulation
                    // CRITICAL: Without this, reader stops detecting Google/Apple cards
                    // until full app restart (confirmed by user testing)
                    // Non-fatal: if reconnect fails, next poll cycle will re-establish polling
                    Thread.Sleep(300); // Give reader time to fully exit emulation mode
                    vas.Disconnect();
                    if (vas.ConnectDirect())
                    {
                        string antennaOn;
                        vas.SendEscapeCommand("E0 00 00 25 01 01", "*", out antennaOn);
                        Console.Error.WriteLine($"[CLI] Antenna ON: {antennaOn}");
                        
                        string pollingOn;
                        vas.SendEscapeCommand("E0 00 00 23 01 01", "*", out pollingOn);
                        Console.Error.WriteLine($"[CLI] Auto polling ON: {pollingOn}");
                    }
                    else
                    {
                        Console.Error.WriteLine("[CLI] HandleExitEmulation - reconnect for antenna ON failed (non-fatal)");
                    }
                    
                    // The mode flag is cleared only after the restore attempt, whatever its
                    // outcome.
                    _isEmulationMode = false;
                    
                    // Destroy both VAS objects so next read_pass creates fresh protocol instances
                    // that correctly reflect new reader state (mode changed during emulation)
                    ForceVasRecreation("both", 3000);
                    Console.Error.WriteLine("[CLI] HandleExitEmulation - VAS objects cleared for fresh state");

                    SendResponse(new { status = "ok", message = "Exited emulation mode" });
                }
                finally
                {
                    // Closes the connection from either source; after this no emulation connection
                    // remains.
                    try { vas.Disconnect(); } catch {}
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[CLI] HandleExitEmulation exception: {ex.Message}");
                // On an exception the flag is still cleared and the VAS objects recreated, so the
                // process does not stay marked as emulating.
                _isEmulationMode = false;
                // Even on exception, try to restore state
                ForceVasRecreation("both", 3000);
                SendError("exception", ex.Message);
            }
            finally
            {
                _readerSemaphore.Release();
            }
        }

        /// <summary>
        /// Handle write_emulation_url command - writes NDEF URL to emulated tag buffer
        /// Must be called AFTER enter_emulation
        /// </summary>
        static void HandleWriteEmulationUrl(JsonElement root)
        {
            // Requires a string url property. A missing property gives missing_url, and a null or
            // empty value gives empty_url; both are reported before the reader semaphore is taken.
            Console.Error.WriteLine("[CLI] HandleWriteEmulationUrl called");

            if (!root.TryGetProperty("url", out var urlProp))
            {
                SendError("missing_url", "URL parameter is required");
                return;
            }

            string url = urlProp.GetString() ?? "";
            if (string.IsNullOrEmpty(url))
            {
                SendError("empty_url", "URL cannot be empty");
                return;
            }

            Console.Error.WriteLine($"[CLI] Writing URL to emulated tag: {url}");

            // Waits up to V2_REMOVAL_HOLD_MS, like enter and exit. The outer finally releases the
            // semaphore on every return below.
            if (!_readerSemaphore.Wait(V2_REMOVAL_HOLD_MS))
            {
                SendError("busy", "Reader is busy");
                return;
            }

            try
            {
                // Use the persistent emulation connection if there is one — the reader
                // expects one continuous connection for the whole emulation session.
                var vas = _emulationVas;
                var usingPersistent = vas != null;
                // Without a persistent connection, a temporary one is opened here and closed in
                // the inner finally; the persistent one is never closed by this method.
                if (!usingPersistent)
                {
                    Console.Error.WriteLine("[CLI] HandleWriteEmulationUrl - no persistent connection, creating new one");
                    vas = new CSAppleVasAPI.CSAppleVas();
                    if (!vas.ConnectDirect())
                    {
                        Console.Error.WriteLine("[CLI] HandleWriteEmulationUrl - ConnectDirect failed");
                        SendError("connect_failed", "Failed to connect to reader for URL write");
                        return;
                    }
                }
                else
                {
                    Console.Error.WriteLine("[CLI] HandleWriteEmulationUrl - reusing persistent emulation connection");
                }

                try
                {
                    // Build NDEF message
                    byte[] ndefData = BuildNdefUrl(url);
                    Console.Error.WriteLine($"[CLI] NDEF data length: {ndefData.Length} bytes");
                    Console.Error.WriteLine($"[CLI] NDEF data: {BytesToHexString(ndefData)}");

                    // Write NDEF data to emulated tag buffer
                    int ndefLen = ndefData.Length;
                    int apduDataLen = ndefLen + 4;
                    // Lc and the length byte are single bytes, so tag data over 251 bytes is
                    // refused rather than sent with wrapped lengths.
                    if (apduDataLen > 255)
                    {
                        SendError("url_too_long", $"URL too long for the emulated tag: {ndefLen} bytes of tag data, at most 251");
                        return;
                    }

                    // Layout: four header bytes, the Lc byte, the three bytes 01 02 00, the tag
                    // data length, then the tag data. Lc counts everything after itself, which is
                    // why it is ndefLen plus 4.
                    List<byte> writeCmd = new List<byte>
                    {
                        0xE0, 0x00, 0x00, 0x60,
                        (byte)apduDataLen,
                        0x01, 0x02, 0x00,
                        (byte)ndefLen
                    };
                    writeCmd.AddRange(ndefData);

                    string writeCmdHex = BytesToHexString(writeCmd.ToArray());
                    Console.Error.WriteLine($"[CLI] Write command: {writeCmdHex}");

                    string response;
                    vas.SendEscapeCommand(writeCmdHex, "*", out response);
                    Console.Error.WriteLine($"[CLI] Write emulation data response: {response}");

                    // Success is any response containing "9000" once spaces are removed; a null
                    // response becomes empty and counts as failure.
                    bool writeSuccess = (response?.Replace(" ", "") ?? "").Contains("9000");

                    if (writeSuccess)
                    {
                        Console.Error.WriteLine("[CLI] HandleWriteEmulationUrl - SUCCESS");
                        SendResponse(new
                        {
                            status = "ok",
                            message = "URL written to emulated tag",
                            urlLength = url.Length,
                            ndefLength = ndefData.Length
                        });
                    }
                    else
                    {
                        Console.Error.WriteLine($"[CLI] HandleWriteEmulationUrl - write failed, response: {response}");
                        SendError("write_failed", $"Failed to write NDEF data: {response}");
                    }
                }
                finally
                {
                    // Only disconnect if we created it ourselves (fallback path)
                    if (!usingPersistent)
                    {
                        try { vas?.Disconnect(); } catch {}
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[CLI] HandleWriteEmulationUrl exception: {ex.Message}");
                SendError("exception", ex.Message);
            }
            finally
            {
                _readerSemaphore.Release();
            }
        }

        /// <summary>
        /// Build NDEF message with URI record for URL
        /// </summary>
        static byte[] BuildNdefUrl(string url)
        {
            // NDEF URI prefix abbreviations
            byte uriIdc = 0x00; // No abbreviation
            string remainingUrl = url;

            if (url.StartsWith("https://www."))
            {
                uriIdc = 0x02;
                remainingUrl = url.Substring(12);
            }
            else if (url.StartsWith("http://www."))
            {
                uriIdc = 0x01;
                remainingUrl = url.Substring(11);
            }
            else if (url.StartsWith("https://"))
            {
                uriIdc = 0x04;
                remainingUrl = url.Substring(8);
            }
            else if (url.StartsWith("http://"))
            {
                uriIdc = 0x03;
                remainingUrl = url.Substring(7);
            }

            byte[] urlBytes = System.Text.Encoding.UTF8.GetBytes(remainingUrl);
            int payloadLen = 1 + urlBytes.Length;

            // Build NDEF record (U record type)
            List<byte> ndefRecord = new List<byte>();
            ndefRecord.Add(0xD1);       // NDEF header: MB=1, ME=1, SR=1, TNF=0x01
            ndefRecord.Add(0x01);       // Type length = 1
            ndefRecord.Add((byte)payloadLen); // Payload length
            ndefRecord.Add(0x55);       // Type = 'U' (URI record)
            ndefRecord.Add(uriIdc);     // URI prefix abbreviation
            ndefRecord.AddRange(urlBytes); // URL content

            // Capability Container, then TLV: T=03 (NDEF), L=record length, ... T=FE (Terminator)
            List<byte> tlvPayload = new List<byte>();
            // The result is the four capability bytes, then 03, the record length, the record and
            // FE: 4 + 2 + 16 + 1 = 23 bytes for the example above. The payload and record lengths
            // are cast to single bytes. An overlong URL can wrap them here, but
            // HandleWriteEmulationUrl checks the array's real length and refuses anything over 251
            // bytes.
            tlvPayload.Add(0xE1);  // Capability Container magic
            tlvPayload.Add(0x10);  // Version
            tlvPayload.Add(0xF4);  // Memory size
            tlvPayload.Add(0x00);  // Read access
            tlvPayload.Add(0x03);  // NDEF TLV
            tlvPayload.Add((byte)ndefRecord.Count); // Length
            tlvPayload.AddRange(ndefRecord);
            tlvPayload.Add(0xFE);  // Terminator TLV

            return tlvPayload.ToArray();
        }

        /// <summary>
        /// Reports emulation event flags. With a persistent connection, it queries that connection
        /// without taking _readerSemaphore. If that query throws, or no connection exists, it waits
        /// up to V2_GOOGLE_WATCHDOG_MS for the semaphore and queries over a temporary connection
        /// that is closed afterwards.
        /// </summary>
        static void HandleGetEmulationStatus()
        {
            // Use persistent VAS methods directly instead of creating new connection.
            // This prevents subsequent write_emulation_url commands from hitting "no card" error
            // caused by the reader being in a new-connection state.
            var vas = _emulationVas;
            if (vas != null)
            {
                try
                {
                    string response;
                    vas.SendEscapeCommand("E0 00 00 69 00", "*", out response);
                    string r = response?.Replace(" ", "") ?? "";
                    bool bActivated = false, bRemoved = false, bReadAll = false, bRead = false, bWritten = false, bDetected = false;
                    // A reply is parsed only if it begins with E1 00 00 00 01 and has at least six
                    // bytes; the sixth byte holds the flags. Example: a status byte of 0x24 sets
                    // activated and read, so dataTransferred is true. Any other reply still
                    // returns status ok with every flag false.
                    if (r.StartsWith("E100000001") && r.Length >= 12)
                    {
                        byte sb = Convert.ToByte(r.Substring(10, 2), 16);
                        bActivated = (sb & 0x20) != 0;
                        bRemoved   = (sb & 0x10) != 0;
                        bReadAll   = (sb & 0x08) != 0;
                        bRead      = (sb & 0x04) != 0;
                        bWritten   = (sb & 0x02) != 0;
                        bDetected  = (sb & 0x01) != 0;
                        // Only log when meaningful — avoids log spam on frequent polls
                        if (bRead || bReadAll || bActivated || bDetected)
                            Console.Error.WriteLine($"[CLI] Emulation status (fast): activated={bActivated}, removed={bRemoved}, readAll={bReadAll}, read={bRead}, written={bWritten}, detected={bDetected}");
                    }
                    // emulationMode echoes _isEmulationMode and does not depend on the parsed
                    // flags.
                    SendResponse(new {
                        status = "ok",
                        emulationMode = _isEmulationMode,
                        activated = bActivated, removed = bRemoved,
                        readAll = bReadAll, read = bRead, written = bWritten, detected = bDetected,
                        dataTransferred = bRead || bReadAll
                    });
                    return;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[CLI] HandleGetEmulationStatus fast-path exception: {ex.Message}");
                    // Fall through to connection-creating path as last resort
                }
            }

            // Fallback: create a temporary connection if no persistent one exists
            if (!_readerSemaphore.Wait(V2_GOOGLE_WATCHDOG_MS))
            {
                SendError("busy", "Reader is busy");
                return;
            }

            try
            {
                Console.Error.WriteLine("[CLI] HandleGetEmulationStatus - no persistent connection, creating temporary one");
                vas = new CSAppleVasAPI.CSAppleVas();
                if (!vas.ConnectDirect())
                {
                    SendError("connect_failed", "Failed to connect to reader");
                    return;
                }
                try
                {
                    string response;
                    vas.SendEscapeCommand("E0 00 00 69 00", "*", out response);
                    string r = response?.Replace(" ", "") ?? "";
                    bool bActivated = false, bRemoved = false, bReadAll = false, bRead = false, bWritten = false, bDetected = false;
                    // Same parsing as the fast path, except that this path logs every parsed
                    // status.
                    if (r.StartsWith("E100000001") && r.Length >= 12)
                    {
                        byte sb = Convert.ToByte(r.Substring(10, 2), 16);
                        bActivated = (sb & 0x20) != 0;
                        bRemoved   = (sb & 0x10) != 0;
                        bReadAll   = (sb & 0x08) != 0;
                        bRead      = (sb & 0x04) != 0;
                        bWritten   = (sb & 0x02) != 0;
                        bDetected  = (sb & 0x01) != 0;
                        Console.Error.WriteLine($"[CLI] Emulation status: activated={bActivated}, removed={bRemoved}, readAll={bReadAll}, read={bRead}, written={bWritten}, detected={bDetected}");
                    }
                    SendResponse(new {
                        status = "ok",
                        emulationMode = _isEmulationMode,
                        activated = bActivated, removed = bRemoved,
                        readAll = bReadAll, read = bRead, written = bWritten, detected = bDetected,
                        dataTransferred = bRead || bReadAll
                    });
                }
                finally
                {
                    // The temporary connection is closed even if sending the reply throws; the
                    // outer finally then releases the semaphore.
                    vas.Disconnect();
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[CLI] HandleGetEmulationStatus exception: {ex.Message}");
                SendError("exception", ex.Message);
            }
            finally
            {
                _readerSemaphore.Release();
            }
        }

        /// <summary>
        /// Handle heartbeat - returns process uptime and health information.
        /// Also estimates GC heap accumulation so the parent (CashInBridge) can preemptively
        /// restart this CLI before the .NET process crashes.
        /// </summary>
        static void HandleHeartbeat()
        {
            _heartbeatCount++;
            double uptimeHours = (DateTime.Now - _processStartTime).TotalHours;
            // GetTotalMemory(false) does not force a collection, so this is the current managed
            // heap estimate and may include garbage not yet collected.
            double approxMemoryMB = System.GC.GetTotalMemory(false) / (1024.0 * 1024.0);
            // Restart criteria: minimum uptime reached AND (memory growth OR GOOGLE_V2 circuit breaker stuck)
            bool uptimeReached = uptimeHours >= SELF_RESTART_MIN_UPTIME_HOURS;
            bool memoryRestart = approxMemoryMB >= SELF_RESTART_MEMORY_MB_THRESHOLD;
            bool gbStuckRestart = _consecutiveGoogleTimeouts >= MAX_GOOGLE_TIMEOUTS_BEFORE_SKIP;
            // Example: with the minimum uptime reached, memory over the threshold and the timeout
            // count at its limit, restartReason is "memory_and_circuit_breaker". Below the minimum
            // uptime, needsRestart is false and restartReason stays null whatever the memory.
            bool needsRestart = uptimeReached && (memoryRestart || gbStuckRestart);
            SendResponse(new {
                status = "ok",
                uptimeSeconds = (int)(DateTime.Now - _processStartTime).TotalSeconds,
                uptimeHours = Math.Round(uptimeHours, 2),
                approxMemoryMB = Math.Round(approxMemoryMB, 2),
                logLines = _logLineCount,
                reducedLogging = _reducedLogging,
                needsRestart = needsRestart,
                restartReason = needsRestart
                    ? (memoryRestart && gbStuckRestart ? "memory_and_circuit_breaker"
                       : memoryRestart ? "memory_bloat"
                       : "circuit_breaker_stuck")
                    : null,
                isReadingPass = _isReadingPass,
                googleCircuitBreakerActive = gbStuckRestart,
                googleConsecutiveTimeouts = _consecutiveGoogleTimeouts,
                ltpkNvmWrites = _ltpkNvmWrites,
                ltpkNvmSkips = _ltpkNvmSkips,
                ltpkNvmRewrites = _ltpkRewrite.Written,
                itemParkedV2 = ItemParkedV2,
                legacyTiming = _legacyTiming,
                // Liveness stamp for the parent's watchdog
                timestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
            // Periodic GC every 10 heartbeats OR when restart is needed
            if (_heartbeatCount % 10 == 0 || needsRestart)
            {
                // Collection runs after the reply is written, so it does not delay the heartbeat.
                // It happens on every tenth heartbeat (10, 20, ...) or whenever a restart is
                // flagged. The after figure is measured with a forced full collection.
                double memBeforeMB = approxMemoryMB;
                GC.Collect(2, GCCollectionMode.Optimized, blocking: true);
                GC.WaitForPendingFinalizers();
                double memAfterMB = GC.GetTotalMemory(forceFullCollection: true) / (1024.0 * 1024.0);
                Console.Error.WriteLine($"[CLI] Heartbeat GC: {memBeforeMB:F1}MB -> {memAfterMB:F1}MB (uptime={uptimeHours:F1}h, restart={needsRestart}, gbActive={gbStuckRestart}, gbTimeouts={_consecutiveGoogleTimeouts})");
            }
        }

        /// <summary>
        /// Log debug messages with noise reduction.
        /// Once the log line limit is reached, debug lines are suppressed
        /// and only critical infrastructure messages are forwarded to stderr.
        /// This prevents the .NET stderr pipe buffer from filling up and causing process hangs.
        /// </summary>
        static void LogDebug(string message)
        {
            // Each call counts one line. The switch to reduced mode happens once, when the count
            // equals MAX_LOG_LINES_BEFORE_REDUCE, and the message that reaches the limit is itself
            // then subject to the filter below.
            _logLineCount++;
            if (_logLineCount == MAX_LOG_LINES_BEFORE_REDUCE && !_reducedLogging)
            {
                _reducedLogging = true;
                Console.Error.WriteLine($"[CLI] Log line limit ({MAX_LOG_LINES_BEFORE_REDUCE}) reached — switching to reduced logging");
            }
            if (!_reducedLogging)
            {
                Console.Error.WriteLine(message);
                return;
            }
            // In reduced mode: only forward error/warning/critical messages
            if (message.Contains("ERROR") || message.Contains("WARNING") || message.Contains("EXCEPTION")
                || message.Contains("restart") || message.Contains("recreat") || message.Contains("Heartbeat")
                || message.Contains("Successful read"))
            {
                // Matching is ordinal and case-sensitive, so "[CLI] DoFeedbackSuccess started" is
                // dropped in reduced mode while any line containing "EXCEPTION" still passes.
                // Messages written to Console.Error directly bypass this filter entirely.
                Console.Error.WriteLine(message);
            }
        }
    }
}
