using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CSAppleVasAPI;
using GoogleVasAPI;

namespace CalraTro
{
    partial class Program
    {
        private static void HandleSetActiveReader(JsonElement root)
        {
            if (!root.TryGetProperty("reader", out var readerEl) || readerEl.ValueKind != JsonValueKind.String)
            {
                SendError("invalid_parameter", "set_active_reader requires a 'reader' string");
                return;
            }

            string reader = readerEl.GetString() ?? "";
            if (string.IsNullOrWhiteSpace(reader))
            {
                SendError("invalid_parameter", "set_active_reader 'reader' was empty");
                return;
            }

            // The name is taken as given, without checking that the reader is attached, and it
            // marks a reader as found.
            _currentReader = reader;
            _readerEverFound = true;
            Console.Error.WriteLine("[CLI] set_active_reader -> '" + reader + "' (slot=" + ClassifyReaderSlot(reader) + ")");
            SendResponse(new { status = "ok", reader = _currentReader, slot = ClassifyReaderSlot(reader) });
        }

        private static void HandleListReaders()
        {
            Console.Error.WriteLine("[CLI] HandleListReaders() called");
            try
            {
                // Create a temporary PC/SC context for enumerating readers
                int result = SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out IntPtr hContext);
                Console.Error.WriteLine($"[CLI] SCardEstablishContext returned: 0x{result:X}");
                if (result != SCARD_S_SUCCESS)
                {
                    // No smart card service or no readers
                    Console.Error.WriteLine("[CLI] No smart card service, sending empty reader list");
                    // A PC/SC failure is reported with status "ok" and an empty list, so the host
                    // treats "no service" the same way as "no readers".
                    SendResponse(new { status = "ok", readers = Array.Empty<string>(), message = "No smart card service" });
                    return;
                }

                try
                {
                    // Get the buffer size needed for reader names
                    int bufferSize = 0;
                    // The first call passes null buffers to learn the required length. With
                    // CharSet.Unicode the wide-character entry point is bound, so bufferSize
                    // counts UTF-16 characters, not bytes.
                    result = SCardListReaders(hContext, null!, null!, ref bufferSize);
                    
                    Console.Error.WriteLine($"[CLI] SCardListReaders (size) returned: 0x{result:X}, size: {bufferSize}");
                    if (result != SCARD_S_SUCCESS || bufferSize == 0)
                    {
                        // No readers
                        Console.Error.WriteLine("[CLI] No readers found, sending empty list");
                        SendResponse(new { status = "ok", readers = Array.Empty<string>(), message = "No readers found" });
                        return;
                    }

                    // Allocate buffer and get reader names
                    byte[] readersBuffer = new byte[bufferSize * 2]; // Unicode characters
                    // The buffer is sized at two bytes per character. Example: readers "A" and "B"
                    // come back as "A\0B\0\0", which is 5 characters, so 10 bytes.
                    result = SCardListReaders(hContext, null!, readersBuffer, ref bufferSize);
                    
                    Console.Error.WriteLine($"[CLI] SCardListReaders (data) returned: 0x{result:X}");
                    if (result != SCARD_S_SUCCESS)
                    {
                        Console.Error.WriteLine("[CLI] Failed to list readers");
                        SendResponse(new { status = "ok", readers = Array.Empty<string>(), message = "Failed to list readers" });
                        return;
                    }

                    // Parse the null-terminated reader names
                    List<string> readerList = new List<string>();
                    List<object> readerDetails = new List<object>();
                    // Trim removes the trailing double terminator, so Split does not produce empty
                    // trailing names. The empty check below still guards against any empty entry.
                    string allReaders = System.Text.Encoding.Unicode.GetString(readersBuffer).Trim('\0');
                    string[] readerNames = allReaders.Split('\0');
                    
                    string? preferredReader = null;
                    string? fallbackReader = null;
                    foreach (string reader in readerNames)
                    {
                        if (!string.IsNullOrEmpty(reader))
                        {
                            readerList.Add(reader);
                            string slot = ClassifyReaderSlot(reader);
                            Console.Error.WriteLine($"[CLI] Found reader: {reader} (slot={slot})");
                            readerDetails.Add(new { name = reader, slot = slot });
                            // Only names matching these substrings are candidates. The first
                            // candidate whose slot is "PICC" wins, and otherwise the first
                            // candidate of any slot is used. When nothing matches, _currentReader
                            // keeps its previous value.
                            if (reader.Contains("ACR") || reader.Contains("ACS") || reader.Contains("RalriVik") || reader.Contains("PICC"))
                            {
                                if (preferredReader == null && slot == "PICC")
                                {
                                    preferredReader = reader;
                                }
                                if (fallbackReader == null)
                                {
                                    fallbackReader = reader;
                                }
                            }
                        }
                    }
                    
                    // Set current reader to the preferred PICC reader, fallback to the first matching reader
                    if (preferredReader != null)
                    {
                        _currentReader = preferredReader;
                        _readerEverFound = true; // Reader is available
                    }
                    else if (fallbackReader != null)
                    {
                        _currentReader = fallbackReader;
                        _readerEverFound = true; // Reader is available
                    }
                    
                    SendResponse(new { status = "ok", readers = readerList.ToArray(), readersDetail = readerDetails.ToArray(), count = readerList.Count, active = _currentReader ?? "" });
                    Console.Error.WriteLine($"[CLI] Sent reader list response with {readerList.Count} readers");
                }
                finally
                {
                    // This release runs on every path after the context was established, including
                    // the early returns for no readers and for a failed list.
                    SCardReleaseContext(hContext);
                    Console.Error.WriteLine("[CLI] Released SCard context");
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[CLI] Exception in HandleListReaders: {ex}");
                SendError("list_readers_error", ex.Message);
            }
        }

