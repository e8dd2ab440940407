using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GoogleVasAPI;
using CSAppleVasAPI;

namespace CalraTro
{
    /// <summary>
    /// RalriVik CLI Bridge - Reads Apple and Google cards via ralrivik-cli.exe
    /// This is a separate process to avoid .NET runtime conflicts with Google's VAS library
    /// </summary>
    partial class Program
    {
        // Constants
        private const int STD_INPUT_HANDLE = -10;
        private const uint SCARD_SCOPE_USER = 0x0000;
        private const int SCARD_S_SUCCESS = 0x00000000;
        private const int CONSECUTIVE_FAILURES_BEFORE_RECREATE = 2;
        private const int V2_APPLE_SILENT_MS = 2200;
        private const int POLLING_CHECK_INTERVAL_MS = 60000;

        // Stream handles
        private static StreamWriter _stdout;
        private static StreamWriter _stderr;
        private static StreamReader _stdin;

        // v2 read timing
        private const int V2_TRANSACTION_BUDGET_MS = 3500;
        private const int V2_GOOGLE_WATCHDOG_MS = 2000;
        private const int V2_GOOGLE_STALL_ABORT_WAIT_MS = 200;
        private const int V2_GOOGLE_STALL_DISPOSE_WAIT_MS = 300;
        private const int V2_GOOGLE_RELEASE_WAIT_MS = 300;
        private const int V2_GOOGLE_STALL_HANDLING_MS = 1000;
        private const int V2_GOOGLE_RETRY_MAX_EXTRA_MS = 2500;
        private const int V2_LATE_RESULT_WAIT_MS = 1000;
        private const int V2_SEMAPHORE_WAIT_MS = 2500;
        private const int V2_SUCCESS_DRAIN_MS = 500;
        private const int V2_OTHER_DRAIN_MS = 1000;
        private const int V2_HANDOVER_DRAIN_MS = 300;
        private const int V2_REMOVAL_HOLD_MS = 5000;
        private const int V2_SAME_CARD_WINDOW_MS = 7000;
        private const int V2_PARKED_RECHECK_MS = 30000;
        private const int V2_STALE_READ_WAIT_MS = 3000;
        private const int V2_STALE_READ_GIVE_UP_MS = 15000;
        private const int V2_PREREAD_BARRIER_MS = 1000;
        private const int V2_SETTLE_START_MS = 200;
        private const int V2_SETTLE_AFTER_MS = 300;
        private const int V2_FIELD_OFF_MS = 300;
        private const int V2_GOOGLE_REACTIVATE_COOLDOWN_MS = 10000;
        private const int V2_FIELD_BACKSTOP_MS = 4000;
        private const int V2_STALE_EMPTY_WAIT_MS = 150;
        private const int V2_STALE_REDETECT_MS = 1500;
        private const int GATE_FAIL_OPEN_MS = 3000;

        private static volatile bool _fieldOffPending;
        private static int _fieldRestoreThreads;
        private static string _iphoneReadPayload;
        private static bool _iphoneHeldLogged;
        private const string StaleCycleBy = "Presence gate";
        private static List<(string Id, BigInteger Key)> _appleHostSlots;
        private static string _appleHostSlotsFor;
        private const int V2_FEEDBACK_CONNECT_MS = 1000;
        
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int nStdHandle);
        
