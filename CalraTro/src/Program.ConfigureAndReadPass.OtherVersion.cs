/*
 * Serves several command requests for a smart-card reader: listing PC/SC readers and picking a
 * current one, storing Apple and Google wallet settings, writing an LTPK to the reader's secure
 * element, building an encrypted LTPK, and running one pass read. Replies go out through
 * SendResponse or SendError, and diagnostics go to stderr. Before writing an LTPK, the code checks
 * a stored provisioning record so that an identical key can skip the secure-element write. A real
 * write and a pass read both hold _readerSemaphore for their whole run. The read runs on a
 * background task with a deadline and a grace period, and its finally block chooses whether to
 * drain, abort or recreate the VAS instances before releasing the reader. WaitForCardV2 and
 * PlayPendingFeedbackWhileIdle serve the read sequence while it waits for a card.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace CalraTro
{
    partial class Program
    {
		/// <summary>
		/// Uses the two-call PC/SC pattern: the first SCardListReaders call passes no buffer to
		/// learn the size, and the second fills the buffer. Every failure answers type "ok" with an
		/// empty readers array and a state text, so a caller can tell failure only from state. Only
		/// an exception produces a list_readers_error reply.
		/// </summary>
		private static void HandleListReaders()
        {
            Console.Error.WriteLine($"[CLI] HandleListReaders() called");
            try
            {
                IntPtr ctx;
                int ret = SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out ctx);
                Console.Error.WriteLine($"[CLI] SCardEstablishContext returned: 0x{ret:X}");
                if (ret != SCARD_S_SUCCESS)
                {
                    // No smart card service running
                    Console.Error.WriteLine($"[CLI] No smart card service, sending empty reader list");
                    // No context was obtained here, so there is nothing to release. The inner
                    // finally covers only the paths after a context exists.
                    SendResponse(new { type = "ok", readers = new string[0], state = "No smart card service" });
                    return;
                }

                try
                {
                    int size = 0;
                    ret = SCardListReaders(ctx, null, null, ref size);
                    Console.Error.WriteLine($"[CLI] SCardListReaders (size) returned: 0x{ret:X}, size: {size}");
                    if (ret != SCARD_S_SUCCESS || size == 0)
                    {
                        Console.Error.WriteLine($"[CLI] No readers found, sending empty list");
                        SendResponse(new { type = "ok", readers = new string[0], state = "No readers found" });
                        return;
                    }

                    // The buffer has two bytes per reported character, matching the UTF-16
                    // (Encoding.Unicode) decoding of the names below.
                    byte[] buffer = new byte[size * 2];
                    ret = SCardListReaders(ctx, null, buffer, ref size);
                    Console.Error.WriteLine($"[CLI] SCardListReaders (data) returned: 0x{ret:X}");
                    if (ret != SCARD_S_SUCCESS)
                    {
                        Console.Error.WriteLine($"[CLI] Failed to list readers");
                        SendResponse(new { type = "ok", readers = new string[0], state = "Failed to list readers" });
                        return;
                    }

                    List<string> readers = new List<string>();
                    List<object> readersInfo = new List<object>();
                    // The reply is a multi-string: names are separated by NUL and the list ends
                    // with a double NUL. Trimming and then splitting gives one entry per name. For
                    // example, "A\0B\0\0" becomes "A\0B" and then ["A","B"]. Any empty entry is
                    // skipped in the loop.
                    string[] names = System.Text.Encoding.Unicode.GetString(buffer).Trim('\0').Split('\0');
                    string preferredReader = null;
                    string fallbackReader = null;
                    foreach (string name in names)
                    {
                        if (string.IsNullOrEmpty(name)) continue;
                        readers.Add(name);

                        string slot = ClassifyReaderSlot(name);
                        Console.Error.WriteLine($"[CLI] Found reader: {name} (slot={slot})");
                        // Each name is reported with its slot label, including names that are
                        // never candidates for the current reader.
                        readersInfo.Add(new { name = name, slot = slot });

                        // Only names that contain one of these substrings can become the current
                        // reader. The first candidate whose slot is "PICC" is preferred, and
                        // otherwise the first candidate is used. For example, with candidates "ACR
                        // a" (slot not PICC) followed by "ACR b" (slot PICC), preferredReader is
                        // "ACR b" and fallbackReader is "ACR a", so "ACR b" is chosen.
                        if (name.Contains("ACR") || name.Contains("ACS") || name.Contains("RalriVik") || name.Contains("PICC"))
                        {
                            if (preferredReader == null && slot == "PICC")
                            {
                                preferredReader = name;
                            }
                            if (fallbackReader == null)
                            {
                                fallbackReader = name;
                            }
                        }
                    }

                    // If no name qualifies, _currentReader and _readerEverFound keep their earlier
                    // values, so reader_name may echo a reader chosen by an earlier call.
                    if (preferredReader != null)
                    {
                        _currentReader = preferredReader;
                        _readerEverFound = true;
                    }
                    else if (fallbackReader != null)
                    {
                        _currentReader = fallbackReader;
                        _readerEverFound = true;
                    }

                    // The resolved reader is echoed back (reader_name).
                    SendResponse(new { type = "ok", readers = readers.ToArray(), readersInfo = readersInfo.ToArray(), readerCount = readers.Count, reader_name = _currentReader ?? "" });
                    Console.Error.WriteLine($"[CLI] Sent reader list response with {readers.Count} readers");
                }
                finally
                {
                    // Runs on every path once the context exists, including the early "No readers
                    // found" and "Failed to list readers" returns.
                    SCardReleaseContext(ctx);
                    Console.Error.WriteLine($"[CLI] Released SCard context");
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[CLI] Exception in HandleListReaders: {ex}");
                SendError("list_readers_error", ex.Message);
            }
        }

        /// <summary>
        /// Keys that are absent leave the stored value unchanged. When both keys of a pair are
        /// present, the later line wins: "passId1" overrides "passId", and "privateKey1" overrides
        /// "privateKey". A non-string JSON value makes GetString throw, which produces
        /// configure_apple_error, but any fields assigned before the throw stay changed.
        /// </summary>
        private static void HandleConfigureApple(JsonElement root)
        {
            try
            {
                if (root.TryGetProperty("passId", out var pid)) _applePassId1 = pid.GetString();
                if (root.TryGetProperty("passId1", out var flat1)) _applePassId1 = flat1.GetString();
                if (root.TryGetProperty("privateKey", out var pk)) _applePrivateKey1 = pk.GetString();
                if (root.TryGetProperty("privateKey1", out var pk1)) _applePrivateKey1 = pk1.GetString();

                if (root.TryGetProperty("passId2", out var pid2)) _applePassId2 = pid2.GetString();
                if (root.TryGetProperty("privateKey2", out var pk2)) _applePrivateKey2 = pk2.GetString();

                // The state text names only pass 1, even when the request set only passId2 and
                // privateKey2.
                SendResponse(new { type = "ok", state = $"Apple VAS configured for {_applePassId1}" });
            }
            catch (Exception ex)
            {
                SendError("configure_apple_error", ex.Message);
            }
        }

        /// <summary>
        /// Each present key is read with GetUInt32. A negative, fractional or non-number value
        /// throws and produces configure_google_error, and fields assigned earlier in the request
        /// stay changed.
        /// </summary>
        private static void HandleConfigureGoogle(JsonElement root)
        {
            try
            {
                if (root.TryGetProperty("collectorId", out var cid)) _googleCollectorId = cid.GetUInt32();
                // The ushort casts are unchecked, so values above 65535 wrap; for example, 70000
                // is stored as 4464. The same applies to terminalId and merchantCategory.
                if (root.TryGetProperty("locationId", out var lid)) _googleLocationId = (ushort)lid.GetUInt32();
                if (root.TryGetProperty("terminalId", out var tid)) _googleTerminalId = (ushort)tid.GetUInt32();
                // A JSON null merchant name is stored as an empty string.
                if (root.TryGetProperty("merchantName", out var mname)) _googleMerchantName = mname.GetString() ?? "";
                if (root.TryGetProperty("merchantCategory", out var mcat)) _googleMerchantCategory = (ushort)mcat.GetUInt32();

                SendResponse(new { type = "ok", state = $"Google SmartTap configured for collector {_googleCollectorId}" });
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
                // collectorId, ltpkVersion and encryptedLtpk are required; GetProperty throws when
                // one is missing, and the reply is set_ltpk_error.
                uint collectorId = root.GetProperty("collectorId").GetUInt32();
                uint ltpkVersion = root.GetProperty("ltpkVersion").GetUInt32();
                string encryptedLtpkStr = root.GetProperty("encryptedLtpk").GetString() ?? "";
                // optional "force" bool to bypass the provisioning-record match
                bool forceLtpk = root.TryGetProperty("force", out var forceEl) && forceEl.ValueKind == JsonValueKind.True;
                byte[] ltpkBytes = HexStringToBytes(encryptedLtpkStr);
                // The SHA-256 hex of the decoded key is what identifies the key in the
                // provisioning record, so the raw key itself is never compared.
                string ltpkSha = ReaderLogic.Sha256Hex(ltpkBytes);

                // ResolvePiccReaderName is tried first, and _currentReader is used if that returns
                // nothing and it is a real name. If a name was resolved while _currentReader is
                // not a real name, the resolved name becomes current.
                string resolvedReader = ResolvePiccReaderName();
                if (string.IsNullOrEmpty(resolvedReader) && IsRealReaderName(_currentReader)) resolvedReader = _currentReader;
                if (!string.IsNullOrEmpty(resolvedReader) && !IsRealReaderName(_currentReader)) _currentReader = resolvedReader;
                string unitId = ReaderIdentity.ResolveUnitId();
                LtpkProvisioningRecord rec = LoadLtpkProvisioning();
                if (rec != null)
                {
                    Console.Error.WriteLine($"[CLI] LTPK provisioning record: reader unit '{(rec.ReaderUnitId.Length > 0 ? rec.ReaderUnitId : "unknown")}', attached unit '{unitId ?? "unknown"}'");
                }

                // On the skip path, the in-memory state is set as if the write had succeeded, and
                // the skip is counted in _ltpkNvmSkips. This path never takes _readerSemaphore or
                // touches the Google VAS instance. The reply's ntag424_nvm_flag is false, telling
                // the caller that no secure-element write happened.
                if (!forceLtpk && ReaderLogic.ShouldSkipLtpkWrite(rec, collectorId, ltpkVersion, ltpkSha, resolvedReader, unitId))
                {
                    _googleStoredLtpkBytes = ltpkBytes;
                    _googleStoredLtpkVersion = ltpkVersion;
                    _googleStoredCollectorIdForLtpk = collectorId;
                    _googleLtpkWrittenToHardware = true;
                    _ltpkNvmSkips++;
                    _ltpkSelfHeal.Arm();
                    // Fill in a missing reader name / unit id on the matched record.
                    bool recordUpdated = false;
                    // Only empty fields are filled, so an existing reader name or unit id is never
                    // overwritten here. The file is rewritten only if one of them changed.
                    if (string.IsNullOrEmpty(rec.ReaderName) && !string.IsNullOrEmpty(resolvedReader)) { rec.ReaderName = resolvedReader; recordUpdated = true; }
                    if (string.IsNullOrEmpty(rec.ReaderUnitId) && !string.IsNullOrEmpty(unitId)) { rec.ReaderUnitId = unitId; recordUpdated = true; }
                    if (recordUpdated) { SaveLtpkProvisioning(rec); }
                    Console.Error.WriteLine($"[CLI] LTPK already provisioned for collectorId={collectorId} version={ltpkVersion} on reader '{(resolvedReader ?? "")}' (secure-element write skipped to preserve NVM)");
                    SendResponse(new { type = "ok", state = "LTPK already provisioned (secure-element write skipped to preserve NVM)", ntag424_nvm_flag = false });
                    return;
                }

                // If the reader is not free within V2_REMOVAL_HOLD_MS, the reply is reader_busy,
                // and neither the stored LTPK state nor the provisioning record changes.
                if (!_readerSemaphore.Wait(V2_REMOVAL_HOLD_MS))
                {
                    Console.Error.WriteLine("[CLI] WARNING: HandleSetLtpk - reader busy for 5s, LTPK not written (the next set_ltpk tries again)");
                    SendError("reader_busy", "Reader is busy with another operation");
                    return;
                }

                try
                {
                    SetLtpkHoldingReader(ltpkBytes, collectorId, ltpkVersion, forceLtpk, ltpkSha, resolvedReader, unitId, rec);
                }
                finally { _readerSemaphore.Release(); }
            }
            catch (Exception ex)
            {
                SendError("set_ltpk_error", ex.Message);
            }
        }

        /// <summary>
        /// The caller must already hold _readerSemaphore. Any existing Google VAS instance is torn
        /// down and a new one is built before the write. On success, the stored key fields are
        /// updated, _ltpkNvmWrites is counted and a new provisioning record is saved. On failure or
        /// exception, the new instance is aborted, disposed and set to null, so _googleVas is null
        /// afterwards.
        /// </summary>
        private static void SetLtpkHoldingReader(byte[] ltpkBytes, uint collectorId, uint ltpkVersion, bool force, string ltpkSha256, string readerName, string unitId, LtpkProvisioningRecord record)
        {
            try
            {
                // Destroy and recreate the Google VAS instance to get a fresh PC/SC context.
                if (_googleVas != null)
                {
                    Console.Error.WriteLine("[CLI] HandleSetLtpk - destroying GoogleVas for fresh PC/SC context");
                    // Abort and Dispose each have their own try, so a throw from one still lets
                    // the other run and the field be cleared.
                    try { _googleVas.Abort(); } catch { }
                    try { _googleVas?.Dispose(); } catch { }
                    _googleVas = null;
                }

                // A change of reader unit is only logged; the write goes ahead either way.
                if (!force && record != null && record.ReaderUnitId.Length > 0 && !string.IsNullOrEmpty(unitId)
                    && !string.Equals(record.ReaderUnitId, unitId, StringComparison.OrdinalIgnoreCase))
                {
                    Console.Error.WriteLine($"[CLI] LTPK provisioning: reader unit changed ('{record.ReaderUnitId}' → '{unitId}') — writing the LTPK to the new unit");
                }

                // The request is compared with the values from the last write or skip. If either
                // differs, the written flag is cleared before the attempt, so a failed write
                // leaves it false. For example, with stored collector 5 and version 1, a request
                // for version 2 keeps the flag false until SetLtpk returns true.
                bool ltpkChanged = (collectorId != _googleStoredCollectorIdForLtpk) || (ltpkVersion != _googleStoredLtpkVersion);
                if (ltpkChanged)
                {
                    Console.Error.WriteLine($"[CLI] HandleSetLtpk - credentials changed (collectorId={collectorId} version={ltpkVersion}), resetting NVM write flag");
                    _googleLtpkWrittenToHardware = false;
                }

                _googleVas = new GoogleVasAPI.GoogleVas();
                _lastVasUsage = DateTime.Now;

                bool success = _googleVas.SetLtpk(ltpkBytes, collectorId, ltpkVersion);
                if (success)
                {
                    _googleStoredLtpkBytes = ltpkBytes;
                    _googleStoredLtpkVersion = ltpkVersion;
                    _googleStoredCollectorIdForLtpk = collectorId;
                    _googleLtpkWrittenToHardware = true;
                    _ltpkNvmWrites++;
                    _ltpkSelfHeal.Disarm();
                    _ltpkRewrite.HandOver();
                    // Never persist an empty reader name.
                    string persistName = ReaderLogic.ReaderNameToPersist(readerName, record);
                    bool saved = false;
                    if (persistName != null)
                    {
                        saved = SaveLtpkProvisioning(new LtpkProvisioningRecord
                        {
                            ReaderName = persistName,
                            CollectorId = collectorId,
                            LtpkVersion = ltpkVersion,
                            LtpkSha256 = ltpkSha256,
                            ReaderUnitId = unitId ?? ""
                        });
                    }
                    else
                    {
                        Console.Error.WriteLine("[CLI] WARNING: LTPK provisioning record not updated — no PC/SC reader name could be resolved (an empty name is never stored); the next set_ltpk will write the secure element again");
                    }
                    Console.Error.WriteLine(saved
                        ? $"[CLI] LTPK set successfully for collectorId={collectorId} version={ltpkVersion} on reader '{persistName}' (secure-element write done; future identical set_ltpk + restarts will skip the NVM write)"
                        : $"[CLI] LTPK set successfully for collectorId={collectorId} version={ltpkVersion} on reader '{(readerName ?? "")}' (secure-element write done; provisioning record not saved, so the next set_ltpk writes again)");
                    System.Threading.Thread.Sleep(300);
                    // ntag424_nvm_flag is true here because a secure-element write happened,
                    // unlike the false sent on the skip path.
                    SendResponse(new { type = "ok", state = "LTPK set successfully", ntag424_nvm_flag = true });
                }
                else
                {
                    // The stored key fields keep their previous values. The written flag keeps its
                    // previous value too, unless the credential change above already cleared it.
                    Console.Error.WriteLine($"[CLI] WARNING: SetLtpk FAILED for collectorId={collectorId} version={ltpkVersion} - Google Wallet will NOT work");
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

        /// <summary>
        /// Any problem text from the store is logged as a warning, and the record is returned
        /// exactly as the store gave it. Callers check for null.
        /// </summary>
        private static LtpkProvisioningRecord LoadLtpkProvisioning()
        {
            string problem;
            LtpkProvisioningRecord rec = LtpkProvisioningStore.Load(LtpkProvisioningStore.DefaultPath, out problem);
            if (problem != null)
            {
                Console.Error.WriteLine($"[CLI] WARNING: {problem}");
            }
            return rec;
        }

        private static bool SaveLtpkProvisioning(LtpkProvisioningRecord record)
        {
            string problem;
            // Returns the store's result unchanged after logging any failure, and callers decide
            // what a failed save means.
            bool saved = LtpkProvisioningStore.Save(LtpkProvisioningStore.DefaultPath, record, out problem);
            if (!saved)
            {
                Console.Error.WriteLine($"[CLI] WARNING: {problem}");
            }
            return saved;
        }

        /// <summary>
        /// Clears the LTPK hash of the provisioning record so that the next set_ltpk writes the secure element.
        /// </summary>
        private static void InvalidateLtpkProvisioning(string reason)
        {
            // The flag is cleared even when there is no record or no hash, so the in-memory state
            // is always reset.
            _googleLtpkWrittenToHardware = false;
            LtpkProvisioningRecord rec = LoadLtpkProvisioning();
            // There is nothing to clear, so the function returns without writing the file again.
            if (rec == null || string.IsNullOrEmpty(rec.LtpkSha256))
            {
                return;
            }

            // Only the hash is cleared; the reader name, collector id, version and unit id are
            // kept in the saved record.
            rec.LtpkSha256 = "";
            if (SaveLtpkProvisioning(rec))
            {
                Console.Error.WriteLine($"[CLI] LTPK provisioning record invalidated ({reason}) — the next set_ltpk writes the secure element");
            }
        }

        private static void HandleGenEncryptedLtpk(JsonElement root)
        {
            try
            {
                // All five fields are required, and the three strings are hex-decoded before use.
                // A missing field or a wrong JSON type throws, and the reply is gen_ltpk_error.
                string kekStr = root.GetProperty("kek").GetString() ?? "";
                string ivStr = root.GetProperty("iv").GetString() ?? "";
                string ltpkStr = root.GetProperty("ltpk").GetString() ?? "";
                uint collectorId = root.GetProperty("collectorId").GetUInt32();
                uint ltpkVersion = root.GetProperty("ltpkVersion").GetUInt32();

                byte[] kek = HexStringToBytes(kekStr);
                byte[] iv = HexStringToBytes(ivStr);
                byte[] ltpk = HexStringToBytes(ltpkStr);

                GoogleVasAPI.GoogleVas gvas = GetGoogleVas();
                byte[] encrypted = gvas.GenEncryptedLtpk(kek, iv, ltpk, collectorId, ltpkVersion);

                // A null or empty result from GenEncryptedLtpk counts as failure and produces
                // gen_ltpk_failed instead of an empty hex string.
                if (encrypted != null && encrypted.Length > 0)
                {
                    string encStr = BytesToHexString(encrypted);
                    SendResponse(new { type = "ok", encryptedLtpk = encStr });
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
            // The read deadline is the requested timeout, never shorter than the Google watchdog.
            int effectiveTimeout = Math.Max(requestedTimeout, V2_GOOGLE_WATCHDOG_MS);
            ReadCycle cycle = new ReadCycle();
            _currentCycle = cycle;
            // The expected end adds up the longest waits below: up to the watchdog time for the
            // semaphore, effectiveTimeout for the read, and the 1000 ms grace period.
            _readPassExpectedEndUtc = DateTime.UtcNow.AddMilliseconds(V2_GOOGLE_WATCHDOG_MS + effectiveTimeout + 1000);
            // This return comes before the try, so the finally never runs. That is why
            // _isReadingPass is cleared here. _currentCycle has already been replaced by this
            // cycle.
            if (!_readerSemaphore.Wait(V2_GOOGLE_WATCHDOG_MS))
            {
                _isReadingPass = false;
                SendResponse(new { type = "error", code = "reader_busy", message = "Reader is busy with another operation", retryAfterMs = V2_SUCCESS_DRAIN_MS });
                return;
            }

            // The abort flag is cleared only after the reader is held; WaitForCardV2 returns
            // Aborted while the flag is set.
            _readPassAborted = false;
            bool drainBackgroundVas = false;
            ReadPassInternalResult finalResult = null;
            string vasProtocolFailureVas = null;
            try
            {
                // Pending feedback and the LED reset run while this pass holds the reader, before
                // the read task starts.
                PlayPendingFeedbackSynchronous();
                SafeResetLed();

                cycle.WaitOpenedUtc = DateTime.UtcNow;
                // The read sequence runs on the thread pool so that this thread can enforce the
                // deadline with Wait.
                var readTask = Task.Run(() =>
                {
                    return ExecuteReadPassSequence(cycle, null, null, 0);
                });

                bool taskCompleted;
                ReadPassInternalResult result;
                try
                {
                    // If the task faults within the timeout, Wait throws and only the first inner
                    // exception is reported. The finally then sees finalResult as null and
                    // drainBackgroundVas as false, so the non-gentle cleanup runs.
                    taskCompleted = readTask.Wait(effectiveTimeout);
                }
                catch (AggregateException aex)
                {
                    var aInner = aex.InnerExceptions.Count > 0 ? aex.InnerExceptions[0] : aex;
                    Console.Error.WriteLine($"[CLI] HandleReadPass exception: {aInner.Message}");
                    SendError("read_pass_error", aInner.Message);
                    return;
                }

                if (!taskCompleted)
                {
                    // Grace period: the read may complete just after the timeout — wait 1s more for the result.
                    // A faulted task counts as finished, so readTask.Result below rethrows its fault.
                    try { taskCompleted = readTask.Wait(1000); } catch { taskCompleted = true; }
                    if (taskCompleted)
                    {
                        Console.Error.WriteLine($"[CLI] HandleReadPass: Task completed within grace period (saved from false timeout)");
                    }
                }

                if (!taskCompleted)
                {
                    LogDebug($"[CLI] HandleReadPass TIMEOUT after {effectiveTimeout}ms - no card detected");
                    // Once the deadline passes, the abort flag is set, Apple VAS is aborted and
                    // disconnected, and Google VAS is aborted, before the task gets up to 3 s
                    // more.
                    _readPassAborted = true;
                    try
                    {
                        _appleVas?.Abort();
                    }
                    catch { }
                    try
                    {
                        _appleVas?.Disconnect();
                    }
                    catch { }
                    try
                    {
                        _googleVas?.Abort();
                    }
                    catch { }

                    // Late drain: the background read may still complete shortly after the abort.
                    // A success reaching here already served its card - report it and let the success drain below run.
                    bool drained = false;
                    try { drained = readTask.Wait(3000); } catch { drained = true; }
                    if (drained)
                    {
                        ReadPassInternalResult lateResult = null;
                        try { lateResult = readTask.Result; } catch { }
                        if (lateResult != null && lateResult.IsSuccess)
                        {
                            Console.Error.WriteLine($"[CLI] HandleReadPass: RECOVERED late scan result during abort drain — sending success instead of timeout");
                            // A success that was a user intervention neither drains the background
                            // tasks nor resets the protocol failure counters.
                            drainBackgroundVas = !lateResult.IsUserIntervention;
                            if (drainBackgroundVas)
                            {
                                _consecutiveAppleProtocolFailures = 0;
                                _consecutiveGoogleProtocolFailures = 0;
                            }
                            finalResult = lateResult;
                            NoteReaderInteraction(drainBackgroundVas);
                            SendResponse(lateResult.ResponseData);
                            return;
                        }
                    }
                    else
                    {
                        Console.Error.WriteLine($"[CLI] WARNING: Background read task did not finish within 3s after abort");
                    }

                    // This point is reached when the task did not finish, faulted, or finished
                    // without success. finalResult is set to a timeout error so the cleanup choice
                    // and the timing log in finally see it.
                    WaitForBackgroundVasTasks(3000);

                    cycle.DeadlineHit = true;
                    finalResult = ReadPassInternalResult.Error("timeout", $"No card detected within {effectiveTimeout}ms");
                    SendError("timeout", $"No card detected within {effectiveTimeout}ms");
                    return;
                }

                // This does not block because the task has finished. If the task faulted during
                // the grace period, Result throws AggregateException, and the outer catch replies
                // read_pass_error with that message.
                result = readTask.Result;
                finalResult = result;
                if (result.IsSuccess)
                {
                    drainBackgroundVas = !result.IsUserIntervention;
                    if (drainBackgroundVas)
                    {
                        _consecutiveAppleProtocolFailures = 0;
                        _consecutiveGoogleProtocolFailures = 0;
                    }
                    NoteReaderInteraction(drainBackgroundVas);
                    SendResponse(result.ResponseData);
                }
                else if (!string.IsNullOrEmpty(result.ErrorCode))
                {
                    if (!string.IsNullOrEmpty(result.ErrorMessage))
                    {
                        // Only an apple_error or google_error whose message names VasDecryptError
                        // or VasCommunicationError counts as a protocol failure. It marks which
                        // VAS the consecutive-failure logic in finally updates.
                        if (result.ErrorMessage.Contains("VasDecryptError") || result.ErrorMessage.Contains("VasCommunicationError"))
                        {
                            if (result.ErrorCode == "apple_error")
                            {
                                vasProtocolFailureVas = "apple";
                            }
                            else if (result.ErrorCode == "google_error")
                            {
                                vasProtocolFailureVas = "google";
                            }
                        }
                    }

                    // ErrorData prepared by the read sequence is sent as it is, in preference to a
                    // generic error built from the code and message.
                    if (result.ErrorData != null)
                    {
                        SendResponse(result.ErrorData);
                    }
                    else
                    {
                        SendError(result.ErrorCode, result.ErrorMessage ?? "Unknown error");
                    }
                }
                else
                {
                    // The task finished with neither success nor an error code.
                    SendError("no_pass", "No mobile wallet pass detected");
                }
            }
            catch (Exception ex)
            {
                SendError("read_pass_error", ex.Message);
            }
            finally
            {
                // Cleared first on every exit once the reader was taken, so it is false before the
                // cleanup waits below begin.
                _isReadingPass = false;

                if (drainBackgroundVas)
                {
                    // Wait up to 3s for background Google/Apple work to finish naturally before releasing the reader.
                    Console.Error.WriteLine("[CLI] Successful read — draining background VAS tasks (keeping instances alive)");
                    WaitForBackgroundVasTasks(3000);
                }
                else
                {
                    string gentleReason;
                    // A null finalResult, left by an exception, is never gentle, so it always gets
                    // the disconnect and abort cleanup.
                    if (IsGentleCleanupResult(finalResult, out gentleReason))
                    {
                        // Non-protocol outcomes: Abort + short drain, VAS instances are kept alive.
                        Console.Error.WriteLine($"[CLI] {gentleReason} — Abort + ≤{V2_SUCCESS_DRAIN_MS} ms drain, no VAS recreation");
                        try { _appleVas?.Abort(); } catch { }
                        try { _googleVas?.Abort(); } catch { }
                        WaitForBackgroundVasTasks(V2_SUCCESS_DRAIN_MS);
                    }
                    else
                    {
                        try
                        {
                            _appleVas?.Disconnect();
                        }
                        catch { }
                        try
                        {
                            _googleVas?.Abort();
                        }
                        catch { }

                        // Recreate only after >=2 consecutive VAS protocol failures and not right after a recent recreation.
                        if (vasProtocolFailureVas != null)
                        {
                            // For example, with a threshold of 2: the first Apple decrypt failure
                            // raises the count to 1, so there is no recreation, only an abort and
                            // a 1.5 s drain. A second failure in a row reaches 2 and recreates
                            // Apple VAS unless one was recreated recently, then resets the count
                            // to 0. If a recreation was too recent, the count keeps rising, so the
                            // next failure after that window recreates. A non-intervention success
                            // resets both counts.
                            int consecutive;
                            if (vasProtocolFailureVas == "apple")
                            {
                                _consecutiveAppleProtocolFailures++;
                                consecutive = _consecutiveAppleProtocolFailures;
                            }
                            else
                            {
                                _consecutiveGoogleProtocolFailures++;
                                consecutive = _consecutiveGoogleProtocolFailures;
                            }
                            bool cadenceMet = consecutive >= CONSECUTIVE_FAILURES_BEFORE_RECREATE;
                            bool tooSoon = VasRecentlyRecreated();
                            if (cadenceMet && !tooSoon)
                            {
                                Console.Error.WriteLine($"[CLI] VAS protocol failure ({vasProtocolFailureVas}, #{consecutive} in a row) — recreating to clear poisoned state");
                                ForceVasRecreation(vasProtocolFailureVas, 3000);
                                WaitForBackgroundVasTasks(3000);
                                if (vasProtocolFailureVas == "apple") _consecutiveAppleProtocolFailures = 0;
                                else _consecutiveGoogleProtocolFailures = 0;
                            }
                            else
                            {
                                Console.Error.WriteLine($"[CLI] VAS protocol failure ({vasProtocolFailureVas}, #{consecutive}) — NOT recreating (threshold={CONSECUTIVE_FAILURES_BEFORE_RECREATE}, tooSoon={tooSoon}); retrying with existing instance");
                                try { _appleVas?.Abort(); } catch { }
                                try { _googleVas?.Abort(); } catch { }
                                WaitForBackgroundVasTasks(1500);
                            }
                        }
                        else if (_googleGetDataTask != null && !_googleGetDataTask.IsCompleted)
                        {
                            // A still-running Google task would block the next attempt; drain it after a recent recreation, otherwise recreate the Google VAS.
                            bool recentlyRecreated = VasRecentlyRecreated();

                            // A recent recreation is not repeated; the still-running Google task
                            // is only given up to 3 s to finish.
                            if (recentlyRecreated)
                            {
                                Console.Error.WriteLine($"[CLI] Non-success cleanup: background Google task still running - draining only (recent recreation)");
                                WaitForBackgroundVasTasks(3000);
                            }
                            else
                            {
                                Console.Error.WriteLine($"[CLI] Non-success cleanup: background Google task still running - recreating Google VAS only to prevent VasBusy cascade");
                                ForceVasRecreation("google", 3000);
                                WaitForBackgroundVasTasks(3000);
                            }
                        }
                    }
                }

                // Pending/queued sounds play only after the read path has released the reader.
                PlayPendingFeedbackSynchronous();
                // Released only after all cleanup and feedback. The timing log runs after the
                // reader is free and swallows its own exceptions.
                _readerSemaphore.Release();
                LogReadTimings(cycle, finalResult);
            }
        }

        /// <summary>
        /// Outcomes whose cleanup is Abort + drain (no VAS recreation).
        /// </summary>
        private static bool IsGentleCleanupResult(ReadPassInternalResult result, out string reason)
        {
            // The out parameter must be assigned before the early return for a null result.
            reason = "";
            if (result == null) return false;
            return ReaderLogic.IsGentleCleanupResult(result.IsSuccess, result.IsUserIntervention, result.ErrorCode, result.ErrorMessage, out reason);
        }

        /// <summary>
        /// Diagnostic line per read pass: outcome, path, card-arrival and Apple/Google timings, stall counters. Stderr only.
        /// </summary>
        private static void LogReadTimings(ReadCycle c, ReadPassInternalResult r)
        {
            // DateTime.MinValue marks a timestamp that was never set and prints as "-". Likewise,
            // Ms prints "-" for negative values, which mark durations that were never measured.
            string F(DateTime utc) => utc == DateTime.MinValue ? "-" : utc.ToLocalTime().ToString("HH:mm:ss.fff");
            string Ms(double ms) => ms < 0 ? "-" : ms.ToString("F0");
            try
            {
                if (c == null || r == null) return;
                // A pass with no card, no UID timing, no Google contact and no success writes no
                // line.
                if (c.CardDetectedUtc == DateTime.MinValue && c.UidMs < 0 && !c.GoogleReachedCard && !r.IsSuccess) return; // nothing to report
                string outcome = !r.IsSuccess ? (r.ErrorCode ?? "error") : (r.IsUserIntervention ? "user_intervention" : "read");
                // detectMs runs from the moment the wait opened to the Apple callback, and is -1
                // if either timestamp is unset.
                double detectMs = (c.AppleCallbackUtc != DateTime.MinValue && c.WaitOpenedUtc != DateTime.MinValue) ? (c.AppleCallbackUtc - c.WaitOpenedUtc).TotalMilliseconds : -1;
                double appleMs = c.AppleMs;
                // When the card arrived after the wait opened, appleMs is measured from arrival
                // instead. For example, with the wait opened at 10:00:00.000, arrival at
                // 10:00:01.200 and the callback at 10:00:01.650, detectMs is 1650 and appleMs is
                // 450.
                if (c.AppleCallbackUtc != DateTime.MinValue && c.CardArrivalUtc != DateTime.MinValue && c.CardArrivalUtc > c.WaitOpenedUtc)
                {
                    appleMs = (c.AppleCallbackUtc - c.CardArrivalUtc).TotalMilliseconds;
                }
                double respondMs = c.RespondedUtc != DateTime.MinValue ? (c.RespondedUtc - c.ReceivedUtc).TotalMilliseconds : -1;
                Console.Error.WriteLine("[CLI] Read timings: outcome=" + outcome + " path=" + (c.Path.Length > 0 ? c.Path : "-")
                                        + " waitOpened=" + F(c.WaitOpenedUtc) + " cardPresentAt=" + F(c.CardArrivalUtc) + " detectMs=" + Ms(detectMs) + " appleMs=" + Ms(appleMs)
                                        + " appleDrainMs=" + Ms(c.AppleDrainMs) + " googleMs=" + Ms(c.GoogleMs) + " uidMs=" + Ms(c.UidMs) + " "
                                        + "responseMs=" + Ms(respondMs) + " deadlineHit=" + c.DeadlineHit + " atr=" + (c.Atr.Length > 0 ? c.Atr : "-") + " "
                                        + "googleStalls=" + c.GoogleStalls + " googleRetryMs=" + Ms(c.GoogleRetryMs) + " appleSkipped=" + c.AppleSkipped + " "
                                        + "timing=" + (_legacyTiming ? "legacy" : "v2") + " gate=" + (c.Gated ? "on" : "off") + " oseMs=" + Ms(c.OseMs) + "");
            }
            catch { }
        }

        /// <summary>
        /// Card detector: polls the presence monitor until a card with an ATR is present, the deadline passes,
        /// the read is aborted, or the monitor stays unhealthy for more than 3 s.
        /// </summary>
        private static CardWait WaitForCardV2(PresenceMonitor monitor, ReadCycle cycle, DateTime untilUtc, out PresenceSnapshot present)
        {
            // If the loop exits without Present or Unreachable, the out snapshot stays null.
            present = null;
            if (monitor == null) return CardWait.Unobservable; // no readers at all
            // MinValue means the monitor was last seen healthy, so no unobservable period is being
            // timed.
            DateTime unobsSince = DateTime.MinValue;
            PresenceSnapshot lastPresent = null;
            while (true)
            {
                if (cycle.IsAborted || _readPassAborted || !_running)
                {
                    return CardWait.Aborted;
                }
                PresenceSnapshot snap = monitor.Snapshot();
                if (!snap.Healthy || snap.Unavailable)
                {
                    // The first unhealthy snapshot starts the clock, and any healthy snapshot
                    // resets it. Unobservable is returned only after GATE_FAIL_OPEN_MS of
                    // continuous unhealthy snapshots.
                    if (unobsSince == DateTime.MinValue) unobsSince = DateTime.UtcNow;
                    else if ((DateTime.UtcNow - unobsSince).TotalMilliseconds > GATE_FAIL_OPEN_MS) return CardWait.Unobservable;
                }
                else
                {
                    unobsSince = DateTime.MinValue;
                    // A card counts only if it is present, not muted and has a non-empty ATR. A
                    // present card that fails either test is remembered instead.
                    if (snap.Present && !snap.Mute && snap.Atr.Length > 0)
                    {
                        present = snap;
                        return CardWait.Present;
                    }
                    // Only the latest snapshot matters: a later snapshot with no card clears the
                    // remembered one.
                    lastPresent = snap.Present ? snap : null;
                }
                // The deadline is checked after the snapshot, so a card seen on the last poll
                // before the deadline is still returned as Present.
                int waitMs = (int)(untilUtc - DateTime.UtcNow).TotalMilliseconds;
                if (waitMs <= 0)
                {
                    present = lastPresent;
                    return lastPresent == null ? CardWait.TimedOut : CardWait.Unreachable; // <- card present but muted / no ATR
                }
                PlayPendingFeedbackWhileIdle();
                // The wait ends on a new snapshot version or after at most 250 ms, so the abort
                // flags and the deadline are checked at least that often. For example, with 600 ms
                // left, the wait is 250 ms.
                monitor.WaitForUpdate(snap.Version, Math.Min(waitMs, 250));
            }
        }

        /// <summary>
        /// Plays pending feedback during the card wait when the reader is free (Wait(0) only) and no stale read holds it.
        /// </summary>
        private static void PlayPendingFeedbackWhileIdle()
        {
            bool pending;
            // The pending type is read under the lock, but the feedback itself is played outside
            // it.
            lock (_pendingFeedbackLock) { pending = _pendingFeedbackType != null; }
            if (!pending) return;
            // Wait(0) never blocks, so the card wait loop is not delayed when the reader is held.
            if (!_readerSemaphore.Wait(0)) return; // reader busy → play at release
            try
            {
                // Feedback is skipped while StaleReadHoldsReaderV2 is true, although the semaphore
                // is still released in the finally.
                if (!StaleReadHoldsReaderV2()) PlayPendingFeedbackSynchronous();
            }
            finally { _readerSemaphore.Release(); }
        }
    }
}