        private static void HandleConfigureApple(JsonElement root)
        {
            try
            {
                // Accept any combination of pass identifiers.
                // - passId1/privateKey1: first pass.
                // - passId2/privateKey2: optional companion pass.
                // - passId/privateKey: legacy single-pass config.
                if (root.TryGetProperty("passId", out var passIdEl))
                {
                    _applePassId1 = passIdEl.GetString();
                }
                // passId1 is read after passId, so passId1 wins when both are sent. privateKey1
                // wins over privateKey in the same way. Missing properties keep their previous
                // values and are never cleared.
                if (root.TryGetProperty("passId1", out var passId1El))
                {
                    _applePassId1 = passId1El.GetString();
                }
                if (root.TryGetProperty("privateKey", out var privateKeyEl))
                {
                    _applePrivateKey1 = privateKeyEl.GetString();
                }
                if (root.TryGetProperty("privateKey1", out var privateKey1El))
                {
                    _applePrivateKey1 = privateKey1El.GetString();
                }
                if (root.TryGetProperty("passId2", out var passId2El))
                {
                    _applePassId2 = passId2El.GetString();
                }
                if (root.TryGetProperty("privateKey2", out var privateKey2El))
                {
                    _applePrivateKey2 = privateKey2El.GetString();
                }

                SendResponse(new { status = "ok", message = "Apple VAS configured for " + _applePassId1 });
            }
            catch (Exception ex)
            {
                // A non-string value makes GetString throw. Any fields assigned before the failing
                // one keep their new values.
                SendError("configure_apple_error", ex.Message);
            }
        }

        private static void HandleConfigureGoogle(JsonElement root)
        {
            try
            {
                // Don't create GoogleVas here - it will be created in HandleSetLtpk when LTPK is set
                // This avoids holding onto PC/SC connections
                
                if (root.TryGetProperty("collectorId", out var cidEl))
                {
                    _googleCollectorId = cidEl.GetUInt32();
                }
                if (root.TryGetProperty("locationId", out var lidEl))
                {
                    // These values are read as 32-bit and cast to 16 bits, so anything above 65535
                    // wraps modulo 65536. For example, 65537 is stored as 1. A negative value
                    // makes GetUInt32 throw.
                    _googleLocationId = (ushort)lidEl.GetUInt32();
                }
                if (root.TryGetProperty("terminalId", out var tidEl))
                {
                    _googleTerminalId = (ushort)tidEl.GetUInt32();
                }
                if (root.TryGetProperty("merchantName", out var mnEl))
                {
                    _googleMerchantName = mnEl.GetString() ?? "";
                }
                if (root.TryGetProperty("merchantCategory", out var mcEl))
                {
                    _googleMerchantCategory = (ushort)mcEl.GetUInt32();
                }
                
                SendResponse(new { status = "ok", message = $"Google SmartTap configured for collector {_googleCollectorId}" });
            }
            catch (Exception ex)
            {
                SendError("configure_google_error", ex.Message);
            }
        }

