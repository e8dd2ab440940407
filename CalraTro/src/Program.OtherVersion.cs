using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CSAppleVasAPI;
using GoogleVasAPI;
using Microsoft.Win32.SafeHandles;

namespace CalraTro
{
    partial class Program
    {
        static StreamWriter _stdout;
        static StreamWriter _stderr;
        static StreamReader _stdin;

        // Bounded-wait thresholds for the v2 read flow; --legacy-timing restores the old timing.
        const int V2_TRANSACTION_BUDGET_MS = 3500;
        const int V2_GOOGLE_WATCHDOG_MS = 2000;
        const int V2_GOOGLE_STALL_ABORT_WAIT_MS = 200;
        const int V2_GOOGLE_STALL_DISPOSE_WAIT_MS = 300;
        const int V2_GOOGLE_RELEASE_WAIT_MS = 300;
        const int V2_GOOGLE_STALL_HANDLING_MS = 1000;
        const int V2_GOOGLE_RETRY_MAX_EXTRA_MS = 2500;
        const int V2_LATE_RESULT_WAIT_MS = 1000;
        const int V2_SEMAPHORE_WAIT_MS = 2500;
        const int V2_SUCCESS_DRAIN_MS = 500;
        const int V2_OTHER_DRAIN_MS = 1000;
        const int V2_HANDOVER_DRAIN_MS = 300;
        const int V2_REMOVAL_HOLD_MS = 5000;
        const int V2_SAME_CARD_WINDOW_MS = 7000;
        const int V2_PARKED_RECHECK_MS = 30000;
        const int V2_STALE_READ_WAIT_MS = 3000;
        const int V2_STALE_READ_GIVE_UP_MS = 15000;
        const int V2_PREREAD_BARRIER_MS = 1000;
        const int V2_SETTLE_START_MS = 200;
        const int V2_SETTLE_AFTER_MS = 300;
        const int GATE_FAIL_OPEN_MS = 3000;
        const int V2_APPLE_SILENT_MS = 2200;
        const int POLLING_CHECK_INTERVAL_MS = 60000;

        // Standard input handle for P/Invoke
        private const int STD_INPUT_HANDLE = -10;

        // PC/SC API Constants
        private const uint SCARD_SCOPE_USER = 0x00000000;
        private const int SCARD_S_SUCCESS = 0;

        // Self-healing reader recreation
        private const int CONSECUTIVE_FAILURES_BEFORE_RECREATE = 2;

        private static List<(string PassId, BigInteger PrivateKey)> _appleHostSlots;
        private static string _appleHostSlotsFor;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int nStdHandle);
        