        [DllImport("winscard.dll")]
        private static extern int SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);
        
        [DllImport("winscard.dll")]
        private static extern int SCardReleaseContext(IntPtr hContext);
        
        [DllImport("winscard.dll", EntryPoint = "SCardListReadersW", CharSet = CharSet.Unicode)]
        private static extern int SCardListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref int pcchReaders);

        /// <summary>
        /// Cancel and dispose the current feedback token source and start a fresh one.
        /// </summary>
        private static void ResetFeedbackCts()
        {
            // Cancel comes before Dispose so that tokens already handed out see the cancellation.
            // The new source is never in a canceled state.
            _feedbackCts?.Cancel();
            _feedbackCts?.Dispose();
            _feedbackCts = new CancellationTokenSource();
        }

        /// <summary>
        /// Check if VAS was recreated recently. Used to verify that mid-read
        /// VAS recreation actually happened, preventing the warning from firing
        /// when recreation failed silently and only after reads.
        /// </summary>
        private static bool VasRecentlyRecreated()
        {
            // True only within VAS_RECREATION_MIN_INTERVAL_SECONDS after the last
            // ForceVasRecreation, which is the only place here that stamps _lastVasRecreation.
            return (DateTime.Now - _lastVasRecreation).TotalSeconds < VAS_RECREATION_MIN_INTERVAL_SECONDS;
        }

        // Parked: the detector reports parked, or a reported parked state is
        // held while awaiting card removal or during the held-card check.
        private static bool ItemParkedV2 =>
            _parked.Parked || (_awaitRemovalParkedReported && (_awaitRemovalActive || _heldCheck));
        // GateActive: the monitor only GOVERNS polling while a read pass is
        // armed (non-sticky _readerPollsForGate).
        private static bool GateActive => _presenceGate && _readerPollsForGate;

        /// <summary>
        /// The order is abort, drain, release, then null. Releasing PC/SC before the drain risks
        /// disposing under a pending native call. vasType is "apple", "google" or "both"; any other
        /// value recreates nothing but still stamps both timestamps.
        /// </summary>
        private static void ForceVasRecreation(string vasType = "both", int abortDrainMs = 3000)
        {
            bool recreateApple = vasType == "both" || vasType == "apple";
            bool recreateGoogle = vasType == "both" || vasType == "google";

            Console.Error.WriteLine($"[CLI] ForceVasRecreation({vasType}) - clearing VAS objects for fresh PC/SC contexts");

            // Phase 1: Abort both (stops background reads without releasing PC/SC)
            if (recreateApple)
            {
                try { _appleVas?.Abort(); } catch (Exception ex) { Console.Error.WriteLine($"[CLI] ForceVasRecreation: Apple Abort exception: {ex.Message}"); }
            }
            if (recreateGoogle)
            {
                try { _googleVas?.Abort(); } catch (Exception ex) { Console.Error.WriteLine($"[CLI] ForceVasRecreation: Google Abort exception: {ex.Message}"); }
            }

            // Phase 2: Wait for background tasks to self-terminate after seeing abort flag.
            // Google's VAS can be in a native PC/SC call that doesn't check the abort flag —
            // disposing while that call is pending causes a native segfault (event handle race).
            // Callers choose the window (parameter); 0 skips the wait.
            if (abortDrainMs > 0)
            {
                WaitForBackgroundVasTasks(abortDrainMs);
            }

            // Phase 3: Disconnect (releases PC/SC)
            if (recreateApple)
            {
                try { _appleVas?.Disconnect(); } catch (Exception ex) { Console.Error.WriteLine($"[CLI] ForceVasRecreation: Apple Disconnect exception: {ex.Message}"); }
            }
            if (recreateGoogle)
            {
                try { _googleVas?.Dispose(); } catch (Exception ex) { Console.Error.WriteLine($"[CLI] ForceVasRecreation: Google Dispose exception: {ex.Message}"); }
            }
            // The feedback and emulation instances are also CSAppleVas objects, so they are
            // dropped together with the Apple instance and created fresh on next use.
            if (recreateApple)
            {
                try { _feedbackVas?.Disconnect(); } catch { }
                _feedbackVas = null;
            }
            if (recreateApple)
            {
                try { _emulationVas?.Disconnect(); } catch { }
                _emulationVas = null;
            }
            if (recreateApple) _appleVas = null;
            if (recreateGoogle)
            {
                _googleVas = null;
                // A fresh Google instance starts with a clean timeout count.
                _consecutiveGoogleTimeouts = 0;
            }
            // Stamping usage keeps the idle checks in GetGoogleVas/GetAppleVas from recycling the
            // new instances at once. Stamping recreation opens the VasRecentlyRecreated window.
            _lastVasUsage = DateTime.Now;
            _lastVasRecreation = DateTime.Now;
        }

        /// <summary>
        /// Wait for background VAS tasks to complete after Abort().
        /// Google VAS native code may not respond to abort immediately —
        /// disposing while the native PC/SC call is pending causes an unmanaged
        /// event handle race and segfault. Wait with timeout, then check.
        /// </summary>
        private static void WaitForBackgroundVasTasks(int timeoutMs)
        {
            // Both fields are copied to locals so the checks and waits below act on the same task
            // objects even if the fields are reassigned meanwhile.
            Task googleTask = _googleGetDataTask;
            Task appleTask = _appleGetDataTask;
            if ((googleTask == null || googleTask.IsCompleted) && (appleTask == null || appleTask.IsCompleted))
            {
                return;
            }

            Console.Error.WriteLine($"[CLI] Waiting for background VAS tasks to release reader (max {timeoutMs}ms)...");
            DateTime waitStart = DateTime.Now;

            // Give Google priority for the abort window — it's more likely to have a stuck native call
            try
            {
                if (googleTask != null && !googleTask.IsCompleted)
                {
                    // Wait throws AggregateException if the task faulted. That is swallowed here,
                    // because only completion matters.
                    googleTask.Wait(timeoutMs);
                }
            }
            catch { }

            // Remaining budget for Apple (or same timeout if Google finished quickly)
            int elapsedMs = (int)(DateTime.Now - waitStart).TotalMilliseconds;
            // Apple always gets at least V2_SUCCESS_DRAIN_MS, even when Google used up the whole
            // window, so the total wait can exceed timeoutMs. For example, with timeoutMs 1500 and
            // Google taking 1400 ms, Apple gets max(500, 100) = 500 ms, about 1900 ms in total.
            int remainingMs = Math.Max(V2_SUCCESS_DRAIN_MS, timeoutMs - elapsedMs);
            try
            {
                if (appleTask != null && !appleTask.IsCompleted)
                {
                    appleTask.Wait(remainingMs);
                }
            }
            catch { }

            double elapsed = (DateTime.Now - waitStart).TotalMilliseconds;
            if ((googleTask == null || googleTask.IsCompleted) && (appleTask == null || appleTask.IsCompleted))
            {
                Console.Error.WriteLine($"[CLI] Background VAS tasks finished in {elapsed:F0}ms");
            }
            else
            {
                Console.Error.WriteLine($"[CLI] WARNING: Background VAS tasks still running after {elapsed:F0}ms wait");
            }

            // Clear tasks so recreation can proceed (even if one is stuck)
            _googleGetDataTask = null;
            _appleGetDataTask = null;
        }

        /// <summary>
        /// Check if a PC/SC reader is physically connected (readers on the PC).
        /// Uses a fresh SCard context on every call.
        /// </summary>
        private static bool IsReaderPhysicallyPresent()
        {
            try
            {
                IntPtr context;
                int result = SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out context);
                if (result != SCARD_S_SUCCESS)
                {
                    return false;
                }

                try
                {
                    int readersBufferLen = 0;
                    // The first call passes no buffer and only obtains the required length in
                    // characters. Zero means no readers are listed.
                    result = SCardListReaders(context, null, null, ref readersBufferLen);
                    if (result != SCARD_S_SUCCESS || readersBufferLen == 0)
                    {
                        return false;
                    }

                    // SCardListReadersW reports its length in UTF-16 characters, so the byte
                    // buffer needs two bytes per character. For example, 40 characters need 80
                    // bytes.
                    byte[] readersBuffer = new byte[readersBufferLen * 2];
                    result = SCardListReaders(context, null, readersBuffer, ref readersBufferLen);
                    if (result != SCARD_S_SUCCESS)
                    {
                        return false;
                    }

                    // The result is a multi-string: names separated by NULs and ending in a double
                    // NUL. Only the trailing NULs are trimmed, so the Contains checks below scan
                    // every reader name at once.
                    string readersStr = Encoding.Unicode.GetString(readersBuffer).Trim('\0');
                    // Look for ACS readers or our target reader
                    return readersStr.Contains("ACS") || readersStr.Contains("ACR") ||
                           readersStr.Contains("PICC") || readersStr.Contains("RalriVik");
                }
                finally
                {
                    // Runs on every path, including the early returns, so each call releases the
                    // context it established.
                    SCardReleaseContext(context);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Get or create GoogleVas, recreating if stale (idle too long) or missing
        /// Ensures stored LTPK is re-applied after VAS object recreation
        /// </summary>
        private static GoogleVas GetGoogleVas()
        {
            double idleSeconds = (DateTime.Now - _lastVasUsage).TotalSeconds;
            // Idle recycling is suppressed while a gated read pass is armed, so the instance the
            // gate is using is not replaced mid-pass.
            if (_googleVas != null && idleSeconds > VAS_IDLE_TIMEOUT_SECONDS && !GateActive)
            {
                LogDebug($"[CLI] GoogleVas idle for {idleSeconds:F0}s, recreating to prevent stale context");
                // Abort is called before Dispose so a background call sees the abort flag before
                // the native resources go away.
                try { _googleVas.Abort(); _googleVas.Dispose(); } catch { }
                _googleVas = null;
            }

            if (_googleVas == null)
            {
                LogDebug("[CLI] Creating new GoogleVas instance");
                _googleVas = new GoogleVas();

                // Re-apply stored LTPK after recreation, but only if not already written to hardware.
                // SetLtpk writes to the reader's NVM hardware — the reader retains LTPK in
                // persistent memory, so we skip the write if it was already done.
                // This saves reader NVM writes (limited lifetime) and avoids potential -508 errors
                // when LTPK is flash-written while a card is in the field.
                if (_googleStoredLtpkBytes != null && !_googleLtpkWrittenToHardware && _ltpkRewrite.MayWrite)
                {
                    Console.Error.WriteLine(_ltpkRewrite.Pending
                        ? $"[CLI] GetGoogleVas - writing LTPK to reader hardware NVM (LTPK self-heal attempt {_ltpkRewrite.Attempts + 1}/3)"
                        : "[CLI] GetGoogleVas - writing LTPK to reader hardware NVM (first write for current credentials)");
                    // Counted before the write, so a failed SetLtpk also uses up one of the
                    // attempts.
                    _ltpkRewrite.NoteAttempt();
                    if (_googleVas.SetLtpk(_googleStoredLtpkBytes, _googleStoredCollectorIdForLtpk, _googleStoredLtpkVersion))
                    {
                        _googleLtpkWrittenToHardware = true;
                        _ltpkNvmWrites++;
                        Console.Error.WriteLine($"[CLI] GetGoogleVas - LTPK hardware write successful, subsequent VAS recreations will skip NVM write");
                    }
                    else
                    {
                        Console.Error.WriteLine("[CLI] GetGoogleVas - WARNING: LTPK hardware write failed");
                    }
                }
                else if (_googleStoredLtpkBytes != null && !_googleLtpkWrittenToHardware)
                {
                    // Self-heal attempts are used up; the next set_ltpk writes the LTPK.
                    LogDebug("[CLI] GetGoogleVas - skipping LTPK NVM write (LTPK self-heal attempts used up; the next set_ltpk writes it)");
                }
                else if (_googleStoredLtpkBytes != null)
                {
                    LogDebug("[CLI] GetGoogleVas - skipping LTPK NVM write (already written for current credentials, reader hardware retains it)");
                }
            }
            // Every call resets the idle timer, and that timer is shared with GetAppleVas. Using
            // either instance keeps both from being recycled.
            _lastVasUsage = DateTime.Now;
            return _googleVas;
        }

        /// <summary>
        /// Get or create AppleVas, recreating if stale (idle too long) or missing
        /// </summary>
        private static CSAppleVas GetAppleVas()
        {
            double idleSeconds = (DateTime.Now - _lastVasUsage).TotalSeconds;
            if (_appleVas != null && idleSeconds > VAS_IDLE_TIMEOUT_SECONDS && !GateActive)
            {
                LogDebug($"[CLI] AppleVas idle for {idleSeconds:F0}s, recreating to prevent stale context");
                try { _appleVas.Disconnect(); } catch { }
                _appleVas = null;
            }

            if (_appleVas == null)
            {
                LogDebug("[CLI] Creating new CSAppleVas instance");
                _appleVas = new CSAppleVas();
            }
            _lastVasUsage = DateTime.Now;
            return _appleVas;
        }

        /// <summary>
        /// Dedicated Apple VAS for backround reads to prevent races
        /// </summary>
        private static CSAppleVas GetFeedbackVas()
        {
            // This instance is never idle-recycled here; it is cleared only by ForceVasRecreation
            // with "apple" or "both".
            if (_feedbackVas == null)
            {
                _feedbackVas = new CSAppleVas();
            }
            return _feedbackVas;
        }

        /// <summary>
        /// Parent process watchdog — exits if the host app dies unexpectedly.
        /// Uses the parent PID passed as --parent-pid argument.
        /// If the parent process is gone, this process should not continue.
        /// Checks every 1 second, distinguishes "not found" (exited)
        /// from "error" (permissions, transient), and tolerates 3 consecutive
        /// "not found" results (3s) before exiting.
        /// </summary>
        private static void StartParentWatchdog(int parentPid)
        {
            // 0 means no --parent-pid was given or it failed to parse, since TryParse leaves 0 on
            // failure, so no watchdog runs.
            if (parentPid <= 0) return;

            _stderr?.WriteLine($"[CLI] ParentWatchdog: watching parent PID {parentPid}");

            var watchdog = new Thread(() =>
            {
                int consecutiveMisses = 0;
                const int maxMissesBeforeExit = 3;
                const int checkIntervalMs = 1000;

                while (_running)
                {
                    try
                    {
                        // GetProcessById throws ArgumentException when no process has that id,
                        // which is the only case counted as a miss below. The Process object is
                        // only probed and then disposed.
                        using (var parent = Process.GetProcessById(parentPid))
                        {
                            consecutiveMisses = 0;
                        }
                    }
                    catch (ArgumentException)
                    {
                        // Process not found — parent has exited
                        consecutiveMisses++;
                        // Three misses at the 1000 ms interval means the parent has been gone for
                        // about 3 s before the process exits with code 0.
                        if (consecutiveMisses >= maxMissesBeforeExit)
                        {
                            _stderr?.WriteLine($"[CLI] ParentWatchdog: parent PID {parentPid} gone for {consecutiveMisses}s, exiting");
                            _stderr?.Flush();
                            Environment.Exit(0);
                        }
                        else
                        {
                            _stderr?.WriteLine($"[CLI] ParentWatchdog: parent PID {parentPid} not found (miss {consecutiveMisses}/{maxMissesBeforeExit}) — possibly transient, retrying");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Error reading process info (permissions, transient)
                        // Not "not found" — don't increment miss counter
                        _stderr?.WriteLine($"[CLI] ParentWatchdog: check failed: {ex.Message}");
                    }

                    Thread.Sleep(checkIntervalMs);
                }
            })
            {
                // A background thread does not keep the process alive once Main returns.
                IsBackground = true,
                Name = "ParentWatchdog"
            };

            watchdog.Start();
        }

        static void Main(string[] args)
        {
            // Parse command-line arguments
            int parentPid = 0;
            string watchdogCli = null;
            foreach (var arg in args)
            {
                if (arg.StartsWith("--parent-pid=", StringComparison.Ordinal))
                {
                    // On a bad value, parentPid stays 0 and the watchdog is skipped.
                    int.TryParse(arg.Substring("--parent-pid=".Length), out parentPid);
                }
                else if (arg == "--legacy-timing")
                {
                    _legacyTiming = true;
                }
                else if (arg.StartsWith("--google-watchdog-ms=", StringComparison.Ordinal))
                {
                    watchdogCli = arg.Substring("--google-watchdog-ms=".Length);
                }
                else if (arg == "--no-presence-gate")
                {
                    _presenceGate = false;
                }
            }
            // WALLETAP_NO_PRESENCE_GATE=1 is the per-session revert of the
            // presence gate, --no-presence-gate the argv one.
            if (System.Environment.GetEnvironmentVariable("WALLETAP_NO_PRESENCE_GATE") == "1")
                _presenceGate = false;
            // Legacy timing always turns the gate off, overriding any flag or environment setting.
            if (_legacyTiming)
                _presenceGate = false;   // the presence gate is part of the v2 timing
            // The command-line value takes precedence over the environment variable.
            // V2_GOOGLE_WATCHDOG_MS is passed as the default.
            _googleWatchdogMs = ReaderLogic.ParseGoogleWatchdogMs(
                watchdogCli ?? Environment.GetEnvironmentVariable("WALLETAP_GOOGLE_WATCHDOG_MS"),
                V2_GOOGLE_WATCHDOG_MS);
            ReaderLogic.ParseInformationalVersion(
                typeof(Program).Assembly
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
                out _cliVersion, out _cliGitSha);

            // No BOM, so the first JSON line on stdout starts directly with "{".
            Encoding utf8NoBom = new UTF8Encoding(false);
            IntPtr stdinHandle = GetStdHandle(STD_INPUT_HANDLE);

            // Open output streams. STDOUT carries the JSON responses only.
            // Libraries (Google VAS DLL Import) call Console.WriteLine, which would
            // pollute stdout, so Console output is redirected to STDERR.
            var stdoutStream = Console.OpenStandardOutput();
            var stderrStream = Console.OpenStandardError();
            _stdout = new StreamWriter(stdoutStream, utf8NoBom) { AutoFlush = true };
            _stderr = new StreamWriter(stderrStream, utf8NoBom) { AutoFlush = true };
            // Redirect NEW Console.WriteLine() calls to STDERR (debugging)
            Console.SetOut(_stderr);
            Console.SetError(_stderr);
            
            _stderr.WriteLine($"[CLI] stdin handle: 0x{stdinHandle.ToInt64():X}");

            Stream inputStream;
            // GetStdHandle returns null or INVALID_HANDLE_VALUE (-1) when no stdin is attached. In
            // that case the Console stream is used instead.
            if (stdinHandle != IntPtr.Zero && stdinHandle.ToInt64() != -1)
            {
                // ownsHandle false: disposing this stream does not close the process's stdin
                // handle.
                inputStream = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(
                    stdinHandle, ownsHandle: false), FileAccess.Read);
                _stderr.WriteLine("[CLI] Using Win32 stdin handle");
            }
            else
            {
                inputStream = Console.OpenStandardInput(); // Fallback
                _stderr.WriteLine("[CLI] Fallback to Console.OpenStandardInput");
            }
            _stdin = new StreamReader(inputStream, utf8NoBom);
            _stderr.WriteLine("[CLI] Streams initialized");

            // Start parent watchdog if PID was provided
            StartParentWatchdog(parentPid);

            // Announce build + timing mode, then signal ready. The ready message carries
            // the CLI's own identity and the client deadline for the timing mode it booted:
            // v2 = transaction budget + one bounded extra Google attempt (when the watchdog
            // or the presence gate is on) + 1000 ms margin; --legacy-timing keeps the old 9 s.
            int clientTimeoutMs = _legacyTiming
                ? 9000
                : V2_TRANSACTION_BUDGET_MS + ((_googleWatchdogMs > 0 || _presenceGate) ? V2_GOOGLE_RETRY_MAX_EXTRA_MS : 0) + V2_LATE_RESULT_WAIT_MS;
            // This is the first line written to stdout, before any command is read, so no response
            // can come before it.
            _stdout.WriteLine(JsonSerializer.Serialize(new { status = "ready", version = _cliVersion, git_sha = _cliGitSha, legacy_timing = _legacyTiming, presence_gate = _presenceGate, client_timeout_ms = clientTimeoutMs }));
            _stderr.WriteLine($"[CLI] RalriVik CLI {_cliVersion} (git {_cliGitSha}), read timing: {(_legacyTiming ? "legacy (--legacy-timing)" : "v2")}{(_legacyTiming ? "" : $", Google watchdog: {(_googleWatchdogMs > 0 ? _googleWatchdogMs + "ms" : "off")}")}{(_legacyTiming ? "" : $", Presence gate: {(_presenceGate ? "on" : "off")}")}");
            _stderr.WriteLine("[CLI] Ready message sent, entering main loop");
            _stderr.Flush();

            int commandCount = 0;
            while (_running)
            {
                try
                {
                    // ReadLine blocks until the host sends a line. null means the host closed the
                    // pipe, which ends the loop and runs the cleanup below.
                    string line = _stdin.ReadLine();
                    if (line == null)
                    {
                        _stderr.WriteLine("[CLI] stdin closed (EOF)");
                        break; // EOF
                    }

                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    commandCount++;
                    // This is a plain substring test on the raw line, so any command whose text
                    // contains "read_pass" in quotes counts as quiet.
                    bool quietCommand = line.Contains("\"read_pass\"");
                    // Keys, LTPK and KEK are not logged: any line naming one of these commands is
                    // logged as redacted.
                    bool carriesSecrets = line.Contains("\"set_ltpk\"") || line.Contains("\"gen_encrypted_ltpk\"")
                        || line.Contains("\"configure_apple\"") || line.Contains("\"configure_google\"");
                    // With reduced logging, quiet commands are logged only when the running count
                    // of all commands is a multiple of 100.
                    if (!_reducedLogging || !quietCommand || commandCount % 100 == 0)
                    {
                        LogDebug($"[CLI] cmd #{commandCount}: {(carriesSecrets ? "(payload redacted)" : line)}");
                    }

                    ProcessCommand(line);
                }
                catch (Exception ex)
                {
                    _stderr.WriteLine($"[CLI] Exception in main loop: {ex.Message}");
                    _stderr.WriteLine($"[CLI] Stack trace: {ex.StackTrace}");
                    // Continue loop
                }
            }

            _stderr.WriteLine("[CLI] Main loop exiting, cleaning up");

            // Stop the presence monitor and abort any read cycle first so their
            // background tasks stop talking to the reader.
            try { _presence?.Stop(); } catch { }
            try { _currentCycle?.Abort.Set(); } catch { }

            // Cleanup — abort in-flight background operations before disconnecting.
            // Abort signals background Google/Apple tasks to stop, then Disconnect
            // releases PC/SC. Without Abort, background threads may continue using
            // the SCard context after it's freed — causing native segfault.
            try { _appleVas?.Abort(); } catch { }
            try { _googleVas?.Abort(); } catch { }

            // Give background tasks brief time to exit after Abort signals.
            // Abort alone isn't enough — Google's GetData/GetUid may be in a
            // native PC/SC call that doesn't check the internal abort flag.
            try
            {
                Task gTask = _googleGetDataTask;
                Task aTask = _appleGetDataTask;
                // Google gets 800 ms and Apple 400 ms, so at most about 1.2 s passes before the
                // Disconnect/Dispose calls below.
                if (gTask != null && !gTask.IsCompleted) gTask.Wait(800);
                if (aTask != null && !aTask.IsCompleted) aTask.Wait(400);
            }
            catch { }

            try { _appleVas?.Disconnect(); } catch { }
            try { _googleVas?.Dispose(); } catch { }
            try { _feedbackVas?.Disconnect(); } catch { }
            try { _emulationVas?.Disconnect(); } catch { }

            // Small delay to let the reader be released
            Thread.Sleep(200);
        }

        static void ProcessCommand(string json)
        {
            try
            {
                // The document is disposed when this try block ends, so root and its elements may
                // only be used synchronously. Anything handed to a background task must be copied
                // out first, as read_pass does with its timeout.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A missing "cmd" throws KeyNotFoundException, which the JsonException handler
                // does not catch; the main loop logs it and no reply is sent. A JSON null "cmd"
                // becomes "" and ends as unknown_command.
                string cmd = root.GetProperty("cmd").GetString() ?? "";

                switch (cmd)
                {
                    case "init":
                        SendResponse(new { status = "ok", message = "initialized" });
                        break;

                    case "find_reader":
                        HandleFindReader();
                        break;

                    case "list_readers":
                        HandleListReaders();
                        break;

                    case "set_active_reader":
                        HandleSetActiveReader(root);
                        break;

                    case "configure_apple":
                        HandleConfigureApple(root);
                        break;

                    case "configure_google":
                        HandleConfigureGoogle(root);
                        break;

                    case "set_ltpk":
                        HandleSetLtpk(root);
                        break;

                    case "gen_encrypted_ltpk":
                        HandleGenEncryptedLtpk(root);
                        break;

                    case "read_pass":
                        if (_isReadingPass)
                        {
                            // busy retry_after_ms = remaining expected v2 cycle
                            // when one is known.
                            SendResponse(new { status = "error", error = "reader_busy", message = "Reader is busy with another operation", retry_after_ms = ReaderLogic.RetryAfterMs(_readPassExpectedEndUtc, DateTime.UtcNow, 200, V2_REMOVAL_HOLD_MS) });
                        }
                        else
                        {
                            // Set before the task starts, so a read_pass that arrives while this
                            // one is still being scheduled already gets reader_busy.
                            _isReadingPass = true;
                            int timeout = V2_PARKED_RECHECK_MS; // Max parked-hold wait (READER_PARKED retry)
                            // Read here on the command thread rather than inside the task, because
                            // root becomes invalid once ProcessCommand returns. A missing
                            // "timeout" keeps the 30000 ms default; one that is not a whole number
                            // is refused and clears the flag again.
                            if (root.TryGetProperty("timeout", out var t) && (t.ValueKind != JsonValueKind.Number || !t.TryGetInt32(out timeout)))
                            {
                                _isReadingPass = false;
                                SendResponse(new { status = "error", error = "invalid_parameter", message = "read_pass 'timeout' must be a whole number of milliseconds" });
                                break;
                            }
                            if (_legacyTiming)
                                Task.Run(() => HandleReadPass(timeout));
                            else
                                Task.Run(() => HandleReadPassV2(timeout));
                        }
                        break;

                    case "abort":
                        HandleAbort();
                        break;

                    case "beep":
                        HandleBeep(root);
                        break;

                    case "led":
                        HandleLed(root);
                        break;

                    case "buzzer":
                        HandleConfigureBuzzer(root);
                        break;

                    case "feedback_success":
                        LogDebug("[CLI] Received command: feedback_success");
                        HandleFeedbackSuccess();
                        break;

                    case "feedback_error":
                        LogDebug("[CLI] Received command: feedback_error");
                        HandleFeedbackError();
                        break;

                    case "feedback_warning":
                        LogDebug("[CLI] Received command: feedback_warning");
                        HandleFeedbackWarning();
                        break;

                    case "cancel_feedback":
                        LogDebug("[CLI] Received command: cancel_feedback");
                        HandleCancelFeedback();
                        break;

                    case "reset_led":
                        LogDebug("[CLI] Received command: reset_led");
                        HandleResetLed();
                        break;

                    case "ping":
                        SendResponse(new { status = "ok", message = "pong", timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
                        break;

                    case "heartbeat":
                        HandleHeartbeat();
                        break;

                    case "get_status":
                        HandleGetStatus();
                        break;

                    case "refresh":
                        HandleRefresh();
                        break;

                    case "enter_emulation":
                        HandleEnterEmulation(root);
                        break;

                    case "exit_emulation":
                        HandleExitEmulation();
                        break;

                    case "write_emulation_url":
                        HandleWriteEmulationUrl(root);
                        break;

                    case "get_emulation_status":
                        HandleGetEmulationStatus();
                        break;

                    case "get_reader_info":
                        HandleGetReaderInfo();
                        break;

                    case "quit":
                        // The loop checks _running before reading the next line, so this reply is
                        // the last one sent and cleanup follows. The watchdog thread stops as
                        // well.
                        _running = false;
                        SendResponse(new { status = "ok", message = "goodbye" });
                        break;

                    default:
                        SendError("unknown_command", $"Unknown command: {cmd}");
                        break;
                }
            }
            catch (JsonException ex)
            {
                SendError("json_parse_error", ex.Message);
            }
        }

        static void HandleFindReader()
        {
            try
            {
                // Connect to PC/SC reader to verify it is available.
                if (GetAppleVas().ConnectDirect())
                {
                    // "RalriVik" is the placeholder that IsRealReaderName rejects, so a later
                    // status call or reader interaction replaces it with the PICC reader name.
                    _currentReader = "RalriVik"; // Default name if not specified
                    _readerEverFound = true;
                    _lastReaderSuccess = DateTime.Now;
                    // Disconnect after successful read to allow native CLI to access reader
                    // VAS doesn't release PC/SC connection in same process, so we must disconnect
                    GetAppleVas().Disconnect();
                    SendResponse(new { status = "ok", reader = _currentReader });
                }
                else
                {
                    SendError("no_reader", "No compatible RalriVik reader found");
                }
            }
            catch (Exception ex)
            {
                SendError("find_reader_error", ex.Message);
            }
        }

        static void HandleGetReaderInfo()
        {
            // Get comprehensive reader info: firmware capabilities and reader name
            // This helps determine if the reader supports hardware card emulation
            // (RalriVik II 1552 has M5311, RalriVik I does not)
            //
            // IMPORTANT: All reader operations must be inside the try/catch block to
            // prevent unhandled exceptions from crashing the CLI process.

            Console.Error.WriteLine("[CLI] HandleGetReaderInfo() called");

            // Try to acquire reader semaphore with short timeout
            if (!_readerSemaphore.Wait(V2_GOOGLE_WATCHDOG_MS))
            {
                // Reader is busy (reading, emulation already active, or transitioning)
                // Return a response with firmware capability determined from reader name
                // so the UI can still make informed decisions
                Console.Error.WriteLine("[CLI] HandleGetReaderInfo - reader busy, using fallback");
                string readerNameUpper = (_currentReader ?? "").ToUpperInvariant();
                // Without a reader query, only "1552" or "RALRIVIK II" in the known name makes
                // emulation supported; an unknown name gives false.
                bool supportsFallback = readerNameUpper.Contains("1552") || readerNameUpper.Contains("RALRIVIK II");
                SendResponse(new {
                    status = "ok",
                    firmware = "",
                    reader = _currentReader ?? "",
                    supportsEmulation = supportsFallback
                });
                return;
            }

            CSAppleVas tempVas = null;
            // A separate temporary instance is used so _appleVas is left untouched. It is
            // disconnected in finally on every path.
            try
            {
                // Create VAS instance inside try/catch so construction failures are handled
                tempVas = new CSAppleVas();

                // Connect to reader for firmware query
                if (!tempVas.ConnectDirect())
                {
                    // Can't connect - determine capabilities from reader name
                    Console.Error.WriteLine("[CLI] HandleGetReaderInfo - ConnectDirect failed, determining capabilities from reader name");
                    string readerNameUpperFallback = (_currentReader ?? "").ToUpperInvariant();
                    bool supportsFallback = readerNameUpperFallback.Contains("1552") || readerNameUpperFallback.Contains("RALRIVIK II");
                    Console.Error.WriteLine($"[CLI] HandleGetReaderInfo - fallback: reader='{_currentReader}', supportsEmulation={supportsFallback}");
                    SendResponse(new {
                        status = "ok",
                        firmware = "",
                        reader = _currentReader ?? "",
                        supportsEmulation = supportsFallback
                    });
                    return;
                }

                string firmware = "";
                bool supportsEmulation = false;

                // Query firmware/capabilities via FF004800 escape command
                try
                {
                    string response;
                    // Pass "*" as success parameter to return ALL responses
                    // Otherwise only returns when String starts with "90 00" (success)
                    // We want the raw firmware data, not the status code
                    tempVas.SendEscapeCommand("FF 00 48 00 00", "*", out response);
                    Console.Error.WriteLine($"[CLI] Firmware (FF004800) response: {response}");

                    if (!string.IsNullOrEmpty(response))
                    {
                        // Parse hex response and convert to ASCII
                        // Response format: "4D 35 33 31 31 20 39 30 30 30" -> "M5311 9000"
                        // The last 4 bytes (9000) are the APDU status code, strip it
                        try
                        {
                            // Spaces and dashes are removed so both "4D 35" and "4D-35" give
                            // "4D35". With an odd digit count, the last digit is dropped by the
                            // integer division.
                            string cleaned = response.Replace(" ", "").Replace("-", "");
                            // Strip trailing 9000 status code
                            if (cleaned.Length >= 4 && cleaned.EndsWith("9000"))
                            {
                                cleaned = cleaned.Substring(0, cleaned.Length - 4);
                            }
                            byte[] bytes = new byte[cleaned.Length / 2];
                            for (int i = 0; i < bytes.Length; i++)
                            {
                                // A non-hex pair throws, and the raw response is reported instead.
                                bytes[i] = Convert.ToByte(cleaned.Substring(i * 2, 2), 16);
                            }
                            firmware = Encoding.ASCII.GetString(bytes).Trim('\0');
                            Console.Error.WriteLine($"[CLI] Decoded firmware: {firmware}");
                        }
                        catch
                        {
                            // If parsing fails, use raw response
                            firmware = response;
                            Console.Error.WriteLine($"[CLI] Using raw firmware response: {firmware}");
                        }
                    }
                }
                catch (Exception firmwareEx)
                {
                    Console.Error.WriteLine($"[CLI] Firmware query failed: {firmwareEx.Message}");
                    // Continue - we can still determine capabilities from reader name
                }

                // Determine emulation support from firmware or reader name
                // RalriVik II 1552 has M5311 specifically
                string combined = $"{firmware} {_currentReader}".ToUpperInvariant();
                // Only these two substrings decide support. For example, firmware "M5311" with
                // reader "ACR1552U" matches on "1552".
                supportsEmulation = combined.Contains("1552") || combined.Contains("RALRIVIK II");

                Console.Error.WriteLine($"[CLI] Reader info - firmware: '{firmware}', reader: '{_currentReader}', supportsEmulation: {supportsEmulation}");

                SendResponse(new
                {
                    status = "ok",
                    firmware = firmware,
                    reader = _currentReader ?? "",
                    supportsEmulation = supportsEmulation
                });
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[CLI] Exception in HandleGetReaderInfo: {ex}");
                SendError("reader_info_error", ex.Message);
            }
            finally
            {
                // Always cleanup resources to prevent reader lock
                try { tempVas?.Disconnect(); } catch { }
                _readerSemaphore.Release();
            }
        }

        static void HandleGetStatus()
        {
            // Return status with reader detection using reader operation success tracking
            // last_reader_success: seconds since last successful NFC operation (READ, UID, CONNECT, etc.)
            int secondsSinceSuccess = _lastReaderSuccess == DateTime.MinValue ? -1 : (int)(DateTime.Now - _lastReaderSuccess).TotalSeconds;

            // Calculate seconds since last VAS usage for diagnostics
            double secondsSinceVasUsage = (DateTime.Now - _lastVasUsage).TotalSeconds;

            // reader_present: the PC/SC roster currently names a PICC reader.
            string piccReader = ResolvePiccReaderName();
            bool presencePositive = !string.IsNullOrEmpty(piccReader);
            if (presencePositive)
            {
                _readerEverFound = true;
                // A real reader name already known is kept; only an empty or placeholder name is
                // replaced.
                if (!IsRealReaderName(_currentReader))
                    _currentReader = piccReader;
            }

            // Presence signals: presence_poll (null while the monitor is
            // missing or unhealthy), last_card_read = last genuine card
            // processing event, last_presence_seen = latest presence from
            // either the reader interactions or the presence monitor (UTC).
            var snap = _presence?.Snapshot();
            // The later of the two UTC timestamps wins, so either source can advance
            // last_presence_seen.
            DateTime mergedPresence = _lastPresenceUtc;
            if (snap != null && snap.LastPresentUtc > mergedPresence)
                mergedPresence = snap.LastPresentUtc;

            SendResponse(new
            {
                status = "ok",
                reader = _currentReader,
                reader_found = _readerEverFound,
                reader_present = presencePositive,
                reading = _isReadingPass,
                last_reader_success = secondsSinceSuccess,
                last_card_read = ReaderLogic.IsoUtcOrNull(_lastCardReadUtc),
                last_presence_seen = ReaderLogic.IsoUtcOrNull(mergedPresence),
                presence_poll = (snap != null && snap.Healthy) ? (bool?)snap.Present : null,
                item_parked = ItemParkedV2,
                legacy_timing = _legacyTiming,
                vas_idle_seconds = (int)secondsSinceVasUsage,
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
        }

        /// <summary>
        /// Return the reader that owns the PICC interface, chosen from the
        /// current PC/SC roster (null when none is found or listing fails).
        /// A found name is remembered as the last good observation.
        /// </summary>
        private static string ResolvePiccReaderName()
        {
            try
            {
                string resolved = ReaderLogic.SelectPiccReader(PcscInterop.ListReaders(out _));
                // Only non-empty results are remembered, so a failed or empty listing keeps the
                // previous good name for NoteReaderInteraction.
                if (!string.IsNullOrEmpty(resolved)) _piccReaderName = resolved;
                return resolved;
            }
            catch (Exception ex)
            {
                LogDebug("[CLI] ResolvePiccReaderName failed: " + ex.Message);
                return null;
            }
        }

        private static bool IsRealReaderName(string name)
        {
            // "RalriVik" is the placeholder name set by HandleFindReader and
            // NoteReaderInteraction.
            return !string.IsNullOrEmpty(name) && name != "RalriVik";
        }

        /// <summary>
        /// Record a successful reader operation: marks the reader as found,
        /// stamps last_reader_success and last_presence_seen (UTC), and
        /// last_card_read when a card was processed. A placeholder reader name
        /// is replaced by the last known PICC reader name.
        /// </summary>
        private static void NoteReaderInteraction(bool cardRead)
        {
            _readerEverFound = true;
            _lastReaderSuccess = DateTime.Now;
            _lastPresenceUtc = DateTime.UtcNow;    // successful reader operation implies presence
            if (cardRead)
                _lastCardReadUtc = DateTime.UtcNow;
            if (!IsRealReaderName(_currentReader))
                _currentReader = _piccReaderName ?? "RalriVik";
        }
        
        /// <summary>
        /// Force VAS object recreation so the reader gets fresh PC/SC contexts.
        /// 
        /// This CLI process is long-lived — Abort()+Disconnect() doesn't fully
        /// release old PC/SC contexts. VAS caches the old connection and
        /// returns null on GetData() even after field return.
        /// </summary>
        private static void HandleRefresh()
        {
            Console.Error.WriteLine("[CLI] HandleRefresh - forcing VAS object recreation");
            
            // If a read/write is actively using the reader, don't interfere
            if (!_readerSemaphore.Wait(V2_SUCCESS_DRAIN_MS))
            {
                Console.Error.WriteLine("[CLI] HandleRefresh - reader busy, skipping");
                SendResponse(new { status = "ok", message = "reader_busy", success = false });
                return;
            }
            
            try
            {
                // Stale read task still holds the reader — don't destroy VAS objects
                // under it; recreation during a GetData may cause a segfault.
                if (StaleReadHoldsReaderV2())
                {
                    Console.Error.WriteLine("[CLI] HandleRefresh - previous read task still using the reader, skipping");
                    SendResponse(new { status = "ok", message = "reader_busy", success = false });
                    return;
                }
                bool vasCallRunning = _appleGetDataTask != null && !_appleGetDataTask.IsCompleted
                    || _googleGetDataTask != null && !_googleGetDataTask.IsCompleted;
                // The instances are kept only when the gate is active, no GetData task is running
                // and the Apple instance was not marked suspect; otherwise both are rebuilt.
                if (GateActive && !vasCallRunning
                    && !_appleInstanceSuspect)
                {
                    // Presence gate with no VAS call running and a trusted Apple
                    // instance: keep the instances, a fresh Apple instance misses
                    // the first phone.
                    Console.Error.WriteLine("[CLI] HandleRefresh - presence gate: no VAS call running and the Apple instance answered last time — keeping the instances (a fresh Apple instance misses the first phone)");
                    SendResponse(new { status = "ok", message = "refreshed", success = true });
                    return;
                }
                // Cleared before recreation so the new instances start unmarked.
                _appleInstanceSuspect = false;
                // Gives background tasks up to 1500 ms to finish before the instances are
                // released.
                ForceVasRecreation("both", V2_STALE_REDETECT_MS);

                // Now connect the fresh Apple VAS instance to verify detection
                if (GetAppleVas().ConnectDirect())
                {
                    GetAppleVas().Disconnect();
                    _lastReaderSuccess = DateTime.Now;
                    Console.Error.WriteLine("[CLI] HandleRefresh - VAS objects refreshed, reader connected");
                    SendResponse(new { status = "ok", message = "refreshed", success = true });
                }
                else
                {
                    Console.Error.WriteLine("[CLI] HandleRefresh - VAS objects refreshed but reader not connected");
                    SendResponse(new { status = "ok", message = "refreshed_no_reader", success = true });
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[CLI] HandleRefresh EXCEPTION: {ex.Message}");
                // Every outcome uses status "ok"; the host tells them apart by "message".
                SendResponse(new { status = "ok", message = "refresh_error", success = false, error = ex.Message });
            }
            finally
            {
                _readerSemaphore.Release();
            }
        }

        static string ClassifyReaderSlot(string reader) => ReaderLogic.ClassifyReaderSlot(reader);
    }
}