        private static void HandleSetLtpk(JsonElement root)
        {
            try
            {
                // A missing property makes GetProperty throw, and a negative or non-integer value
                // makes GetUInt32 throw. Both end up as set_ltpk_error with no reader access.
                uint collectorId = root.GetProperty("collectorId").GetUInt32();
                uint ltpkVersion = root.GetProperty("ltpkVersion").GetUInt32();
                string encryptedLtpk = root.GetProperty("encryptedLtpk").GetString() ?? "";
                // Only a JSON literal true enables force. The string "true", 1 or a missing
                // property all leave it false.
                bool force = root.TryGetProperty("force", out var forceEl)
                    && forceEl.ValueKind == JsonValueKind.True;

                byte[] ltpkBytes = HexStringToBytes(encryptedLtpk);
                string ltpkSha256 = ReaderLogic.Sha256Hex(ltpkBytes);
                // Prefer the PICC reader; fall back to the current reader.
                string? readerName = ResolvePiccReaderName();
                // The current reader is used only as a fallback. _currentReader is replaced only
                // when it does not already hold a real reader name.
                if (string.IsNullOrEmpty(readerName) && IsRealReaderName(_currentReader))
                {
                    readerName = _currentReader;
                }
                if (!string.IsNullOrEmpty(readerName) && !IsRealReaderName(_currentReader))
                {
                    _currentReader = readerName;
                }
                // Physical-unit fingerprint: the skip guard and the persisted provisioning record
                // pin the LTPK to this reader unit.
                string? ltpkUnitId = ReaderIdentity.ResolveUnitId();
                LtpkProvisioningRecord? existingRecord = LoadLtpkProvisioning();
                if (existingRecord != null)
                {
                    Console.Error.WriteLine($"[CLI] LTPK provisioning record: reader unit '{(existingRecord.ReaderUnitId.Length > 0 ? existingRecord.ReaderUnitId : "unknown")}', attached unit '{ltpkUnitId ?? "unknown"}'");
                }

                // Guard against repeated credential setup: repeated LTPK writes
                // wear down the secure element.
                if (!force && ReaderLogic.ShouldSkipLtpkWrite(
                        existingRecord, collectorId, ltpkVersion, ltpkSha256, readerName, ltpkUnitId))
                {
                    // Already provisioned — skip the secure-element write entirely (NVM-wear guard).
                    _googleStoredLtpkBytes = ltpkBytes;
                    _googleStoredLtpkVersion = ltpkVersion;
                    _googleStoredCollectorIdForLtpk = collectorId;
                    _googleLtpkWrittenToHardware = true; // confirmed present — avoid forced redundant rewrites
                    _ltpkNvmSkips++;
                    _ltpkSelfHeal.Arm();
                    // Backfill identity fields missing from older records.
                    bool backfilled = false;
                    if (string.IsNullOrEmpty(existingRecord.ReaderName) && !string.IsNullOrEmpty(readerName))
                    {
                        existingRecord.ReaderName = readerName;
                        backfilled = true;
                    }
                    if (string.IsNullOrEmpty(existingRecord.ReaderUnitId) && !string.IsNullOrEmpty(ltpkUnitId))
                    {
                        existingRecord.ReaderUnitId = ltpkUnitId;
                        backfilled = true;
                    }
                    if (backfilled)
                    {
                        SaveLtpkProvisioning(existingRecord);
                    }
                    Console.Error.WriteLine($"[CLI] LTPK already provisioned for collectorId={collectorId} version={ltpkVersion} on reader '{readerName ?? ""}' (secure-element write skipped to preserve NVM)");
                    SendResponse(new { status = "ok", message = "LTPK already provisioned (secure-element write skipped to preserve NVM)", wrote = false });
                    return;
                }

                // Hold the reader semaphore for the write so no scan can start inside it.
                // On timeout the provisioning record is NOT updated, so the next set_ltpk tries again.
                if (!_readerSemaphore.Wait(5000))
                {
                    Console.Error.WriteLine($"[CLI] WARNING: HandleSetLtpk - reader busy for 5s, LTPK not written (the next set_ltpk tries again)");
                    SendError("reader_busy", "Reader is busy with another operation");
                    return;
                }
                try
                {
                    SetLtpkHoldingReader(ltpkBytes, collectorId, ltpkVersion, force, ltpkSha256, readerName, ltpkUnitId, existingRecord);
                }
                finally
                {
                    _readerSemaphore.Release();
                }
            }
            catch (Exception ex)
            {
                SendError("set_ltpk_error", ex.Message);
            }
        }

