using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CalraTro
{
    partial class Program
    {
        /// <summary>
        /// Handle feedback error request - uses a SEPARATE VAS instance to avoid blocking GetWirelessTagDetect_Google.
        /// Plays: blue LED for ~500ms + long beep.
        /// Supports cancellation: if _feedbackCounter changes, this operation aborts immediately.
        /// Retries connection up to 3 times (100ms between attempts) to handle VAS contention.
        /// </summary>
        static void DoFeedbackError(int myFeedbackId)
        {
            Console.Error.WriteLine($"[CLI] DoFeedbackError started, myId={myFeedbackId}, currentCounter={_feedbackCounter}");

            // The counter is checked before and after capturing the token. A cancel landing
            // between the two checks is still caught, because HandleCancelFeedback bumps the
            // counter under the same lock.
            if (_feedbackCounter != myFeedbackId)
            {
                Console.Error.WriteLine($"[CLI] DoFeedbackError CANCELLED early - myId={myFeedbackId} != counter={_feedbackCounter}");
                return;
            }

            CancellationToken cancelToken;
            lock (_feedbackLock)
            {
                cancelToken = _feedbackCts?.Token ?? CancellationToken.None;
            }

            if (_feedbackCounter != myFeedbackId)
            {
                Console.Error.WriteLine($"[CLI] DoFeedbackError CANCELLED - myId={myFeedbackId} != counter={_feedbackCounter}");
                return;
            }

            bool connected = false;
            int retries = 0;
            // At most 3 attempts, about 300 ms of sleeps in total. Each failure drops _feedbackVas
            // so the next GetFeedbackVas call builds a fresh instance.
            while (!connected && retries < 3)
            {
                try
                {
                    Console.Error.WriteLine($"[CLI] DoFeedbackError connecting to reader (attempt {retries + 1})...");
                    connected = GetFeedbackVas().ConnectDirect();
                    if (connected)
                    {
                        Console.Error.WriteLine("[CLI] DoFeedbackError connected");
                        break;
                    }
                    else
                    {
                        Console.Error.WriteLine("[CLI] DoFeedbackError connect failed");
                        try { _feedbackVas?.Disconnect(); } catch { }
                        _feedbackVas = null;
                        Thread.Sleep(100);
                        retries++;
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[CLI] DoFeedbackError connect exception: {ex.Message}");
                    try { _feedbackVas?.Disconnect(); } catch { }
                    _feedbackVas = null;
                    Thread.Sleep(100);
                    retries++;
                }
            }

            string escapeResponse;
            try
            {
                if (connected)
                {
                    Console.Error.WriteLine("[CLI] DoFeedbackError connected, sending BLUE LED + long beep");
                    GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 01", "*", out escapeResponse);
                    GetFeedbackVas().SendEscapeCommand("E0 00 00 28 01 64", "*", out escapeResponse);
                    // In legacy mode this spins until cancelled, so without a cancel_feedback or
                    // counter change the thread never returns.
                    if (_legacyTiming)
                    {
                        // Parity: v1's feedback threads never blocked on a fixed budget;
                        // they yielded continuously until cancel_feedback.
                        while (!cancelToken.IsCancellationRequested && myFeedbackId == _feedbackCounter)
                            Thread.Yield();
                    }
                    else
                    {
                        // Hold ~500ms (10 polls)
                        for (int i = 0; i < 10 && !cancelToken.IsCancellationRequested && myFeedbackId == _feedbackCounter; i++)
                            Thread.Sleep(50);
                    }
                }
                else
                {
                    Console.Error.WriteLine("[CLI] DoFeedbackError FAILED to connect to reader");
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[CLI] DoFeedbackError EXCEPTION: {ex.Message}");
            }
            finally
            {
                // LED-off is sent in finally so the LED is not left on after a cancel or an
                // exception mid-sequence.
                try
                {
                    if (connected)
                    {
                        GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 00", "*", out escapeResponse);
                        GetFeedbackVas().Disconnect();
                    }
                }
                catch
                {
                    // If the normal LED-off fails, a fresh connection is tried once so the LED
                    // still goes dark. All errors are swallowed because this runs inside finally.
                    try
                    {
                        try { _feedbackVas?.Disconnect(); } catch { }
                        _feedbackVas = null;
                        var emergencyConnected = GetFeedbackVas().ConnectDirect();
                        if (emergencyConnected)
                        {
                            GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 00", "*", out escapeResponse);
                            GetFeedbackVas().Disconnect();
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Handle feedback warning request - registers a pending warning, then tries to play it
        /// under the reader semaphore on a fire-and-forget task.  When the reader is busy the
        /// pending feedback is left for the next read_pass.
        /// </summary>
        static void HandleFeedbackWarning()
        {
            Console.Error.WriteLine($"[CLI] HandleFeedbackWarning called, isReadingPass={_isReadingPass}");

            // The pending type is recorded before trying to play, so a busy reader only defers the
            // warning and does not lose it.
            lock (_pendingFeedbackLock)
            {
                _pendingFeedbackType = "warning";
            }

            // Fire-and-forget: don't block the main command loop.
            Task.Run(() =>
            {
                // The wait is bounded so the task gives up rather than piling up behind a long
                // read.
                if (!_readerSemaphore.Wait(V2_SUCCESS_DRAIN_MS))
                {
                    // A live read_pass holds the reader right now: VAS is
                    // mid-transaction, so a feedback command would interleave
                    // and deadlock.  The pending flag stays set for the next read_pass.
                    Console.Error.WriteLine("[CLI] HandleFeedbackWarning: reader busy, will play deferred at next read_pass");
                    return;
                }
                try
                {
                    // Check freshly under the lock.
                    if (StaleReadHoldsReaderV2())
                    {
                        // Defer like the reader-busy branch above instead of waiting.
                        Console.Error.WriteLine($"[CLI] HandleFeedbackWarning: previous read task still using the reader, will play deferred at next read_pass");
                        return;
                    }
                    Console.Error.WriteLine("[CLI] HandleFeedbackWarning: playing immediately under semaphore");
                    PlayPendingFeedbackSynchronous();
                }
                finally
                {
                    // Released only on paths that acquired it. The early return above the try
                    // skips this finally.
                    _readerSemaphore.Release();
                }
            });
        }

        /// <summary>
        /// Handle actual warning feedback - plays immediately (operation already failed).
        /// Sets the warning LED + short beep and holds ~200ms.
        /// Cancellable: aborts immediately if counter changes.
        /// Retries connection up to 3 times (100ms between attempts) to handle VAS contention.
        /// </summary>
        static void DoFeedbackWarning(int myFeedbackId)
        {
            Console.Error.WriteLine($"[CLI] DoFeedbackWarning started, myId={myFeedbackId}, currentCounter={_feedbackCounter}");

            if (_feedbackCounter != myFeedbackId)
            {
                Console.Error.WriteLine($"[CLI] DoFeedbackWarning CANCELLED early - myId={myFeedbackId} != counter={_feedbackCounter}");
                return;
            }

            CancellationToken cancelToken;
            lock (_feedbackLock)
            {
                cancelToken = _feedbackCts?.Token ?? CancellationToken.None;
            }

            if (_feedbackCounter != myFeedbackId)
            {
                Console.Error.WriteLine($"[CLI] DoFeedbackWarning CANCELLED - myId={myFeedbackId} != counter={_feedbackCounter}");
                return;
            }

            bool connected = false;
            int retries = 0;
            const int maxRetries = 3;
            while (!connected && retries < maxRetries)
            {
                try
                {
                    Console.Error.WriteLine($"[CLI] DoFeedbackWarning connecting to reader (attempt {retries + 1})...");
                    connected = GetFeedbackVas().ConnectDirect();
                    if (connected)
                    {
                        Console.Error.WriteLine("[CLI] DoFeedbackWarning connected");
                        break;
                    }
                    else
                    {
                        Console.Error.WriteLine("[CLI] DoFeedbackWarning connect failed");
                        try { _feedbackVas?.Disconnect(); } catch { }
                        _feedbackVas = null;
                        Thread.Sleep(100);
                        retries++;
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[CLI] DoFeedbackWarning connect exception: {ex.Message}");
                    try { _feedbackVas?.Disconnect(); } catch { }
                    _feedbackVas = null;
                    Thread.Sleep(100);
                    retries++;
                }
            }

            string escapeResponse;
            try
            {
                if (connected)
                {
                    GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 03", "*", out escapeResponse);
                    GetFeedbackVas().SendEscapeCommand("E0 00 00 28 01 0F", "*", out escapeResponse);
                    if (_legacyTiming)
                    {
                        // Parity: v1's failed-tap feedback was cooperatively
                        // interruptible for as long as cancel didn't land.
                        while (!cancelToken.IsCancellationRequested && myFeedbackId == _feedbackCounter)
                            Thread.Yield();
                    }
                    else
                    {
                        // Hold ~200ms (4 polls × 50ms)
                        for (int i = 0; i < 4 && !cancelToken.IsCancellationRequested && myFeedbackId == _feedbackCounter; i++)
                            Thread.Sleep(50);
                    }
                }
                else
                {
                    Console.Error.WriteLine($"[CLI] DoFeedbackWarning FAILED to connect to reader after {maxRetries} attempts");
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[CLI] DoFeedbackWarning EXCEPTION: {ex.Message}");
            }
            finally
            {
                try
                {
                    if (connected)
                    {
                        GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 00", "*", out escapeResponse);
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
                            GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 00", "*", out escapeResponse);
                            GetFeedbackVas().Disconnect();
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Handle cancel feedback request - increments counter to abort all feedback sequences.
        /// Also clears pending feedback state to prevent stale feedback from playing.
        /// Does NOT send LED off — the feedback threads are cancelled and do their own
        /// cleanup using their own connections (GetFeedbackVas()).
        /// </summary>
        static void HandleCancelFeedback()
        {
            int newCounter;
            // Cancelling the token and bumping the counter under _feedbackLock lets running
            // feedback see either signal, matching the capture order in the Do methods.
            lock (_feedbackLock)
            {
                _feedbackCts?.Cancel();
                newCounter = ++_feedbackCounter;
            }

            // Clearing the pending type keeps a deferred warning from playing at the next
            // read_pass after cancel.
            lock (_pendingFeedbackLock)
            {
                if (_pendingFeedbackType != null)
                {
                    Console.Error.WriteLine($"[CLI] HandleCancelFeedback clearing pending feedback: {_pendingFeedbackType}");
                    _pendingFeedbackType = null;
                }
            }

            Console.Error.WriteLine($"[CLI] HandleCancelFeedback called, new counter={newCounter}");
        }

        /// <summary>
        /// Handle reset led request - turns LED off IMMEDIATELY without serialization.
        /// Used on page disposal (pop) to ensure LED goes dark instantly.
        /// Cancels any in-flight feedback and sends LED-off directly.
        /// </summary>
        static void HandleResetLed()
        {
            // The counter bump stops any feedback loop before LED-off is sent. This runs without
            // the reader semaphore, so it can overlap an in-flight feedback connection.
            lock (_feedbackLock)
            {
                ResetFeedbackCts();
                _feedbackCounter++;
            }

            try
            {
                if (GetFeedbackVas().ConnectDirect())
                {
                    Console.Error.WriteLine("[CLI] HandleResetLed turning LED off");
                    GetFeedbackVas().SendEscapeCommand("E0 00 00 29 01 00", "*", out var _);
                    GetFeedbackVas().Disconnect();
                }
                else
                {
                    Console.Error.WriteLine("[CLI] HandleResetLed could not connect - skipping");
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[CLI] HandleResetLed EXCEPTION: {ex.Message}");
            }
        }

        /// <summary>
        /// Safe reset_led: drops the feedback VAS connection FIRST, then sends LED-off on a fresh connection.
        /// </summary>
        static void SafeResetLed()
        {
            _safeResetLedCallCount++;
            // Rate-limit reset_led calls: each one forces a Disconnect + ConnectDirect
            // cycle on the reader.
            //   - When healthy (_feedbackCounter == 0): 1-in-10 calls pass through.
            //   - Once feedback has been cancelled or reset (_feedbackCounter > 0):
            //     every call passes through.
            if (_feedbackCounter == 0 && (_safeResetLedCallCount % 10) != 0)
            {
                return; // rate-limited: 1-in-10 healthy calls pass through
            }

            try
            {
                // The old connection is dropped first so LED-off goes out on a new one rather than
                // a possibly stuck one.
                try { _feedbackVas?.Disconnect(); } catch { }
                _feedbackVas = null;

                var vas = GetFeedbackVas();
                if (vas.ConnectDirect())
                {
                    vas.SendEscapeCommand("E0 00 00 29 01 00", "*", out var _);
                    vas.Disconnect();
                }
            }
            catch { }
        }

        static void SendResponse(object data)
        {
            // A null naming policy keeps the anonymous-type property names exactly as written,
            // which is the casing the parent expects.
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = null,
            };
            var json = JsonSerializer.Serialize(data, options);
            // The lock keeps one JSON object per line when several threads answer at once. The
            // flush sends each line to the parent immediately.
            lock (_stdoutLock)
            {
                _stdout?.WriteLine(json);
                _stdout?.Flush();
            }
        }

        static void SendError(string code, string message)
        {
            SendResponse(new
            {
                type = "error",
                code = code,
                message = message
            });
        }

        static byte[] HexStringToBytes(string hex)
        {
            // Spaces and dashes are removed first. An odd remaining length drops the last digit,
            // and non-hex text throws.
            hex = hex.Replace(" ", "").Replace("-", "");
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        static string BytesToHexString(byte[] bytes)
        {
            // Produces uppercase hex with no separators, the same form the escape commands are
            // given in.
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// Enter tag emulation mode. Uses a DEDICATED VAS instance so the emulation
        /// persists after this command completes. The instance is kept alive in
        /// _emulationVas for subsequent write_emulation_url calls.
        /// </summary>
        static void HandleEnterEmulation(JsonElement root)
        {
            Console.Error.WriteLine("[CLI] HandleEnterEmulation called");

            // Every reader-touching handler takes _readerSemaphore with a bounded wait. On timeout
            // it answers "busy" and does not queue behind a live read.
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
                    try { _emulationVas.Disconnect(); } catch { }
                    _emulationVas = null;
                }

                // Create a DEDICATED VAS instance (not the shared svas)
                vas = new CSAppleVasAPI.CSAppleVas();
                Console.Error.WriteLine("[CLI] HandleEnterEmulation - created dedicated VAS instance");

                // Direct connect
                if (!vas.ConnectDirect())
                {
                    Console.Error.WriteLine("[CLI] HandleEnterEmulation - ConnectDirect failed");
                    SendError("connect_failed", "Failed to connect to reader");
                    return;
                }
                Console.Error.WriteLine("[CLI] HandleEnterEmulation - connected");

                // Safety: force exit emulation mode first (mode 00) so the reader
                // starts from a clean state.
                string response;
                vas.SendEscapeCommand("E0 00 00 40 03 00 00 00", "*", out response);
                Console.Error.WriteLine($"[CLI] HandleEnterEmulation - safety exit response: {response}");
                // Gives the reader time to leave emulation before the reconnect.
                Thread.Sleep(100);

                // Disconnect and reconnect cleanly before entering emulation
                vas.Disconnect();
                if (!vas.ConnectDirect())
                {
                    Console.Error.WriteLine("[CLI] HandleEnterEmulation - reconnect after safety exit failed");
                    SendError("connect_failed", "Failed to reconnect after mode reset");
                    return;
                }

                // Enter emulation mode (mode 02)
                Console.Error.WriteLine("[CLI] HandleEnterEmulation - sending emulation command");
                vas.SendEscapeCommand("E0 00 00 40 03 02 00 00", "*", out response);
                Console.Error.WriteLine($"[CLI] Enter emulation response: '{response}'");

                // Success: response starts with E1 00 00 00
                var cleanResponse = response?.Replace(" ", "") ?? "";
                // Only on success does ownership move to _emulationVas. Nulling the local keeps
                // the catch from disconnecting the kept connection.
                if (cleanResponse.StartsWith("E1000000"))
                {
                    _isEmulationMode = true;
                    _emulationVas = vas;
                    vas = null; // Prevent finally from disconnecting
                    Console.Error.WriteLine("[CLI] HandleEnterEmulation - SUCCESS, connection kept alive for write");
                    SendResponse(new { type = "ok", message = "Entered NFC tag emulation mode" });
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
                // On exception the local still holds the connection only if ownership was not
                // transferred, so this never closes the kept emulation instance.
                try { vas?.Disconnect(); } catch { }
                SendError("exception", ex.Message);
            }
            finally
            {
                _readerSemaphore.Release();
            }
        }

        /// <summary>
        /// Exit tag emulation mode. Uses the PERSISTENT emulation VAS instance
        /// if available, otherwise creates a temporary one.
        /// </summary>
        static void HandleExitEmulation()
        {
            Console.Error.WriteLine("[CLI] HandleExitEmulation called");

            // Reset the polling check timestamp
            _pollingCheckUtc = DateTime.MinValue;

            // Hold the reader semaphore from BEFORE capturing the VAS instance
            // through the teardown, so a concurrent write_url waits for the whole
            // teardown and then falls into its fresh-connection branch.
            if (!_readerSemaphore.Wait(V2_REMOVAL_HOLD_MS))
            {
                SendError("busy", "Reader is busy");
                return;
            }

            // Whatever instance is captured here, the field is cleared at once so no other command
            // reuses a connection this teardown is about to close.
            var vas = _emulationVas ?? new CSAppleVasAPI.CSAppleVas();
            bool usingPersistent = _emulationVas != null;
            _emulationVas = null; // Clear singleton

            try
            {
                // If using a fresh instance (e.g., after app restart), we need to connect first
                if (!usingPersistent && !vas.ConnectDirect())
                {
                    Console.Error.WriteLine("[CLI] HandleExitEmulation - ConnectDirect failed, trying anyway");
                    _isEmulationMode = false;
                    SendResponse(new { type = "ok", message = "Exited emulation mode (connect failed)" });
                    return;
                }

                Console.Error.WriteLine($"[CLI] HandleExitEmulation - using {(usingPersistent ? "persistent" : "new")} connection");

                try
                {
                    // Disable polling FIRST to prevent the reader from detecting our own
                    // emulated tag
                    string response;
                    vas.SendEscapeCommand("E0 00 00 23 01 00", "*", out response);
                    Console.Error.WriteLine($"[CLI] Auto polling OFF: {response}");

                    vas.SendEscapeCommand("E0 00 00 40 03 00 00 00", "*", out response);
                    Console.Error.WriteLine($"[CLI] Exit emulation (mode=00): {response}");

                    // Turn the antenna off to drop the RF field, then reconnect and
                    // turn it back on.
                    vas.SendEscapeCommand("E0 00 00 25 01 00", "*", out response);
                    Console.Error.WriteLine($"[CLI] Antenna OFF: {response}");

                    // Let the RF field drop and the mode change complete.
                    Thread.Sleep(300);

                    vas.Disconnect();

                    if (vas.ConnectDirect())
                    {
                        vas.SendEscapeCommand("E0 00 00 25 01 01", "*", out response);
                        Console.Error.WriteLine($"[CLI] Antenna ON: {response}");

                        // Restore polling
                        vas.SendEscapeCommand("E0 00 00 23 01 01", "*", out response);
                        Console.Error.WriteLine($"[CLI] Auto polling ON: {response}");
                    }
                    else
                    {
                        // Non-fatal
                        Console.Error.WriteLine("[CLI] HandleExitEmulation - reconnect for antenna ON failed (non-fatal)");
                    }

                    _isEmulationMode = false;
                    // Clears the VAS objects so later reads start from fresh connections after the
                    // mode change.
                    ForceVasRecreation("both", 3000);
                    Console.Error.WriteLine("[CLI] HandleExitEmulation - VAS objects cleared for fresh state");

                    SendResponse(new { type = "ok", message = "Exited emulation mode" });
                }
                finally
                {
                    // The persistent instance is never handed back, so it is always disconnected
                    // here, whether the teardown succeeded or not.
                    try { vas.Disconnect(); } catch { }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[CLI] HandleExitEmulation exception: {ex.Message}");
                _isEmulationMode = false;
                // The exception path resets the same state as success, so a failed teardown never
                // leaves _isEmulationMode set.
                ForceVasRecreation("both", 3000);
                SendError("exception", ex.Message);
            }
            finally
            {
                _readerSemaphore.Release();
            }
        }

        /// <summary>
        /// Write URL to emulated tag NDEF area.
        /// Uses persistent emulation VAS instance when available.
        /// </summary>
        static void HandleWriteEmulationUrl(JsonElement root)
        {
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

            // Hold until write completes
            if (!_readerSemaphore.Wait(V2_REMOVAL_HOLD_MS))
            {
                SendError("busy", "Reader is busy");
                return;
            }
            try
            {
                // Use persistent emulation VAS instance, or create a new one
                var vas = _emulationVas;
                // A persistent instance belongs to the emulation session and must stay open. Only
                // a temporary one is disconnected in the finally below.
                bool usingPersistent = vas != null;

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
                    // Build tag data: capability container + NDEF TLV
                    var ndefMessage = BuildNdefUrl(url);
                    Console.Error.WriteLine($"[CLI] NDEF data length: {ndefMessage.Length} bytes");
                    Console.Error.WriteLine($"[CLI] NDEF data: {BytesToHexString(ndefMessage)}");

                    // Build APDU: E0 00 00 60 {Lc} 01 02 00 {len} {data}
                    int dataLen = ndefMessage.Length;
                    // Lc counts the four header bytes that follow it (Type, ByteType, Option,
                    // length) plus the data. Both Lc and the length byte are single bytes, so tag
                    // data over 251 bytes is refused rather than sent with wrapped lengths.
                    if (dataLen + 4 > 255)
                    {
                        SendError("url_too_long", $"URL too long for the emulated tag: {dataLen} bytes of tag data, at most 251");
                        return;
                    }
                    byte lc = (byte)(dataLen + 4);
                    var cmdBytes = new List<byte>
                    {
                        0xE0, 0x00, 0x00, 0x60, lc,
                        0x01,  // Type
                        0x02,  // ByteType
                        0x00,  // Option
                        (byte)dataLen
                    };
                    cmdBytes.AddRange(ndefMessage);

                    string command = BytesToHexString(cmdBytes.ToArray());
                    Console.Error.WriteLine($"[CLI] Write command: {command}");

                    string response;
                    vas.SendEscapeCommand(command, "*", out response);
                    Console.Error.WriteLine($"[CLI] Write emulation data response: {response}");

                    var cleanResponse = response?.Replace(" ", "") ?? "";
                    // Success is any response containing "9000", not only one ending with it.
                    if (cleanResponse.Contains("9000"))
                    {
                        Console.Error.WriteLine($"[CLI] HandleWriteEmulationUrl - SUCCESS");
                        SendResponse(new { type = "ok", message = "URL written to emulated tag", urlLength = url.Length, ndefLength = ndefMessage.Length });
                    }
                    else
                    {
                        Console.Error.WriteLine($"[CLI] HandleWriteEmulationUrl - write failed, response: {response}");
                        SendError("write_failed", $"Failed to write NDEF data: {response}");
                    }
                }
                finally
                {
                    // Only disconnect if we created a temporary instance
                    if (!usingPersistent)
                    {
                        try { vas?.Disconnect(); } catch { }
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
        /// Build the tag data for a URL: capability container, then an NDEF TLV holding a
        /// single URI record (MB/ME/SR, type "U"), then the terminator TLV.
        /// </summary>
        static byte[] BuildNdefUrl(string url)
        {
            byte prefixCode = 0x00;
            string uri = url;
            if (url.StartsWith("https://www.")) { prefixCode = 0x02; uri = url.Substring(12); }
            else if (url.StartsWith("http://www.")) { prefixCode = 0x01; uri = url.Substring(11); }
            else if (url.StartsWith("https://")) { prefixCode = 0x04; uri = url.Substring(8); }
            else if (url.StartsWith("http://")) { prefixCode = 0x03; uri = url.Substring(7); }

            byte[] uriBytes = Encoding.UTF8.GetBytes(uri);
            // The payload is the prefix byte plus the UTF-8 bytes. The short-record format keeps
            // this length in one byte, so payloads over 255 bytes wrap when cast.
            int recordPayloadLength = 1 + uriBytes.Length;
            var ndef = new List<byte>();
            ndef.Add(0xD1); // MB=1, ME=1, SR=1, TNF=1 (Well-Known)
            ndef.Add(0x01); // Type length = 1
            ndef.Add((byte)recordPayloadLength); // Payload length
            ndef.Add(0x55); // Type = "U" (URI)
            ndef.Add(prefixCode);
            ndef.AddRange(uriBytes);

            var tagData = new List<byte>
            {
                0xE1, 0x10, 0xF4, 0x00, // Capability container
                0x03,                   // NDEF Message TLV tag
                (byte)ndef.Count        // NDEF length
            };
            tagData.AddRange(ndef);
            // The terminator TLV closes the tag area after the single NDEF TLV.
            tagData.Add(0xFE); // Terminator

            return tagData.ToArray();
        }

        /// <summary>
        /// Get emulation status. NEVER disconnects the persistent VAS instance.
        /// Returns activated, removed, readAll, read, written and detected flags.
        /// </summary>
        static void HandleGetEmulationStatus()
        {
            // Fast path: our own dedicated VAS instance is already connected while
            // emulating, so querying it does NOT touch the shared svas USB path and
            // needs no reader semaphore.
            var fastVas = _emulationVas;
            // The instance is copied to a local so a concurrent exit that clears _emulationVas
            // cannot null it between the check and the query.
            if (fastVas != null)
            {
                try
                {
                    string resp;
                    fastVas.SendEscapeCommand("E0 00 00 69 00", "*", out resp);

                    var clean = resp?.Replace(" ", "") ?? "";
                    bool hasActivated = false, hasDeactivated = false, hasReadAll = false;
                    bool hasRead = false, hasWritten = false, hasDetected = false;

                    // Status is read only when the response starts with the ten-character header
                    // and has at least twelve hex characters. Characters 10–11 are the flag byte.
                    // Any other shape reports every flag false rather than failing.
                    if (clean.StartsWith("E100000001") && clean.Length >= 12)
                    {
                        int statusByte = Convert.ToByte(clean.Substring(10, 2), 16);
                        hasActivated    = (statusByte & 0x20) != 0;
                        hasDeactivated  = (statusByte & 0x10) != 0;
                        hasReadAll      = (statusByte & 0x08) != 0;
                        hasRead         = (statusByte & 0x04) != 0;
                        hasWritten      = (statusByte & 0x02) != 0;
                        hasDetected     = (statusByte & 0x01) != 0;

                        if (hasRead || hasReadAll || hasActivated || hasDetected)
                        {
                            Console.Error.WriteLine($"[CLI] Emulation status (fast): activated={hasActivated}, removed={hasDeactivated}, readAll={hasReadAll}, read={hasRead}, written={hasWritten}, detected={hasDetected}");
                        }
                    }

                    SendResponse(new {
                        type = "ok",
                        isActive = _isEmulationMode,
                        activated = hasActivated,
                        removed = hasDeactivated,
                        readAll = hasReadAll,
                        read = hasRead,
                        written = hasWritten,
                        detected = hasDetected,
                        anyRead = hasRead || hasReadAll
                    });
                    return;
                }
                catch (Exception ex)
                {
                    // A failed fast query falls through to a temporary connection under the
                    // semaphore, so the caller still gets a status.
                    Console.Error.WriteLine($"[CLI] HandleGetEmulationStatus fast-path exception: {ex.Message}");
                    // fall through to the shared-path branch below
                }
            }

            // Hold the lock across the shared-vas branch (no dedicated instance)
            if (!_readerSemaphore.Wait(V2_GOOGLE_WATCHDOG_MS))
            {
                SendError("busy", "Reader is busy");
                return;
            }
            try
            {
                // Fallback: create a temporary VAS instance (e.g., after app restart)
                Console.Error.WriteLine("[CLI] HandleGetEmulationStatus - no persistent connection, creating temporary one");
                var vas = new CSAppleVasAPI.CSAppleVas();
                if (!vas.ConnectDirect())
                {
                    SendError("connect_failed", "Failed to connect to reader");
                    return;
                }

                try
                {
                    string response;
                    vas.SendEscapeCommand("E0 00 00 69 00", "*", out response);

                    var cleanResponse = response?.Replace(" ", "") ?? "";
                    bool hasActivated = false, hasDeactivated = false, hasReadAll = false;
                    bool hasRead = false, hasWritten = false, hasDetected = false;

                    if (cleanResponse.StartsWith("E100000001") && cleanResponse.Length >= 12)
                    {
                        int statusByte = Convert.ToByte(cleanResponse.Substring(10, 2), 16);
                        hasActivated    = (statusByte & 0x20) != 0;
                        hasDeactivated  = (statusByte & 0x10) != 0;
                        hasReadAll      = (statusByte & 0x08) != 0;
                        hasRead         = (statusByte & 0x04) != 0;
                        hasWritten      = (statusByte & 0x02) != 0;
                        hasDetected     = (statusByte & 0x01) != 0;

                        Console.Error.WriteLine($"[CLI] Emulation status: activated={hasActivated}, removed={hasDeactivated}, readAll={hasReadAll}, read={hasRead}, written={hasWritten}, detected={hasDetected}");
                    }

                    SendResponse(new {
                        type = "ok",
                        isActive = _isEmulationMode,
                        activated = hasActivated,
                        removed = hasDeactivated,
                        readAll = hasReadAll,
                        read = hasRead,
                        written = hasWritten,
                        detected = hasDetected,
                        anyRead = hasRead || hasReadAll
                    });
                }
                finally
                {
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
        /// Report uptime and memory health.  When the heuristics trip, shouldRestart is set so
        /// the parent can respawn a fresh subprocess cleanly.
        /// </summary>
        static void HandleHeartbeat()
        {
            // Every 10th heartbeat, and always when a restart is signalled, explicitly
            // collect gen2 + wait for finalizers so the logged memory reflects real
            // surviving-memory state.
            _heartbeatCount++;

            // Uses local time. A clock change shifts the reported uptime.
            double uptimeHours = (DateTime.Now - _processStartTime).TotalHours;
            // GetTotalMemory(false) = cached approximation, cheap to call repeatedly.
            double memoryMB = GC.GetTotalMemory(forceFullCollection: false) / (1024.0 * 1024.0);

            bool uptimeExceeded = uptimeHours >= SELF_RESTART_MIN_UPTIME_HOURS;
            bool memoryExceeded = memoryMB >= SELF_RESTART_MEMORY_MB_THRESHOLD;
            bool circuitBreakerTripped = _consecutiveGoogleTimeouts >= MAX_GOOGLE_TIMEOUTS_BEFORE_SKIP;

            // Restart only after the minimum uptime, when memory is bloated or the
            // circuit breaker has tripped.  The same value is echoed back in the
            // heartbeat response so the parent can log the classification.
            bool shouldRestartFlag = uptimeExceeded
                                  && (memoryExceeded || circuitBreakerTripped);

            SendResponse(new
            {
                type = "ok",
                uptimeSeconds = (int)(DateTime.Now - _processStartTime).TotalSeconds,
                uptimeHours = Math.Round(uptimeHours, 2),
                memoryMB = Math.Round(memoryMB, 2),
                logLines = _logLineCount,
                reducedLogging = _reducedLogging,
                shouldRestart = shouldRestartFlag,
                restartReason = shouldRestartFlag
                    ? (memoryExceeded && circuitBreakerTripped
                        ? "memory_and_circuit_breaker"
                        : (memoryExceeded ? "memory_bloat" : "circuit_breaker_stuck"))
                    : null,
                // True while read_pass is running under the reader semaphore.
                readingPassActive = _isReadingPass,
                // Circuit breaker state — distinguishes "subprocess stuck" from
                // "Google VAS is failing".
                googleSkipped = circuitBreakerTripped,
                consecutiveGoogleTimeouts = _consecutiveGoogleTimeouts,
                // Cumulative LTPK NVM writes vs cache hits.
                ltpkNvmWrites = _ltpkNvmWrites,
                ltpkNvmSkips = _ltpkNvmSkips,
                ltpkRewriteDone = _ltpkRewrite.Written,
                parked = _parked.Parked,
                // Timing-driver ground truth (always sent so a timing desync is
                // provable on the next heartbeat).
                legacyTiming = _legacyTiming,
                cliTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });

            // The forced collection runs after the response is sent, so its pause does not delay
            // the heartbeat reply. Its result is logged only.
            if ((_heartbeatCount % 10 == 0) || shouldRestartFlag)
            {
                // GetTotalMemory(true) returns the post-collection total.
                double before = memoryMB;
                GC.Collect(2, GCCollectionMode.Optimized);
                GC.WaitForPendingFinalizers();
                double survivingMB = GC.GetTotalMemory(forceFullCollection: true) / (1024.0 * 1024.0);
                Console.Error.WriteLine($"[CLI] Heartbeat GC: {before:F1}MB -> {survivingMB:F1}MB (uptime={uptimeHours:F1}h, restart={shouldRestartFlag}, gbActive={circuitBreakerTripped}, gbTimeouts={_consecutiveGoogleTimeouts})");
            }
        }

        /// <summary>
        /// Centralized debug logging with a line cap (MAX_LOG_LINES_BEFORE_REDUCE).
        /// Once the cap is reached, only important lines are still written.
        /// </summary>
        static void LogDebug(string message)
        {
            _logLineCount++;
            // The switch happens exactly once, on reaching the cap. The count keeps growing
            // afterwards.
            if (_logLineCount == MAX_LOG_LINES_BEFORE_REDUCE && !_reducedLogging)
            {
                _reducedLogging = true;
                Console.Error.WriteLine($"[CLI] Log line limit ({MAX_LOG_LINES_BEFORE_REDUCE}) reached — switching to reduced logging");
            }

            // After reduction, only pass through:
            //   - genuinely exceptional lines (ERROR/WARNING/EXCEPTION) so we still
            //     have visibility into error paths
            //   - restart / recreation events
            //   - heartbeat lines (so we know the subprocess is still alive)
            //   - successful reads
            // Everything else is silenced.
            if (_reducedLogging)
            {
                // Matching is case-sensitive substring search, so "error" in lower case is
                // silenced.
                if (message.Contains("ERROR") || message.Contains("WARNING") ||
                    message.Contains("EXCEPTION") || message.Contains("restart") ||
                    message.Contains("recreat") || message.Contains("Heartbeat") ||
                    message.Contains("Successful read"))
                {
                    Console.Error.WriteLine(message);
                }
                return;
            }
            Console.Error.WriteLine(message);
        }
    }
}