        [System.Runtime.InteropServices.DllImport("winscard.dll", SetLastError = false, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [System.Runtime.InteropServices.DllImport("winscard.dll", SetLastError = false, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int SCardReleaseContext(IntPtr hContext);

        [System.Runtime.InteropServices.DllImport("winscard.dll", EntryPoint = "SCardListReadersW", SetLastError = false, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int SCardListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref int pcchReaders);

        private static bool VasRecentlyRecreated()
        {
            return (DateTime.Now - _lastVasRecreation).TotalSeconds < VAS_RECREATION_MIN_INTERVAL_SECONDS;
        }

        static void ResetFeedbackCts()
        {
            _feedbackCts?.Cancel();
            _feedbackCts?.Dispose();
            _feedbackCts = new CancellationTokenSource();
        }

        private static bool GateActive
        {
            get
            {
                return _presenceGate && _readerPollsForGate;
            }
        }

        // Force recreation of VAS objects by aborting, disconnecting, and nulling them
        // Does NOT open new PC/SC connections - that happens lazily when needed
        private static void ForceVasRecreation(string vasType = "both", int abortDrainMs = 3000)
        {
            // vasType: "apple", "google", or "both" (default)
            bool fixApple = (vasType == "both" || vasType == "apple");
            bool fixGoogle = (vasType == "both" || vasType == "google");

            Console.Error.WriteLine($"[CLI] ForceVasRecreation({vasType}) - clearing VAS objects for fresh PC/SC contexts");
            
            if (fixApple)
            {
                try {
                    _appleVas?.Abort();
                } catch (Exception ex) {
                    Console.Error.WriteLine($"[CLI] ForceVasRecreation: Apple Abort exception: {ex.Message}");
                }
            }
            if (fixGoogle)
            {
                try {
                    _googleVas?.Abort();
                } catch (Exception ex) {
                    Console.Error.WriteLine($"[CLI] ForceVasRecreation: Google Abort exception: {ex.Message}");
                }
            }
            
            // Abort comes before this drain and Disconnect or Dispose comes after it, so a
            // background GetData call can unwind before its connection is torn down.
            if (abortDrainMs > 0)
            {
                WaitForBackgroundVasTasks(abortDrainMs);
            }
            
            if (fixApple)
            {
                try { _appleVas?.Disconnect(); } 
                catch (Exception ex) { Console.Error.WriteLine($"[CLI] ForceVasRecreation: Apple Disconnect exception: {ex.Message}"); }
            }
            if (fixGoogle)
            {
                try { _googleVas?.Dispose(); } 
                catch (Exception ex) { Console.Error.WriteLine($"[CLI] ForceVasRecreation: Google Dispose exception: {ex.Message}"); }
            }

            // The feedback and emulation instances are the same CSAppleVas type as the Apple
            // reader, so they are dropped only when Apple is being recreated.
            if (fixApple)
            {
                try { _feedbackVas?.Disconnect(); } catch { }
                _feedbackVas = null;

                try { _emulationVas?.Disconnect(); } catch { }
                _emulationVas = null;
            }
            
            if (fixApple)
            {
                _appleVas = null;
            }
            if (fixGoogle)
            {
                _googleVas = null;
                // The Google timeout count belongs to the instance being thrown away, so it starts
                // again at zero with the next instance.
                _consecutiveGoogleTimeouts = 0;
            }
            
            // Setting the last-usage time stops GetGoogleVas and GetAppleVas from treating the
            // next instance as idle and recreating it again straight away.
            _lastVasUsage = DateTime.Now;
            // VasRecentlyRecreated reads this time to space recreations at least
            // VAS_RECREATION_MIN_INTERVAL_SECONDS apart.
            _lastVasRecreation = DateTime.Now;
        }

        private static void WaitForBackgroundVasTasks(int timeoutMs)
        {
            Task gTask = _googleGetDataTask;
            Task aTask = _appleGetDataTask;

            // Nothing is logged or waited for when both tasks are already done or were never
            // started.
            if ((gTask == null || gTask.IsCompleted) && (aTask == null || aTask.IsCompleted))
            {
                return;
            }

            Console.Error.WriteLine($"[CLI] Waiting for background VAS tasks to release reader (max {timeoutMs}ms)...");
            DateTime start = DateTime.Now;
            
            try
            {
                if (gTask != null && !gTask.IsCompleted)
                {
                    // A Wait that times out returns false and does not throw, so a task still
                    // running here falls through to the Apple wait.
                    gTask.Wait(timeoutMs);
                }
            }
            catch { }

            double elapsedMs = (DateTime.Now - start).TotalMilliseconds;
            // Apple gets whatever is left of the budget after the Google wait, but never less than
            // V2_SUCCESS_DRAIN_MS; with timeoutMs 1500 and Google taking 1400ms, Apple still gets
            // 500ms, not 100ms.
            int remainingMs = Math.Max(V2_SUCCESS_DRAIN_MS, timeoutMs - (int)elapsedMs);

            try
            {
                if (aTask != null && !aTask.IsCompleted)
                {
                    aTask.Wait(remainingMs);
                }
            }
            catch { }

            double totalWaitMs = (DateTime.Now - start).TotalMilliseconds;
            if ((gTask == null || gTask.IsCompleted) && (aTask == null || aTask.IsCompleted))
            {
                Console.Error.WriteLine($"[CLI] Background VAS tasks finished in {totalWaitMs:F0}ms");
            }
            else
            {
                Console.Error.WriteLine($"[CLI] WARNING: Background VAS tasks still running after {totalWaitMs:F0}ms wait");
            }
            // Both handles are cleared even when a task is still running, so later callers stop
            // waiting on a task that has been left behind.
            _googleGetDataTask = null;
            _appleGetDataTask = null;
        }

        // Check if a RalriVik/ACR/PICC reader is physically connected (lightweight PC/SC probe)
        private static bool IsReaderPhysicallyPresent()
        {
            try
            {
                IntPtr context;
                // A failed context means no PC/SC service is reachable, and that counts as no
                // reader present, not as an error.
                if (SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out context) != SCARD_S_SUCCESS)
                    return false;

                try
                {
                    int readerLen = 0;
                    // The first call passes no buffer and only asks for the length; a length of
                    // zero means no readers, so nothing more is read.
                    if (SCardListReaders(context, null, null, ref readerLen) != SCARD_S_SUCCESS || readerLen == 0)
                        return false;

                    // SCardListReaders reports its size in UTF-16 characters, not bytes, so the
                    // buffer needs two bytes per character; a 40-character list takes an 80-byte
                    // array.
                    byte[] readerNames = new byte[readerLen * 2];
                    if (SCardListReaders(context, null, readerNames, ref readerLen) != SCARD_S_SUCCESS)
                        return false;

                    // The reader list is several names, each ended by a NUL, with a final NUL
                    // after the last; trimming the NULs lets the name checks below search every
                    // reader in the list at once.
                    string readerStr = Encoding.Unicode.GetString(readerNames).Trim('\0');
                    // Look for ACS/ACR readers, the PICC Emulation reader, or a RalriVik reader
                    return readerStr.Contains("ACS") || readerStr.Contains("ACR") || readerStr.Contains("PICC") || readerStr.Contains("RalriVik");
                }
                finally
                {
                    // The context is released on every path after it was set up, including the
                    // early false returns inside the try.
                    SCardReleaseContext(context);
                }
            }
            catch
            {
                return false;
            }
        }

        private static GoogleVasAPI.GoogleVas GetGoogleVas()
        {
            // Apple and Google share one last-usage time, so using either instance keeps both from
            // being recreated as idle.
            double idleSeconds = (DateTime.Now - _lastVasUsage).TotalSeconds;
            
            // If the last VAS object was unused for a long time, its PC/SC connection
            // is likely stale (ConnectIfFree can miss readers with expired connections).
            // Recreate to force fresh PC/SC context discovery.
            if (_googleVas != null && idleSeconds > VAS_IDLE_TIMEOUT_SECONDS)
            {
                LogDebug($"[CLI] GoogleVas idle for {idleSeconds:F0}s, recreating to prevent stale context");
                try
                {
                    _googleVas.Abort();
                    _googleVas?.Dispose();
                }
                catch { }
                _googleVas = null;
            }
            
            if (_googleVas == null)
            {
                LogDebug("[CLI] Creating new GoogleVas instance");
                _googleVas = new GoogleVasAPI.GoogleVas();
                
                // The LTPK is written to reader NVM at most once per set of credentials; after a
                // failed write, _ltpkRewrite decides whether a new instance may try again, and the
                // log caps this at 3 tries.
                if (_googleStoredLtpkBytes != null && !_googleLtpkWrittenToHardware && _ltpkRewrite.MayWrite)
                {
                    Console.Error.WriteLine(_ltpkRewrite.Pending
                        ? $"[CLI] GetGoogleVas - writing LTPK to reader hardware NVM (LTPK self-heal attempt {_ltpkRewrite.Attempts + 1}/{LtpkRewrite.MaxAttempts})"
                        : $"[CLI] GetGoogleVas - writing LTPK to reader hardware NVM (first write for current credentials)");
                    // The attempt is counted before the write, so a write that throws still uses
                    // up one attempt.
                    _ltpkRewrite.NoteAttempt();
                    if (_googleVas.SetLtpk(_googleStoredLtpkBytes, _googleStoredCollectorIdForLtpk, _googleStoredLtpkVersion))
                    {
                        _googleLtpkWrittenToHardware = true;
                        _ltpkNvmWrites++;
                        Console.Error.WriteLine("[CLI] GetGoogleVas - LTPK hardware write successful, subsequent VAS recreations will skip NVM write");
                    }
                    else
                    {
                        Console.Error.WriteLine("[CLI] GetGoogleVas - WARNING: LTPK hardware write failed");
                    }
                }
                else if (_googleStoredLtpkBytes != null && !_googleLtpkWrittenToHardware)
                {
                    LogDebug("[CLI] GetGoogleVas - skipping LTPK NVM write (LTPK self-heal attempts used up; the next set_ltpk writes it)");
                }
                else if (_googleStoredLtpkBytes != null)
                {
                    LogDebug("[CLI] GetGoogleVas - skipping LTPK NVM write (already written for current credentials, reader hardware retains it)");
                }
            }
            
            _lastVasUsage = DateTime.Now;
            return _googleVas;
        }

        private static CSAppleVasAPI.CSAppleVas GetAppleVas()
        {
            double idleSeconds = (DateTime.Now - _lastVasUsage).TotalSeconds;
            
            // If the last VAS object was unused for a long time, its PC/SC connection
            // is likely stale (ConnectIfFree can miss readers with expired connections).
            // Recreate to force fresh PC/SC context discovery.
            if (_appleVas != null && idleSeconds > VAS_IDLE_TIMEOUT_SECONDS && !GateActive)
            {
                LogDebug($"[CLI] AppleVas idle for {idleSeconds:F0}s, recreating to prevent stale context");
                try
                {
                    _appleVas.Disconnect();
                }
                catch { }
                _appleVas = null;
            }
            
            if (_appleVas == null)
            {
                LogDebug("[CLI] Creating new CSAppleVas instance");
                _appleVas = new CSAppleVasAPI.CSAppleVas();
            }
            
            _lastVasUsage = DateTime.Now;
            return _appleVas;
        }

        private static CSAppleVasAPI.CSAppleVas GetFeedbackVas()
        {
            if (_feedbackVas == null)
            {
                _feedbackVas = new CSAppleVasAPI.CSAppleVas();
            }
            return _feedbackVas;
        }

        static void StartParentWatchdog(int parentPid)
        {
            // A missing or unparsable --parent-pid leaves the value 0, and then no watchdog is
            // started.
            if (parentPid <= 0) return;

            _stderr?.WriteLine($"[CLI] ParentWatchdog: watching parent PID {parentPid}");
            new Thread(() =>
            {
                // The parent counts as gone only after 3 failed lookups in a row, about 3 seconds
                // apart at 1s each; one successful lookup resets the count.
                int parentMissedChecks = 0;
                while (_running)
                {
                    try
                    {
                        using (var parentProcess = Process.GetProcessById(parentPid))
                        {
                            parentMissedChecks = 0;
                        }
                    }
                    catch (ArgumentException)
                    {
                        parentMissedChecks++;
                        if (parentMissedChecks >= 3)
                        {
                            _stderr?.WriteLine($"[CLI] ParentWatchdog: parent PID {parentPid} gone for {parentMissedChecks}s, exiting");
                            _stderr?.Flush();
                            // Exit here skips Main's finally block, so readers are not aborted or
                            // disconnected on this path.
                            Environment.Exit(0);
                        }
                        else
                        {
                            _stderr?.WriteLine($"[CLI] ParentWatchdog: parent PID {parentPid} not found (miss {parentMissedChecks}/{3}) — possibly transient, retrying");
                        }
                    }
                    catch (Exception ex)
                    {
                        _stderr?.WriteLine($"[CLI] ParentWatchdog: check failed: {ex.Message}");
                    }
                    Thread.Sleep(1000);
                }
            })
            { IsBackground = true, Name = "ParentWatchdog" }.Start();
        }

        static void Main(string[] args)
        {
            int parentPid = 0;
            try
            {
                string googleWatchdogArg = null;
                string presenceGateArg = null;
                foreach (var arg in args)
                {
                    if (arg.StartsWith("--parent-pid=", StringComparison.Ordinal))
                        int.TryParse(arg.Substring("--parent-pid=".Length), out parentPid);
                    else if (arg == "--legacy-timing")
                        _legacyTiming = true;
                    else if (arg.StartsWith("--google-watchdog-ms=", StringComparison.Ordinal))
                        googleWatchdogArg = arg.Substring("--google-watchdog-ms=".Length);
                    else if (arg == "--no-presence-gate")
                        _presenceGate = false;
                }
                if (Environment.GetEnvironmentVariable("WALLETAP_NO_PRESENCE_GATE") == "1")
                    _presenceGate = false;
                // --legacy-timing turns the presence gate off
                if (_legacyTiming) _presenceGate = false;
                _googleWatchdogMs = ReaderLogic.ParseGoogleWatchdogMs(
                    googleWatchdogArg ?? Environment.GetEnvironmentVariable("WALLETAP_GOOGLE_WATCHDOG_MS"),
                    V2_GOOGLE_WATCHDOG_MS);

                var informational = typeof(Program).Assembly
                    .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                ReaderLogic.ParseInformationalVersion(informational, out _cliVersion, out _cliGitSha);
                
                // Writers and the reader use UTF-8 without a BOM, so the host's first JSON line
                // does not start with a byte-order mark.
                var utf8NoBom = new UTF8Encoding(false);
                // GetStdHandle(-10) is authoritative when the process was spawned with an explicit STARTUPINFO hStdInput
                IntPtr stdinHandle = GetStdHandle(STD_INPUT_HANDLE);
                Stream stdout = Console.OpenStandardOutput();
                Stream stderr = Console.OpenStandardError();
                _stdout = new StreamWriter(stdout, utf8NoBom) { AutoFlush = true };
                _stderr = new StreamWriter(stderr, utf8NoBom) { AutoFlush = true };
                
                // Redirect Console.Error/Out to our stderr so DLLs that write to Console cannot corrupt the JSON stdout protocol
                Console.SetOut(_stderr);
                Console.SetError(_stderr);
                _stderr.WriteLine($"[CLI] stdin handle: 0x{stdinHandle.ToInt64():X}");
                Stream stdin;
                // A zero handle or INVALID_HANDLE_VALUE (-1) means no usable inherited handle, so
                // the Console stream is used instead.
                if (stdinHandle != IntPtr.Zero && stdinHandle.ToInt64() != -1)
                {
                    // ownsHandle is false because the handle belongs to the process, not to this
                    // stream, and disposing the stream must not close it.
                    var hStdIn = new SafeFileHandle(stdinHandle, ownsHandle: false);
                    stdin = new FileStream(hStdIn, FileAccess.Read);
                    _stderr.WriteLine($"[CLI] Using Win32 stdin handle");
                }
                else
                {
                    stdin = Console.OpenStandardInput();
                    _stderr.WriteLine($"[CLI] Fallback to Console.OpenStandardInput");
                }
                _stdin = new StreamReader(stdin, utf8NoBom);
                
                _stderr.WriteLine("[CLI] Streams initialized");

                StartParentWatchdog(parentPid);

                // Ready message includes the transaction budget hint
                int hintTransactionBudgetMs = _legacyTiming ? 9000 : V2_TRANSACTION_BUDGET_MS
                    + ((_googleWatchdogMs > 0 || _presenceGate) ? V2_GOOGLE_RETRY_MAX_EXTRA_MS : 0)
                    + V2_LATE_RESULT_WAIT_MS;
                SendResponse(new
                {
                    status = "ready", version = _cliVersion, gitSha = _cliGitSha, legacyTiming = _legacyTiming, presenceGate = _presenceGate,
                    transactionBudgetMs = hintTransactionBudgetMs
                });
                _stderr.WriteLine($"[CLI] RalriVik CLI {_cliVersion} (git {_cliGitSha}), read timing: " + (_legacyTiming ? "legacy (--legacy-timing)" : "v2") +
                    (_legacyTiming ? "" : $", Google watchdog: {(_googleWatchdogMs > 0 ? _googleWatchdogMs + "ms" : "off")}") +
                    (_legacyTiming ? "" : $", Presence gate: {(_presenceGate ? "on" : "off")}"));
                _stderr.WriteLine("[CLI] Ready message sent, entering main loop");
                _stderr.Flush();
                
                int commandCount = 0;
                while (_running)
                {
                    try
                    {
                        string line = _stdin.ReadLine();
                        if (line == null)
                        {
                            _stderr.WriteLine("[CLI] stdin closed (EOF)");
                            break;
                        }
                        if (string.IsNullOrWhiteSpace(line)) continue;

                        commandCount++;
                        bool isReadPass = line.Contains("\"read_pass\"");
                        // Only the command name is matched, so any line that mentions one of these
                        // names is logged as redacted, even if it is not that command.
                        bool carriesSecrets = line.Contains("\"set_ltpk\"") || line.Contains("\"gen_encrypted_ltpk\"")
                            || line.Contains("\"configure_apple\"") || line.Contains("\"configure_google\"");
                        // With reduced logging, read_pass lines are logged only on every 100th
                        // command; every other command is always logged.
                        if (!_reducedLogging || !isReadPass || (commandCount % 100) == 0)
                            LogDebug($"[CLI] cmd #{commandCount}: {(carriesSecrets ? "(payload redacted)" : line)}");
                            
                        ProcessCommand(line);
                    }
                    catch (Exception ex)
                    {
                        _stderr.WriteLine($"[CLI] Exception in main loop: {ex.Message}");
                        _stderr.WriteLine($"[CLI] Stack trace: {ex.StackTrace}");
                    }
                }
                _stderr.WriteLine("[CLI] Main loop exiting, cleaning up");
            }
            finally
            {
                // Kill GVAS and Apple PollSubmit tasks, release readers
                try { _presence?.Stop(); } catch { }
                // The current cycle is signalled first, then Abort is called and the background
                // tasks get a short wait, before connections are closed; that is the same abort,
                // drain, disconnect order used in ForceVasRecreation.
                try { _currentCycle?.Abort.Set(); } catch { }
                try { _appleVas?.Abort(); } catch { }
                try { _googleVas?.Abort(); } catch { }
                try {
                    Task gt = _googleGetDataTask; Task at = _appleGetDataTask;
                    if (gt != null && !gt.IsCompleted) gt.Wait(800);
                    if (at != null && !at.IsCompleted) at.Wait(400);
                } catch { }
                try { _appleVas?.Disconnect(); } catch { }
                try { _googleVas?.Dispose(); } catch { }
                try { _feedbackVas?.Disconnect(); } catch { }
                try { _emulationVas?.Disconnect(); } catch { }
                // The short sleep gives the stream writes and reader release time to finish before
                // the process exits.
                Thread.Sleep(200);
            }
        }

        static void ProcessCommand(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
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
                        // The busy check and the flag set both run on the main loop's thread, so
                        // two read_pass commands cannot both start. The flag is cleared by the
                        // read handler.
                        if (_isReadingPass)
                        {
                            SendResponse(new
                            {
                                status = "error",
                                errorCode = "reader_busy",
                                message = "Reader is busy with another operation",
                                retryAfterMs = ReaderLogic.RetryAfterMs(_readPassExpectedEndUtc, DateTime.UtcNow, 200, V2_REMOVAL_HOLD_MS)
                            });
                        }
                        else
                        {
                            _isReadingPass = true;
                            // With no timeout given, a read waits for V2_PARKED_RECHECK_MS
                            // (30000ms).
                            int timeout = V2_PARKED_RECHECK_MS;
                            if (root.TryGetProperty("timeout", out var timeoutElement))
                            {
                                // A timeout that is not a whole number that fits an int is
                                // refused, and the flag is cleared again.
                                if (timeoutElement.ValueKind != JsonValueKind.Number || !timeoutElement.TryGetInt32(out timeout))
                                {
                                    _isReadingPass = false;
                                    SendResponse(new { status = "error", errorCode = "invalid_parameter", message = "read_pass 'timeout' must be a whole number of milliseconds" });
                                    break;
                                }
                            }
                            if (_legacyTiming)
                            {
                                // The read runs off the command thread, so abort, status and
                                // feedback commands can still be handled while it waits for a
                                // card.
                                Task.Run(() => HandleReadPass(timeout));
                            }
                            else
                            {
                                Task.Run(() => HandleReadPassV2(timeout));
                            }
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
                        _running = false;
                        SendResponse(new { status = "ok", message = "goodbye" });
                        break;
                        
                    default:
                        SendError("unknown_command", "Unknown command: " + cmd);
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
                var ok = GetAppleVas().ConnectDirect();
                if (ok)
                {
                    // The API does not return the reader's name, so a placeholder name is stored;
                    // IsRealReaderName treats it as not real, and it is replaced later once a
                    // PC/SC name is known.
                    _currentReader = "RalriVik";  // Default name, actual name not exposed by API
                    _readerEverFound = true;
                    _lastReaderSuccess = DateTime.Now;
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
            Console.Error.WriteLine("[CLI] HandleGetReaderInfo() called");
            
            // When the reader is busy for longer than the wait, the reply uses the reader name
            // alone and firmware is empty, so the host never blocks.
            if (!_readerSemaphore.Wait(V2_GOOGLE_WATCHDOG_MS))
            {
                Console.Error.WriteLine("[CLI] HandleGetReaderInfo - reader busy, using fallback");
                string reader = (_currentReader ?? "").ToUpperInvariant();
                bool supportsEmulation = reader.Contains("1552") || reader.Contains("RALRIVIK II");
                SendResponse(new { status = "ok", firmware = "", reader = _currentReader ?? "", supportsEmulation = supportsEmulation });
                return;
            }
            
            CSAppleVasAPI.CSAppleVas freshVas = null;
            try
            {
                // A separate instance is used so the shared Apple and Google instances keep their
                // own connections.
                freshVas = new CSAppleVasAPI.CSAppleVas();
                if (!freshVas.ConnectDirect())
                {
                    Console.Error.WriteLine("[CLI] HandleGetReaderInfo - ConnectDirect failed, determining capabilities from reader name");
                    string reader = (_currentReader ?? "").ToUpperInvariant();
                    bool supportsEmulation = reader.Contains("1552") || reader.Contains("RALRIVIK II");
                    Console.Error.WriteLine($"[CLI] HandleGetReaderInfo - fallback: reader='{_currentReader}', supportsEmulation={supportsEmulation}");
                    SendResponse(new { status = "ok", firmware = "", reader = _currentReader ?? "", supportsEmulation = supportsEmulation });
                    return;
                }

                string fw = "";
                bool supportsEmu = false;
                try
                {
                    freshVas.SendEscapeCommand("FF 00 48 00 00", "*", out var firmwareResponse);
                    Console.Error.WriteLine($"[CLI] Firmware (FF004800) response: {firmwareResponse}");
                    if (!string.IsNullOrEmpty(firmwareResponse))
                    {
                        try
                        {
                            string hex = firmwareResponse.Replace(" ", "").Replace("-", "");
                            // A trailing 9000 is the ISO 7816 success status word and is not part
                            // of the firmware text, so it is dropped before decoding.
                            if (hex.Length >= 4 && hex.EndsWith("9000"))
                            {
                                hex = hex.Substring(0, hex.Length - 4);
                            }
                            // An odd number of hex digits loses its last digit; a digit that is
                            // not hex throws, and the raw response is used instead.
                            byte[] bytes = new byte[hex.Length / 2];
                            for (int i = 0; i < bytes.Length; i++)
                            {
                                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                            }
                            fw = System.Text.Encoding.ASCII.GetString(bytes).Trim('\0');
                            Console.Error.WriteLine($"[CLI] Decoded firmware: {fw}");
                        }
                        catch
                        {
                            fw = firmwareResponse;
                            Console.Error.WriteLine($"[CLI] Using raw firmware response: {fw}");
                        }
                    }
                }
                catch (Exception queryEx)
                {
                    Console.Error.WriteLine($"[CLI] Firmware query failed: {queryEx.Message}");
                }

                // Firmware text and reader name are checked together, so either one naming a 1552
                // or RalriVik II is enough to turn on emulation.
                string combined = (fw + " " + _currentReader).ToUpperInvariant();
                supportsEmu = combined.Contains("1552") || combined.Contains("RALRIVIK II");
                
                Console.Error.WriteLine($"[CLI] Reader info - firmware: '{fw}', reader: '{_currentReader}', supportsEmulation: {supportsEmu}");
                SendResponse(new { status = "ok", firmware = fw, reader = _currentReader ?? "", supportsEmulation = supportsEmu });
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[CLI] Exception in HandleGetReaderInfo: {ex}");
                SendError("reader_info_error", ex.Message);
            }
            finally
            {
                try { freshVas?.Disconnect(); } catch { }
                // The semaphore is released here only on the path where Wait succeeded; the busy
                // path returns before this try is entered.
                _readerSemaphore.Release();
            }
        }

        static void HandleGetStatus()
        {
            // Lightweight status check - just report if we have a reader
            int secondsSinceReader = _lastReaderSuccess == DateTime.MinValue
                ? -1
                : (int)(DateTime.Now - _lastReaderSuccess).TotalSeconds;
            double idleSeconds = (DateTime.Now - _lastVasUsage).TotalSeconds;

            // Physical reader presence (PC/SC enumeration)
            string picc = ResolvePiccReaderName();
            bool readerPresent = !string.IsNullOrEmpty(picc);
            if (readerPresent)
            {
                _readerEverFound = true;
                if (!IsRealReaderName(_currentReader))
                    _currentReader = picc; // improve a synthetic "RalriVik" label over time
            }

            // Presence = newest of monitor watch signal and recent reader interactions
            PresenceSnapshot ps = _presence?.Snapshot();
            DateTime lastP = _lastPresenceUtc;
            // The newer of the two times is used: the presence monitor's last sighting, or the
            // last successful interaction.
            if (ps != null && ps.LastPresentUtc > lastP)
                lastP = ps.LastPresentUtc;

            SendResponse(new
            {
                status = "ok",
                currentReader = _currentReader,
                readerEverFound = _readerEverFound,
                readerPresent = readerPresent,
                isReading = _isReadingPass,
                secondsSinceReader = secondsSinceReader,
                lastCardReadAt = ReaderLogic.IsoUtcOrNull(_lastCardReadUtc),
                lastPresenceAt = ReaderLogic.IsoUtcOrNull(lastP),
                cardPresent = (ps != null && ps.Healthy) ? (bool?)ps.Present : null,
                parked = _parked.Parked,
                legacyTiming = _legacyTiming,
                vasIdleSeconds = (int)idleSeconds,
                serverTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
        }

        /// <summary>Selects the PICC reader from the PC/SC reader list and remembers its name.</summary>
        static string ResolvePiccReaderName()
        {
            try
            {
                string name = ReaderLogic.SelectPiccReader(PcscInterop.ListReaders(out _));
                // A failed lookup leaves the last good PICC name in place, so
                // NoteReaderInteraction can still use it.
                if (!string.IsNullOrEmpty(name))
                    _piccReaderName = name;
                return name;
            }
            catch (Exception ex)
            {
                LogDebug("[CLI] ResolvePiccReaderName failed: " + ex.Message);
                return null;
            }
        }

        static bool IsRealReaderName(string name)
        {
            return !string.IsNullOrEmpty(name) && name != "RalriVik";
        }

        // Successful reader interactions update presence and reader state.
        static void NoteReaderInteraction(bool cardRead)
        {
            _readerEverFound = true;
            _lastReaderSuccess = DateTime.Now;
            _lastPresenceUtc = DateTime.UtcNow;
            if (cardRead)
                _lastCardReadUtc = DateTime.UtcNow;
            if (!IsRealReaderName(_currentReader))
                _currentReader = _piccReaderName ?? "RalriVik";
        }

        static void HandleRefresh()
        {
            Console.Error.WriteLine("[CLI] HandleRefresh - forcing VAS object recreation");
            
            if (!_readerSemaphore.Wait(V2_SUCCESS_DRAIN_MS))
            {
                Console.Error.WriteLine("[CLI] HandleRefresh - reader busy, skipping");
                SendResponse(new { status = "ok", message = "reader_busy", success = false });
                return;
            }
            
            try
            {
                // A read task from an earlier cycle may still hold the reader after the semaphore
                // is free; tearing the instances down under it is avoided.
                if (StaleReadHoldsReaderV2())
                {
                    Console.Error.WriteLine("[CLI] HandleRefresh - previous read task still using the reader, skipping");
                    SendResponse(new { status = "ok", message = "reader_busy", success = false });
                    return;
                }
                bool taskActive = (_appleGetDataTask != null && !_appleGetDataTask.IsCompleted) || 
                                  (_googleGetDataTask != null && !_googleGetDataTask.IsCompleted);
                // With the gate on, instances are kept only when no VAS call is running and the
                // Apple instance is not marked suspect; otherwise both are rebuilt.
                if (GateActive && !taskActive && !_appleInstanceSuspect)
                {
                    Console.Error.WriteLine("[CLI] HandleRefresh - presence gate: no VAS call running and the Apple instance answered last time — keeping the instances (a fresh Apple instance misses the first phone)");
                    SendResponse(new { status = "ok", message = "refreshed", success = true });
                    return;
                }
                // The suspect flag is cleared before recreation, since the new instance has not
                // failed yet.
                _appleInstanceSuspect = false;
                ForceVasRecreation("both", 1500);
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
                    // success is true here because the instances were rebuilt; only whether the
                    // reader connected differs.
                    SendResponse(new { status = "ok", message = "refreshed_no_reader", success = true });
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[CLI] HandleRefresh EXCEPTION: {ex.Message}");
                // Errors are still sent with status "ok" and told apart by message and success, so
                // the host reads refresh replies one way.
                SendResponse(new { status = "ok", message = "refresh_error", success = false, error = ex.Message });
            }
            finally
            {
                _readerSemaphore.Release();
            }
        }


        static string ClassifyReaderSlot(string reader)
        {
            return ReaderLogic.ClassifyReaderSlot(reader);
        }

        static void HandleSetActiveReader(JsonElement root)
        {
            // Lets the host app pin the reader it chose instead of relying on the CLI's own
            // priority heuristic. `reader` is the exact name as returned by list_readers;
            // the response reports the slot derived from that name.
            if (!root.TryGetProperty("reader", out var readerEl) || readerEl.ValueKind != JsonValueKind.String)
            {
                SendError("invalid_parameter", "set_active_reader requires a 'reader' string");
                return;
            }
            var readerName = readerEl.GetString() ?? "";
            if (string.IsNullOrWhiteSpace(readerName))
            {
                SendError("invalid_parameter", "set_active_reader 'reader' was empty");
                return;
            }
            // The name is stored as given and not checked against the PC/SC list; from then on
            // IsRealReaderName keeps it from being replaced by a name found automatically.
            _currentReader = readerName;
            _readerEverFound = true;
            Console.Error.WriteLine($"[CLI] set_active_reader -> '{readerName}' (slot={ClassifyReaderSlot(readerName)})");
            SendResponse(new { status = "ok", reader = _currentReader, slot = ClassifyReaderSlot(readerName) });
        }
    }
}