        // Writes the LTPK to the reader. Requires the reader semaphore (held by the caller).
        private static void SetLtpkHoldingReader(
            byte[] ltpkBytes, uint collectorId, uint ltpkVersion, bool force,
            string ltpkSha256, string? readerName, string? unitId,
            LtpkProvisioningRecord? record)
        {
            try
            {
                // Destroy the existing GoogleVas instance to release its PC/SC handle.
                if (_googleVas != null)
                {
                    Console.Error.WriteLine($"[CLI] HandleSetLtpk - destroying GoogleVas for fresh PC/SC context");
                    try { _googleVas.Abort(); } catch { }
                    try { _googleVas?.Dispose(); } catch { }
                    _googleVas = null;
                }

                // Identity change: provisioning is per physical unit, so the LTPK is written
                // and the record re-pinned to the new unit fingerprint.
                if (!force && record != null && record.ReaderUnitId.Length > 0
                    && !string.IsNullOrEmpty(unitId)
                    && !string.Equals(record.ReaderUnitId, unitId, StringComparison.OrdinalIgnoreCase))
                {
                    Console.Error.WriteLine($"[CLI] LTPK provisioning: reader unit changed ('{record.ReaderUnitId}' → '{unitId}') — writing the LTPK to the new unit");
                }

                // Reset the NVM-write guard whenever the credentials being provisioned differ
                // from the ones already stored (different collector or LTPK version).
                if (collectorId != _googleStoredCollectorIdForLtpk || ltpkVersion != _googleStoredLtpkVersion)
                {
                    Console.Error.WriteLine($"[CLI] HandleSetLtpk - credentials changed (collectorId={collectorId} version={ltpkVersion}), resetting NVM write flag");
                    _googleLtpkWrittenToHardware = false;
                }

                // Create fresh GoogleVas instance
                _googleVas = new GoogleVasAPI.GoogleVas();
                _lastVasUsage = DateTime.Now;

                // A fresh instance is used for the write so that no PC/SC handle from an earlier
                // scan is carried into the secure-element write.
                if (_googleVas.SetLtpk(ltpkBytes, collectorId, ltpkVersion))
                {
                    _googleStoredLtpkBytes = ltpkBytes;
                    _googleStoredLtpkVersion = ltpkVersion;
                    _googleStoredCollectorIdForLtpk = collectorId;
                    _googleLtpkWrittenToHardware = true;
                    _ltpkNvmWrites++;
                    _ltpkSelfHeal.Disarm();
                    _ltpkRewrite.HandOver(); // any pending element-wide rewrite just got its answer

                    bool saved = false;
                    // When this returns null the record on disk keeps its old contents. The skip
                    // guard then keeps declining, and the next set_ltpk writes the secure element
                    // again.
                    string? persistedReaderName = ReaderLogic.ReaderNameToPersist(readerName, record);
                    if (persistedReaderName != null)
                    {
                        saved = SaveLtpkProvisioning(new LtpkProvisioningRecord
                        {
                            ReaderName = persistedReaderName,
                            CollectorId = collectorId,
                            LtpkVersion = ltpkVersion,
                            LtpkSha256 = ltpkSha256,
                            ReaderUnitId = unitId ?? "",
                        });
                    }
                    else
                    {
                        // Without a reader name the provisioning record is left untouched, so the
                        // next set_ltpk treats this LTPK as unwritten and writes again.
                        Console.Error.WriteLine($"[CLI] WARNING: LTPK provisioning record not updated — no PC/SC reader name could be resolved (an empty name is never stored); the next set_ltpk will write the secure element again");
                    }
                    Console.Error.WriteLine(saved
                        ? $"[CLI] LTPK set successfully for collectorId={collectorId} version={ltpkVersion} on reader '{persistedReaderName}' (secure-element write done; future identical set_ltpk + restarts will skip the NVM write)"
                        : $"[CLI] LTPK set successfully for collectorId={collectorId} version={ltpkVersion} on reader '{readerName ?? ""}' (secure-element write done; provisioning record not saved, so the next set_ltpk writes again)");
                    // Brief settle for the LTPK to be committed
                    Thread.Sleep(300);
                    SendResponse(new { status = "ok", message = "LTPK set successfully", wrote = true });
                }
                else
                {
                    Console.Error.WriteLine($"[CLI] WARNING: SetLtpk FAILED for collectorId={collectorId} version={ltpkVersion} - Google Wallet will NOT work");
                    // On failure the instance is discarded, so the next Google operation starts
                    // from a new instance instead of one left in an unknown state.
                    try { _googleVas?.Abort(); } catch { }
                    try { _googleVas?.Dispose(); } catch { }
                    _googleVas = null;
                    SendError("set_ltpk_failed", "Failed to set LTPK");
                }
            }
            catch (Exception ex)
            {
                try { _googleVas?.Abort(); } catch { }
                try { _googleVas?.Dispose(); } catch { }
                _googleVas = null;
                SendError("set_ltpk_error", ex.Message);
            }
        }

        private static LtpkProvisioningRecord? LoadLtpkProvisioning()
        {
            var record = LtpkProvisioningStore.Load(LtpkProvisioningStore.DefaultPath, out string? warning);
            if (warning != null)
            {
                Console.Error.WriteLine($"[CLI] WARNING: {warning}");
            }
            return record;
        }

        private static bool SaveLtpkProvisioning(LtpkProvisioningRecord record)
        {
            bool saved = LtpkProvisioningStore.Save(LtpkProvisioningStore.DefaultPath, record, out string? warning);
            if (!saved)
            {
                Console.Error.WriteLine($"[CLI] WARNING: {warning}");
            }
            return saved;
        }

        // Clears the stored LTPK content hash so ShouldSkipLtpkWrite no longer matches and
        // the next set_ltpk writes the secure element again.
        private static void InvalidateLtpkProvisioning(string reason)
        {
            // The in-memory flag is cleared even when there is no record to edit. Only the hash is
            // blanked: name, unit id, collector and version stay, so the record still shows which
            // reader it was pinned to.
            _googleLtpkWrittenToHardware = false;
            var record = LoadLtpkProvisioning();
            if (record == null || string.IsNullOrEmpty(record.LtpkSha256))
            {
                // An already blank hash returns early, which avoids a needless file write.
                return;
            }
            record.LtpkSha256 = "";
            if (SaveLtpkProvisioning(record))
            {
                Console.Error.WriteLine($"[CLI] LTPK provisioning record invalidated ({reason}) — the next set_ltpk writes the secure element");
            }
        }

