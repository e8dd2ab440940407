/*
 * Shared static state and small helper types for the read-pass machinery of Program. The static
 * fields hold the VAS instances and per-read results: callbacks write these results and then
 * signal a ManualResetEvent. They also hold the presence, parked and await-removal bookkeeping and
 * the escape byte sequences sent to the reader. The nested runner classes bind arguments for
 * ExecuteReadPassSequence or ExecuteGatedSequence behind a parameterless Run, so a pass can be
 * started as a delegate. ResponseLatch makes a pass answer at most once. AppleVasCall drops
 * callbacks whose generation token no longer matches _appleCallToken.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CSAppleVasAPI;
using GoogleVasAPI;

namespace CalraTro
{
    partial class Program
    {
        private static GoogleVas _googleVas = null;
        private static CSAppleVas _appleVas = null;
        private static CSAppleVas _feedbackVas = null;
        private static bool _running = true;
        private static string _currentReader = null;
        private static string _applePassId1 = null;
        private static string _applePrivateKey1 = null;
        private static string _applePassId2 = null;
        private static string _applePrivateKey2 = null;
        private static uint _googleCollectorId = 0;
        private static ushort _googleLocationId = 0;
        private static ushort _googleTerminalId = 0;
        private static string _googleMerchantName = "";
        private static ushort _googleMerchantCategory = 0;
        private static byte[] _googleStoredLtpkBytes = null;
        private static uint _googleStoredLtpkVersion = 0;
        private static uint _googleStoredCollectorIdForLtpk = 0;
        private static bool _googleLtpkWrittenToHardware = false;
        private static int _ltpkNvmWrites = 0;
        private static int _ltpkNvmSkips = 0;
        private static readonly LtpkSelfHeal _ltpkSelfHeal = new LtpkSelfHeal();
        private static readonly LtpkRewrite _ltpkRewrite = new LtpkRewrite();

        /// <summary>
        /// These Apple result fields are written by AppleVasCallback or by AppleVasCall.Start on
        /// failure; a reader should only trust them after _appleCompleteEvent has been set for the
        /// current call.
        /// </summary>
        private static CSAppleVas.ErrorCode _appleErrorCode = CSAppleVas.ErrorCode.NoError;
        private static string _appleMessage = "";
        private static long _appleTimestamp = 0;
        private static string _appleVasDataHex = "";
        private static string _appleOseResponseHex = "";
        /// <summary>
        /// A ManualResetEvent stays signalled once set, so it has to be reset before each new Apple
        /// call or the next wait returns at once.
        /// </summary>
        private static ManualResetEvent _appleCompleteEvent = new ManualResetEvent(false);

        private static GoogleVas.ErrorCode _googleErrorCode = GoogleVas.ErrorCode.VasNoError;
        private static List<GoogleVas.Record> _googleRecords = null;
        /// <summary>
        /// Same pattern for Google: _googleRecords and _googleErrorCode hold the outcome, and
        /// _googleCompleteEvent signals that they are ready; it also needs resetting between calls.
        /// </summary>
        private static ManualResetEvent _googleCompleteEvent = new ManualResetEvent(false);

        private static Task _googleGetDataTask = null;
        private static Task _appleGetDataTask = null;
        private static int _feedbackCounter = 0;
        private static CancellationTokenSource _feedbackCts = null;
        private static readonly object _feedbackLock = new object();
        private static string _pendingFeedbackType = null;
        private static DateTime _pendingFeedbackSinceUtc = DateTime.MinValue;
        private static readonly object _pendingFeedbackLock = new object();

        /// <summary>
        /// Serializes reader use across read-pass executions.
        /// </summary>
        private static readonly SemaphoreSlim _readerSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Respond clears this flag when a response is sent, so it reports whether the current pass
        /// has not yet answered.
        /// </summary>
        private static bool _isReadingPass = false;

        /// <summary>
        /// Serializes stdout writes.
        /// </summary>
        private static readonly object _stdoutLock = new object();

        /// <summary>
        /// Track consecutive Google timeouts to detect reader issues
        /// </summary>
        private static int _consecutiveGoogleTimeouts = 0;
        /// <summary>
        /// Three consecutive Google timeouts is the threshold named here for skipping Google.
        /// </summary>
        private static readonly int MAX_GOOGLE_TIMEOUTS_BEFORE_SKIP = 3;

        /// <summary>
        /// Track last successful reader operation (for detecting extended failures)
        /// </summary>
        private static DateTime _lastReaderSuccess = DateTime.MinValue;
        private static bool _readerEverFound = false;

        /// <summary>
        /// Track last VAS usage for idle detection
        /// </summary>
        private static DateTime _lastVasUsage = DateTime.Now;
        /// <summary>
        /// The idle window and the minimum recreation interval below are both 30 seconds, so
        /// recreating on idle cannot happen more than once per 30 seconds.
        /// </summary>
        private static readonly int VAS_IDLE_TIMEOUT_SECONDS = 30; // Recreate VAS after 30s idle

        /// <summary>
        /// Track last VAS recreation to avoid excessive recreation
        /// </summary>
        private static DateTime _lastVasRecreation = DateTime.Now;
        private static readonly int VAS_RECREATION_MIN_INTERVAL_SECONDS = 30; // Min 30s between recreations

        /// <summary>
        /// Track consecutive protocol failures per VAS to detect broken instances
        /// </summary>
        private static int _consecutiveAppleProtocolFailures = 0;
        private static int _consecutiveGoogleProtocolFailures = 0;

        private static bool _isEmulationMode = false;
        private static CSAppleVas _emulationVas = null;

        /// <summary>
        /// Flag to force-abort an in-flight reader operation so the CLI can accept
        /// a new getData request right away.
        /// </summary>
        private static volatile bool _readPassAborted = false;

        /// <summary>
        /// CLI's own version + git SHA.
        /// </summary>
        private static string _cliVersion = "0.0.0";
        private static string _cliGitSha = "unknown";

        private static bool _legacyTiming = false;

        /// <summary>
        /// Google VAS watchdog budget in milliseconds.
        /// </summary>
        private static int _googleWatchdogMs = 2000;
        private static bool _presenceGate = true;
        /// <summary>
        /// Marked volatile because these flags are read and written from different threads without
        /// a lock.
        /// </summary>
        private static volatile bool _readerPollsForGate = true;
        private static volatile bool _appleInstanceSuspect = false;
        private static DateTime _pollingCheckUtc = DateTime.MinValue;
        private static string _pollingStateLogged = null;
        private static DateTime _ungatedLogUtc = DateTime.MinValue;
        private static readonly AndroidPresenceMemory _knownAndroid = new AndroidPresenceMemory();
        /// <summary>
        /// The in-flight read pass.
        /// </summary>
        private static volatile ReadCycle _currentCycle = null;
        /// <summary>
        /// Wall-clock deadline of the in-flight read pass. MinValue = idle: nothing in flight.
        /// </summary>
        private static DateTime _readPassExpectedEndUtc = DateTime.MinValue;
        private static Task _lastAppleTask = null;
        private static Task _lastGoogleTask = null;
        /// <summary>
        /// Generation stamps the Apple callback so a late callback from an abandoned read
        /// cannot overwrite the current read's result.
        /// </summary>
        private static int _appleCallToken = 0;
        /// <summary>
        /// A separate generation counter for Google calls, with the same role as _appleCallToken.
        /// </summary>
        private static int _googleCallToken = 0;
        private static string _googleStatus = "";
        private static string _googleOseResponse = "";

        private static volatile PresenceMonitor _presence = null;
        private static readonly object _presenceInitLock = new object();
        private static string _piccReaderName = null;
        private static readonly ParkedDetector _parked = new ParkedDetector();
        private static DateTime _parkedRecheckUtc = DateTime.MinValue;
        private static readonly StalePresenceGuard _stale = new StalePresenceGuard();
        private static bool _parkedReportPending = false;
        private static Task<ReadPassInternalResult> _staleReadTask = null;
        private static DateTime _staleReadSinceUtc = DateTime.MinValue;

        private static bool _awaitRemovalActive = false;
        private static int _awaitRemovalPresenceId = 0;
        private static string _awaitRemovalAtr = "";
        private static DateTime _awaitRemovalUntilUtc = DateTime.MinValue;
        private static DateTime _awaitRemovalSinceUtc = DateTime.MinValue;
        private static bool _awaitRemovalParkedReported = false;
        private static string _awaitRemovalPayload = null;
        private static bool _heldCheck = false;
        private static DateTime _heldSeenUtc = DateTime.MinValue;
        private static string _lastPhysicalAtr = "";
        private static DateTime _lastPhysicalReadUtc = DateTime.MinValue;
        private static int _lastPhysicalPresenceSeq = -1;
        private static bool _readFailedPresenceSet = false;
        private static int _readFailedPresenceId = 0;
        private static string _readFailedAtr = "";
        private static DateTime _lastCardReadUtc = DateTime.MinValue;
        private static DateTime _lastPresenceUtc = DateTime.MinValue;

        private static readonly DateTime _processStartTime = DateTime.Now;
        private static readonly int SELF_RESTART_MIN_UPTIME_HOURS = 24;
        private static readonly double SELF_RESTART_MEMORY_MB_THRESHOLD = 50.0;

        private static int _logLineCount = 0;
        private static readonly int MAX_LOG_LINES_BEFORE_REDUCE = 10000;
        private static bool _reducedLogging = false;

        private static IntPtr _gateContext = IntPtr.Zero;
        private static string _gateReader = null;
        /// <summary>
        /// The two field-control escapes share their first five bytes and differ only in the last
        /// one, 0x00 versus 0x01.
        /// </summary>
        private static readonly byte[] RfOffEscape = { 0xE0, 0x00, 0x00, 0x25, 0x01, 0x00 };
        private static readonly byte[] RfOnWithPollingEscape = { 0xE0, 0x00, 0x00, 0x25, 0x01, 0x01 };
        private static readonly object _fieldLock = new object();
        private static DateTime _fieldOffSinceUtc = DateTime.MinValue;
        private static string _fieldOffBy = "Apple VAS (host)";
        private static DateTime _iphoneReadUtc = DateTime.MinValue;
        private static DateTime _googleReactivatedUtc = DateTime.MinValue;
        private static DateTime _fieldOnUtc = DateTime.MinValue;
        private static string _fieldOnBy = "";
        private static DateTime _lastFeedbackUtc = DateTime.MinValue;
        private static string _lastFeedbackHow = "";
        /// <summary>
        /// Same six-byte layout as the field escapes, with a different fourth byte.
        /// </summary>
        private static readonly byte[] LedOffEscape = { 0xE0, 0x00, 0x00, 0x29, 0x01, 0x00 };
        private static IntPtr _feedbackContext = IntPtr.Zero;
        private static int _safeResetLedCallCount = 0;
        private static int _heartbeatCount = 0;

        /// <summary>
        /// Takes the budget minus the elapsed time since start, truncated to whole milliseconds and
        /// clamped at zero. For example, a 2000 ms budget started 500 ms ago gives 1500, and one
        /// started 2500 ms ago gives 0, never a negative value. The struct is passed by ref only to
        /// avoid a copy; it is not modified.
        /// </summary>
        private static int RemainingMs(ref ReadBudget readBudget)
        {
            return Math.Max(0, readBudget.budget - (int)(DateTime.UtcNow - readBudget.start).TotalMilliseconds);
        }

        /// <summary>
        /// Everything measurable about one read pass. Every instant is stored as wall-clock UTC
        /// and every number rides in its own millisecond field; -1 = not applicable this pass.
        /// </summary>
        private sealed class ReadCycle
        {
            /// <summary>
            /// Nullable, so it stays null until an Apple outcome is recorded for this pass.
            /// </summary>
            public CSAppleVas.ErrorCode? AppleCode;
            public bool DeadlineHit;
            public bool SuppressedReadFailure;
            public bool GateUnanswered;
            public bool Quiet;
            public string HeldPayload;
            public bool Answered;
            public bool PhantomOnly;
            public bool GoogleReachedCard;
            public int GoogleStalls;
            public bool AppleSkipped;
            public bool Gated;

            /// <summary>
            /// One event per cycle lets any thread cancel this pass without touching other passes;
            /// once set it stays set.
            /// </summary>
            public readonly ManualResetEvent Abort = new ManualResetEvent(false);
            /// <summary>
            /// WaitOne(0) polls without blocking, so loops can check for abort between steps.
            /// </summary>
            public bool IsAborted { get { return Abort.WaitOne(0); } }

            /// <summary>
            /// Set when the cycle object is constructed, which makes it the reference point for the
            /// pass's other timestamps.
            /// </summary>
            public DateTime ReceivedUtc = DateTime.UtcNow;
            public DateTime WaitOpenedUtc = DateTime.MinValue;
            public DateTime CardDetectedUtc = DateTime.MinValue;
            public DateTime AppleCallbackUtc = DateTime.MinValue;
            public DateTime RespondedUtc = DateTime.MinValue;
            public DateTime CardArrivalUtc = DateTime.MinValue;
            /// <summary>
            /// All duration fields start at -1 so that an unmeasured stage can be told apart from a
            /// stage that took 0 ms.
            /// </summary>
            public double AppleMs = -1, AppleDrainMs = -1, GoogleMs = -1, UidMs = -1;
            public string Atr = "";
            public string Path = "";
            public string Stale = "";
            public double GoogleRetryMs = -1;
            public double OseMs = -1;
            public DateTime GoogleRetryUntilUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Outcome of one ExecuteReadPassSequence run.
        /// </summary>
        private class ReadPassInternalResult
        {
            public bool IsSuccess;
            public bool IsUserIntervention;
            public object ResponseData;
            public string ErrorCode;
            public string ErrorMessage;
            public object ErrorData;
            public string Payload;

            public static ReadPassInternalResult Success(object data)
            {
                // Payload is pulled by reflection from a property literally named "payload" on the
                // response object, usually an anonymous type. If data is null, has no such
                // property, or the value is not a string, Payload stays null.
                return new ReadPassInternalResult { IsSuccess = true, ResponseData = data, Payload = data?.GetType().GetProperty("payload")?.GetValue(data) as string };
            }
            public static ReadPassInternalResult ErrorWithData(string code, string message, object data)
            {
                return new ReadPassInternalResult { IsSuccess = false, ErrorCode = code, ErrorMessage = message, ErrorData = data };
            }
            public static ReadPassInternalResult UserIntervention(object data)
            {
                // IsSuccess is true here too, so callers that check only IsSuccess treat user
                // intervention as a success; IsUserIntervention is what tells the two apart.
                return new ReadPassInternalResult { IsSuccess = true, IsUserIntervention = true, ResponseData = data };
            }
            public static ReadPassInternalResult Error(string code, string message)
            {
                // Same as ErrorWithData but leaves ErrorData null.
                return new ReadPassInternalResult { IsSuccess = false, ErrorCode = code, ErrorMessage = message };
            }
        }

        private sealed class OsePreselect
        {
            public bool Reached;
            public string Uid;
            public int Rc;
            public bool ConnectFailed;
            /// <summary>
            /// Defaults to NotAWallet, so a preselect that never reached the card reads as a
            /// non-wallet answer unless it is overwritten.
            /// </summary>
            public ReaderLogic.OseAnswer Answer = ReaderLogic.OseAnswer.NotAWallet;
            public string OseHex = "";
            public string SelectSw = "";
        }

        private sealed class AppleHostOutcome
        {
            public ReadPassInternalResult Result;
            public bool Dropped;
            public int Rc;
            public bool ConnectFailed;
            public string Payload;
            public bool SameIphone;
            public bool FieldOff;
            public int FieldOffRc;
        }

        /// <summary>
        /// Wraps a cycle so the plain read sequence can run as a parameterless delegate.
        /// </summary>
        private sealed class ReadPassRunner
        {
            public ReadCycle cycle;

            internal ReadPassInternalResult Run()
            {
                // Unlike UngatedRunner, passes no fast-path ATR, no known-Android ATR and 0 for
                // the last argument.
                return ExecuteReadPassSequence(cycle, null, null, 0);
            }
        }

        private sealed class ResponseLatch
        {
            public bool responded;
            public ReadCycle cycle;
            public int timeout;
            public ReadPassInternalResult result;

            /// <summary>
            /// Only the first call sends anything; later calls, such as a timeout racing a card
            /// result, return without effect. The check and the set are not under a lock.
            /// </summary>
            internal void Respond(object data)
            {
                if (responded)
                {
                    return;
                }
                // RespondedUtc is stamped and _isReadingPass cleared before SendResponse, so both
                // already reflect the answered state while the response is being written.
                responded = true;
                cycle.RespondedUtc = DateTime.UtcNow;
                _isReadingPass = false;
                SendResponse(data);
            }

            /// <summary>
            /// Builds the error object from the timeout field; for example, a timeout of 3000
            /// produces "No card detected within 3000ms".
            /// </summary>
            internal object TimeoutResponse()
            {
                return new
                {
                    status = "error",
                    error = "timeout",
                    message = string.Format("No card detected within {0}ms", timeout)
                };
            }
        }

        private sealed class ParkedCheck
        {
            public PresenceMonitor monitor;
            public ResponseLatch latch;

            /// <summary>
            /// A one-shot check: the pending flag is consumed before any test, so a report that
            /// fails a check is not retried until something sets _parkedReportPending again. It
            /// returns true only when a card_parked answer was actually sent through the latch.
            /// </summary>
            internal bool TryReportParked()
            {
                if (!_parkedReportPending) return false;
                _parkedReportPending = false;
                // A parked presence that the stale guard flags is not reported.
                if (_stale.IsStale(_parked.PresenceId, _parked.Atr))
                {
                    return false;
                }
                // A null monitor gives a null snapshot, which the next condition treats as "do not
                // report".
                PresenceSnapshot snap = monitor?.Snapshot();
                // Reports only if the detector still says parked, the monitor is healthy, and the
                // presence id and ATR are unchanged since the detector parked. Any change means
                // the item was moved, so reporting it as left on the reader would be wrong.
                if (!_parked.Parked || snap == null || !snap.Healthy
                    || ReaderLogic.PresenceChanged(_parked.PresenceId, _parked.Atr,
                        snap.Present, snap.Empty, snap.PresenceSeq, snap.Atr))
                {
                    return false;
                }
                // The result is stored on the latch before Respond, so whoever reads latch.result
                // sees card_parked even if the response was already sent by another path and this
                // Respond does nothing.
                latch.result = ReadPassInternalResult.Error("card_parked", "Card or phone left on the reader");
                latch.Respond(new
                {
                    status = "error",
                    error = "card_parked",
                    atr = _parked.Atr,
                    message = "Card or phone left on the reader — remove it to continue scanning"
                });
                return true;
            }
        }

        private sealed class GatedRunner
        {
            public string gatedAtr;
            public int gatedSeq;
            public ParkedCheck parkedCheck;

            internal ReadPassInternalResult Run()
            {
                // The cycle and monitor come from parkedCheck and its latch, so parkedCheck and
                // its latch must be assigned before Run is called.
                return ExecuteGatedSequence(parkedCheck.latch.cycle, gatedAtr, gatedSeq, parkedCheck.monitor);
            }
        }

        private sealed class UngatedRunner
        {
            public string fastPathAtr;
            public string knownAndroidAtr;
            public ParkedCheck parkedCheck;

            internal ReadPassInternalResult Run()
            {
                // Uses the same cycle as the latch, so timings recorded by the sequence land on
                // the cycle the latch responds for.
                return ExecuteReadPassSequence(parkedCheck.latch.cycle, fastPathAtr, knownAndroidAtr, 0);
            }
        }

        private sealed class AppleVasCall
        {
            public int callToken;
            public CSAppleVas appleVasInstance;
            public CSAppleVas.GetVasDataCallback callback;

            /// <summary>
            /// Runs as the callback registered for one Apple call. If _appleCallToken has moved on
            /// since this call captured callToken, a newer read owns the shared result fields and
            /// this late result is dropped. Volatile.Read makes sure the current counter value is
            /// read across threads.
            /// </summary>
            internal void OnCallback(CSAppleVas.ErrorCode code, string message, long timeStamp, string vasDataHex, string ose)
            {
                if (callToken != Volatile.Read(ref _appleCallToken))
                {
                    LogDebug(string.Format("[CLI] Ignoring a late Apple VAS callback from an earlier read ({0})", code));
                    return;
                }
                AppleVasCallback(code, message, timeStamp, vasDataHex, ose);
            }

            internal void Start()
            {
                // The finally clears _appleGetDataTask whether GetVasData returns or throws.
                try
                {
                    // _appleOseResponseHex is passed by ref, so the call can write the OSE
                    // response hex straight into the shared static field.
                    appleVasInstance.GetVasData(callback, CSAppleVas.Protocol.Apple,
                        true, ref Program._appleOseResponseHex);
                    // Keeps the callback delegate reachable at least until GetVasData returns, so
                    // the garbage collector cannot reclaim it while the call may still invoke it.
                    GC.KeepAlive(callback);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[CLI] Apple VAS GetVasData background thread exception: {ex.Message}");
                    // An exception is reported as Timeout and the completion event is set, so a
                    // thread waiting on _appleCompleteEvent wakes instead of blocking until its
                    // own deadline.
                    _appleErrorCode = CSAppleVas.ErrorCode.Timeout;
                    _appleCompleteEvent.Set();
                }
                finally { _appleGetDataTask = null; }
            }
        }

        /// <summary>
        /// Pairs a millisecond budget with its start instant; RemainingMs derives the time left
        /// from the two.
        /// </summary>
        private struct ReadBudget
        {
            public int budget;
            public DateTime start;
        }

        private enum CardWait
        {
            Present,
            TimedOut,
            Aborted,
            Unobservable,
            Unreachable
        }

        private enum PresenceWait
        {
            Changed,
            TimedOut,
            Aborted,
            Unavailable
        }
    }
}