        private static void HandleGenEncryptedLtpk(JsonElement root)
        {
            try
            {
                string kek = root.GetProperty("kek").GetString() ?? "";
                string iv = root.GetProperty("iv").GetString() ?? "";
                string plainLtpk = root.GetProperty("ltpk").GetString() ?? "";
                uint collectorId = root.GetProperty("collectorId").GetUInt32();
                uint ltpkVersion = root.GetProperty("ltpkVersion").GetUInt32();

                byte[] kekBytes = HexStringToBytes(kek);
                byte[] ivBytes = HexStringToBytes(iv);
                byte[] ltpkBytes = HexStringToBytes(plainLtpk);

                var vas = GetGoogleVas();
                byte[] encryptedLtpk = vas.GenEncryptedLtpk(kekBytes, ivBytes, ltpkBytes, collectorId, ltpkVersion);

                if (encryptedLtpk != null && encryptedLtpk.Length > 0)
                {
                    string encryptedLtpkHex = BytesToHexString(encryptedLtpk);
                    SendResponse(new { status = "ok", encryptedLtpk = encryptedLtpkHex });
                }
                else
                {
                    SendError("gen_ltpk_failed", "Failed to generate encrypted LTPK");
                }
            }
            catch (Exception ex)
            {
                SendError("gen_ltpk_error", ex.Message);
            }
        }

        private static void HandleReadPass(int requestedTimeout)
        {
            // Budgets: the reader must be acquired within V2_GOOGLE_WATCHDOG_MS, and the
            // detection window is at least that long. Success responds before cleanup,
            // so the cleanup drain does not delay prompts.
            int detectionMs = Math.Max(requestedTimeout, V2_GOOGLE_WATCHDOG_MS);
            var cycle = new ReadCycle();
            _currentCycle = cycle;
            // Worked example: with requestedTimeout 1500, detectionMs is raised to 2000, so the
            // expected end is now + 2000 (acquire) + 2000 (detection) + 1000 (grace) = now + 5000
            // ms. The 1000 ms matches the grace wait after the detection window.
            _readPassExpectedEndUtc = DateTime.UtcNow.AddMilliseconds(V2_GOOGLE_WATCHDOG_MS + detectionMs + 1000);

            // The wait stays outside the try block on purpose. When the reader is busy, the method
            // returns before the finally, so it never releases a semaphore it does not hold.
            // Moving this wait inside the try would release another operation's hold.
            if (!_readerSemaphore.Wait(V2_GOOGLE_WATCHDOG_MS))
            {
                _isReadingPass = false;
                SendResponse(new { status = "error", code = "reader_busy", message = "Reader is busy with another operation", retry_after_ms = V2_SUCCESS_DRAIN_MS });
                return;
            }

            _readPassAborted = false;
            bool wasSuccess = false;
            ReadPassInternalResult? lastPassResult = null;
            string? protocolOutcome = null;
            try
            {
                PlayPendingFeedbackSynchronous();
                SafeResetLed();
                // The detection window opens here.
                cycle.WaitOpenedUtc = DateTime.UtcNow;

                // Run the read sequence in the background, bounded by the detection window.
                var task = Task.Run<ReadPassInternalResult>(() => ExecuteReadPassSequence(cycle, null, null, 0));

                bool completedWithinBudget;
                try
                {
                    completedWithinBudget = task.Wait(detectionMs);
                }
                catch (AggregateException ae)
                {
                    // Task threw an unhandled exception. Unwrap and surface
                    // it as a structured error rather than crashing the CLI.
                    var underlying = ae.InnerExceptions.Count > 0 ? ae.InnerExceptions[0] : ae;
                    Console.Error.WriteLine($"[CLI] HandleReadPass exception: {underlying.Message}");
                    SendError("read_pass_error", underlying.Message);
                    // Returning here still runs the finally. lastPassResult is null, so
                    // IsGentleCleanupResult returns false and the full Disconnect/Abort cleanup
                    // runs.
                    return;
                }

                // Grace period: the card may have arrived just before the deadline. If the
                // task ends within the grace window, use its result instead of bailing out.
                if (!completedWithinBudget)
                {
                    // A faulted task makes Wait throw. The catch counts it as finished, so the
                    // task.Result below rethrows the fault and it is reported as read_pass_error.
                    try { completedWithinBudget = task.Wait(1000); } catch { completedWithinBudget = true; }
                    if (completedWithinBudget)
                    {
                        Console.Error.WriteLine("[CLI] HandleReadPass: Task completed within grace period (saved from false timeout)");
                    }
                }

                if (!completedWithinBudget)
                {
                    LogDebug($"[CLI] HandleReadPass TIMEOUT after {detectionMs}ms - no card detected");
                    // The flag is set before the VAS aborts so that blocking waits polling
                    // _readPassAborted, such as WaitForCardV2, exit on their next check.
                    _readPassAborted = true;
                    // Unblock the background task so it can exit.
                    // Disconnect releases the PC/SC handle.
                    try { _appleVas?.Abort(); } catch { }
                    try { _appleVas?.Disconnect(); } catch { }
                    try { _googleVas?.Abort(); } catch { }
                    var drainWorked = false;
                    try { drainWorked = task.Wait(3000); } catch { drainWorked = true; }
                    if (drainWorked)
                    {
                        Program.ReadPassInternalResult? drained = null;
                        try { drained = task.Result; } catch { }
                        if (drained != null && drained.IsSuccess)
                        {
                            Console.Error.WriteLine("[CLI] HandleReadPass: RECOVERED late scan result during abort drain — sending success instead of timeout");
                            // A user-intervention result counts as IsSuccess but leaves wasSuccess
                            // false, so the finally still runs the non-success cleanup for it. A
                            // full success resets the protocol failure counters, as below.
                            wasSuccess = !drained.IsUserIntervention;
                            if (wasSuccess)
                            {
                                _consecutiveAppleProtocolFailures = 0;
                                _consecutiveGoogleProtocolFailures = 0;
                            }
                            lastPassResult = drained;
                            NoteReaderInteraction(wasSuccess);
                            SendResponse(drained.ResponseData!);
                            return;
                        }
                    }
                    else
                    {
                        Console.Error.WriteLine($"[CLI] WARNING: Background read task did not finish within 3s after abort");
                    }

                    // Wait for background VAS tasks before reporting the timeout.
                    WaitForBackgroundVasTasks(3000);
                    cycle.DeadlineHit = true;
                    // lastPassResult is filled for the timeout so the finally block's
                    // gentle-cleanup check and the timing log both see the "timeout" code rather
                    // than null.
                    lastPassResult = ReadPassInternalResult.Error("timeout", $"No card detected within {detectionMs}ms");
                    SendError("timeout", $"No card detected within {detectionMs}ms");
                    return;
                }

                // Got a result from the read pass
                var normalResult = task.Result;
                lastPassResult = normalResult;
                
                if (normalResult.IsSuccess)
                {
                    wasSuccess = !normalResult.IsUserIntervention;
                    if (wasSuccess)
                    {
                        // The counters reset only on a full success. A user-intervention result or
                        // an error leaves them as they are, so a later protocol failure still
                        // counts toward the threshold of 2.
                        _consecutiveAppleProtocolFailures = 0;
                        _consecutiveGoogleProtocolFailures = 0;
                    }
                    NoteReaderInteraction(wasSuccess);
                    SendResponse(normalResult.ResponseData!);
                }
                else if (!string.IsNullOrEmpty(normalResult.ErrorCode))
                {
                    // If the failure looks like a protocol/decrypt failure
                    // (VasDecryptError or VasCommunicationError), remember which VAS we
                    // suspect so the cleanup path can bump its consecutive-failure
                    // counter and recreate once the threshold (2) is reached.
                    if (!string.IsNullOrEmpty(normalResult.ErrorMessage))
                    {
                        var em = normalResult.ErrorMessage;
                        if (em.Contains("VasDecryptError") || em.Contains("VasCommunicationError"))
                        {
                            // protocolOutcome is set only for these two error codes. A matching
                            // message under any other code goes down the plain non-success path
                            // and increments no counter.
                            if (normalResult.ErrorCode == "apple_error") protocolOutcome = "apple";
                            else if (normalResult.ErrorCode == "google_error") protocolOutcome = "google";
                        }
                    }

                    // Send the error payload when the read produced one
                    if (normalResult.ErrorData != null)
                    {
                        SendResponse(normalResult.ErrorData);
                    }
                    else
                    {
                        SendError(normalResult.ErrorCode, normalResult.ErrorMessage ?? "Unknown error");
                    }
                }
                else
                {
                    SendError("no_pass", "No mobile wallet pass detected");
                }
            }
            catch (Exception ex)
            {
                SendError("read_pass_error", ex.Message);
            }
            finally
            {
                _isReadingPass = false;
                if (wasSuccess)
                {
                    Console.Error.WriteLine("[CLI] Successful read — draining background VAS tasks (keeping instances alive)");
                    WaitForBackgroundVasTasks(3000);
                }
                else
                {
                    // Cleanup after a non-success read is tiered:
                    //   GENTLE results: Abort + <= 500 ms drain, no VAS recreation.
                    //   PROTOCOL FAILURE: Disconnect/Abort, count it, and recreate the
                    //     affected VAS once the consecutive count reaches 2.
                    //   OTHER: Disconnect/Abort; recreate Google VAS only if its background
                    //     task is still running and no recreation happened recently.
                    bool gentleCleanup = IsGentleCleanupResult(lastPassResult, out string cleanupReason);
                    if (gentleCleanup)
                    {
                        Console.Error.WriteLine($"[CLI] {cleanupReason} — Abort + ≤500 ms drain, no VAS recreation");
                        try { _appleVas?.Abort(); } catch { }
                        try { _googleVas?.Abort(); } catch { }
                        WaitForBackgroundVasTasks(V2_SUCCESS_DRAIN_MS);
                    }
                    else
                    {
                        // Normal state recovery before a non-success/timeout retry.
                        try { _appleVas?.Disconnect(); } catch { }
                        try { _googleVas?.Abort(); } catch { }

                        if (protocolOutcome != null)
                        {
                            // Protocol failure detected. Increment consecutive counter for
                            // the relevant VAS. Only recreate when the count reaches 2
                            // AND recreation was not recently done.
                            int failureCount;
                            if (protocolOutcome == "apple")
                            {
                                _consecutiveAppleProtocolFailures++;
                                failureCount = _consecutiveAppleProtocolFailures;
                            }
                            else
                            {
                                _consecutiveGoogleProtocolFailures++;
                                failureCount = _consecutiveGoogleProtocolFailures;
                            }

                            bool tooSoon = VasRecentlyRecreated();
                            // Worked example: the first protocol failure makes the count 1, so the
                            // instance is kept and only a 1.5 s drain follows. The second
                            // consecutive one makes it 2, and recreation happens unless
                            // VasRecentlyRecreated() says a recreation was too recent.
                            bool shouldRecreate = failureCount >= CONSECUTIVE_FAILURES_BEFORE_RECREATE && !tooSoon;

                            if (shouldRecreate)
                            {
                                Console.Error.WriteLine($"[CLI] VAS protocol failure ({protocolOutcome}, #{failureCount} in a row) — recreating to clear poisoned state");
                                ForceVasRecreation(protocolOutcome, 3000);
                                // ALWAYS drain after force-recreation
                                WaitForBackgroundVasTasks(3000);
                                // Successful recreation clears the counter — the next
                                // operation deserves a clean slate.
                                if (protocolOutcome == "apple") _consecutiveAppleProtocolFailures = 0;
                                else _consecutiveGoogleProtocolFailures = 0;
                            }
                            else
                            {
                                Console.Error.WriteLine($"[CLI] VAS protocol failure ({protocolOutcome}, #{failureCount}) — NOT recreating (threshold={CONSECUTIVE_FAILURES_BEFORE_RECREATE}, tooSoon={tooSoon}); retrying with existing instance");
                                try { _appleVas?.Abort(); } catch { }
                                try { _googleVas?.Abort(); } catch { }
                                WaitForBackgroundVasTasks(V2_STALE_REDETECT_MS);
                            }
                        }
                        else
                        {
                            // Normal outcomes (timeouts, reader busy, etc.) - just drain
                            var googleTask = _googleGetDataTask;
                            if (googleTask != null && !googleTask.IsCompleted)
                            {
                                if (VasRecentlyRecreated())
                                {
                                    Console.Error.WriteLine("[CLI] Non-success cleanup: background Google task still running - draining only (recent recreation)");
                                    WaitForBackgroundVasTasks(3000);
                                }
                                else
                                {
                                    Console.Error.WriteLine("[CLI] Non-success cleanup: background Google task still running - recreating Google VAS only to prevent VasBusy cascade");
                                    ForceVasRecreation("google", 3000);
                                    WaitForBackgroundVasTasks(3000);
                                }
                            }
                        }
                    }
                }
                // Feedback queued by the host during this pass plays here while the reader is
                // still held, before any other operation can take it.
                PlayPendingFeedbackSynchronous();
                // The reader is released only after cleanup, drains and recreation have finished
                // and queued feedback has played, so the next operation cannot start on a reader
                // that is still being drained.
                _readerSemaphore.Release();
                // Timing is logged after the release so diagnostics never extend how long the
                // reader is held.
                LogReadTimings(cycle, lastPassResult);
            }
        }

        // Whether a non-success result only needs Abort + a short drain (no VAS recreation).
        private static bool IsGentleCleanupResult(ReadPassInternalResult? result, out string reason)
        {
            reason = "";
            // A null result, from an exception before any result existed, is never treated as
            // gentle.
            if (result == null) return false;
            return ReaderLogic.IsGentleCleanupResult(result.IsSuccess, result.IsUserIntervention, result.ErrorCode, result.ErrorMessage, out reason);
        }

        // One diagnostic line per read attempt. Skips empty cycles
        // (polling that never saw a card).
        private static void LogReadTimings(ReadCycle? c, ReadPassInternalResult? r)
        {
            // DateTime.MinValue and negative milliseconds are the "not recorded" markers, and both
            // print as "-".
            string F(DateTime utc) => utc == DateTime.MinValue ? "-" : utc.ToLocalTime().ToString("HH:mm:ss.fff");
            string Ms(double ms) => ms < 0 ? "-" : ms.ToString("F0");
            try
            {
                if (c == null || r == null || c.Quiet) return;
                // Empty cycle = polling tick with no card at all; skip it.
                if (c.CardDetectedUtc == DateTime.MinValue && c.UidMs < 0 && !c.GoogleReachedCard && !r.IsSuccess)
                    return;

                string outcome = !r.IsSuccess
                    ? (r.ErrorCode ?? "error")
                    : (r.IsUserIntervention ? "user_intervention" : "read");

                // Detection = time from the wait opening to the Apple callback.
                double detectMs = (c.AppleCallbackUtc != DateTime.MinValue && c.WaitOpenedUtc != DateTime.MinValue)
                    ? (c.AppleCallbackUtc - c.WaitOpenedUtc).TotalMilliseconds : -1;
                var txMs = c.AppleMs;
                // The card arrival time is used only when the card appeared after the wait opened.
                // Example: wait opened at .000, arrival at .400, Apple callback at .650 gives
                // detectMs 650 and appleMs 250. For a card already present, AppleMs is kept.
                if (c.AppleCallbackUtc != DateTime.MinValue && c.CardArrivalUtc != DateTime.MinValue && c.CardArrivalUtc > c.WaitOpenedUtc)
                {
                    txMs = (c.AppleCallbackUtc - c.CardArrivalUtc).TotalMilliseconds;
                }

                // Response time from command received.
                double respondMs = c.RespondedUtc != DateTime.MinValue
                    ? (c.RespondedUtc - c.ReceivedUtc).TotalMilliseconds : -1;

                Console.Error.WriteLine($"[CLI] Read timings: outcome={outcome} path={(c.Path.Length > 0 ? c.Path : "-")} "
                    + $"waitOpened={F(c.WaitOpenedUtc)} cardPresentAt={F(c.CardArrivalUtc)} detectMs={Ms(detectMs)} "
                    + $"appleMs={Ms(txMs)} appleDrainMs={Ms(c.AppleDrainMs)} googleMs={Ms(c.GoogleMs)} uidMs={Ms(c.UidMs)} "
                    + $"responseMs={Ms(respondMs)} deadlineHit={c.DeadlineHit} atr={(c.Atr.Length > 0 ? c.Atr : "-")} "
                    + $"googleStalls={c.GoogleStalls} googleRetryMs={Ms(c.GoogleRetryMs)} appleSkipped={c.AppleSkipped} "
                    + $"timing={(_legacyTiming ? "legacy" : "v2")} gate={(c.Gated ? "on" : "off")} oseMs={Ms(c.OseMs)}{(c.Stale.Length > 0 ? " stale=" + c.Stale : "")}");
            }
            catch { /* diagnostics never fail an operation */ }
        }

        // ----------------------------------------------------------------------
        // v2 card-presence helpers.
        //
        // WaitForCardV2 waits on the presence monitor for a present, reachable card
        // (ATR known, not mute), aborting on read-pass abort or shutdown.
        // ----------------------------------------------------------------------
        private static CardWait WaitForCardV2(PresenceMonitor? monitor, ReadCycle cycle, DateTime untilUtc, out PresenceSnapshot? present)
        {
            present = null;
            // Without a monitor, presence cannot be observed at all, so the wait returns
            // immediately instead of waiting out the deadline.
            if (monitor == null) return CardWait.Unobservable;
            DateTime unobservableSince = DateTime.MinValue;
            PresenceSnapshot? lastUnreachable = null; // present:true seen without a usable ATR
            while (true)
            {
                // The abort and shutdown checks run at the top of each iteration, so they are
                // noticed within one wake-up interval of at most 250 ms.
                if (cycle.IsAborted || _readPassAborted || !_running)
                    return CardWait.Aborted;
                var snap = monitor.Snapshot();
                // The 3 s unobservable timer restarts on any healthy snapshot, so short monitor
                // outages never add up to a give-up.
                if (!snap.Healthy || snap.Unavailable)
                {
                    // Monitor unhealthy: give up after 3 s without an observable state.
                    if (unobservableSince == DateTime.MinValue)
                        unobservableSince = DateTime.UtcNow;
                    else if ((DateTime.UtcNow - unobservableSince).TotalMilliseconds > GATE_FAIL_OPEN_MS)
                        return CardWait.Unobservable;
                }
                else
                {
                    unobservableSince = DateTime.MinValue;
                    // A card counts only when present, not mute and with a non-empty ATR. A
                    // present card failing the other checks is remembered as unreachable.
                    if (snap.Present && !snap.Mute && snap.Atr.Length > 0)
                    {
                        present = snap;
                        return CardWait.Present;
                    }
                    // A later snapshot with no card clears the memory, so Unreachable is reported
                    // only if the card was still there at the last healthy look.
                    lastUnreachable = snap.Present ? snap : null;
                }
                int left = (int)(untilUtc - DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0)
                {
                    present = lastUnreachable;
                    return lastUnreachable != null ? CardWait.Unreachable : CardWait.TimedOut;
                }
                PlayPendingFeedbackWhileIdle();
                // Wake on the next presence update instead of polling (250 ms cap).
                monitor.WaitForUpdate(snap.Version, Math.Min(left, 250));
            }
        }

        // Plays queued feedback while the reader is idle.
        // TryWait, never Wait: an operation holding the reader must not queue behind a tone.
        private static void PlayPendingFeedbackWhileIdle()
        {
            lock (_pendingFeedbackLock)
            {
                // The lock is released before the semaphore is tried. Holding it across reader
                // work would block whoever queues the next feedback. As a result, the queued type
                // may change before it is played.
                if (_pendingFeedbackType == null) return;
            }
            if (!_readerSemaphore.Wait(0)) return;
            try
            {
                // Skip while a stale read still holds the reader.
                if (!StaleReadHoldsReaderV2())
                    PlayPendingFeedbackSynchronous();
            }
            finally
            {
                _readerSemaphore.Release();
            }
        }
    }
}
