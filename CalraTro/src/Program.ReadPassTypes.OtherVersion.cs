/*
 * Holds the shared static state behind pass reading in the partial Program class, plus the small
 * types that carry one read's flags, timings and results. The fields fall into groups: the VAS API
 * instances, Apple pass IDs and keys, Google collector settings and LTPK bookkeeping, per-call
 * response slots with their completion events, and the timing, presence and health counters. Both
 * completion events start unsignaled, and the reader semaphore admits one holder at a time. A few
 * fields are volatile so that reads from other threads see the latest write. ReadCycle gathers one
 * read's flags and timestamps, and ReadPassInternalResult offers four factory methods, one for
 * each kind of outcome.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GoogleVasAPI;
using CSAppleVasAPI;

namespace CalraTro
{
    internal partial class Program
    {
        // API instances
        private static GoogleVas _googleVas = null;
        private static CSAppleVas _appleVas = null;
        private static CSAppleVas _feedbackVas = null;
        private static bool _running = true;
        private static string _currentReader = null;

        // Apple Pass IDs and Private Keys stored in memory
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

        // Read response state
        private static CSAppleVasAPI.CSAppleVas.ErrorCode _appleErrorCode = CSAppleVasAPI.CSAppleVas.ErrorCode.SUCCESS;
        private static string _appleVasDataHex = "";
        private static string _appleOseResponseHex = "";

        private static string _appleMessage = "";
        private static long _appleTimestamp = 0;
        /// <summary>
        /// Starts unsignaled. Because this is a ManualResetEvent, once Set it stays signaled for
        /// every waiter until Reset is called.
        /// </summary>
        private static ManualResetEvent _appleCompleteEvent = new ManualResetEvent(false);

        private static GoogleVas.ErrorCode _googleErrorCode = GoogleVas.ErrorCode.SUCCESS;
        private static System.Collections.Generic.List<GoogleVas.Record> _googleRecords = null;
        private static ManualResetEvent _googleCompleteEvent = new ManualResetEvent(false);
        private static Task _googleGetDataTask = null;
        private static Task _appleGetDataTask = null;
        private static int _feedbackCounter = 0;

        private static System.Threading.CancellationTokenSource _feedbackCts = null;
        private static readonly object _feedbackLock = new object();
        private static string _pendingFeedbackType = null; // Protected by _pendingFeedbackLock
        private static readonly object _pendingFeedbackLock = new object();
        /// <summary>
        /// An initial and maximum count of 1 makes this a one-holder lock that also supports async
        /// waits. Calling Release while the count is already 1 throws SemaphoreFullException.
        /// </summary>
        private static readonly SemaphoreSlim _readerSemaphore = new SemaphoreSlim(1, 1);
        private static bool _isReadingPass = false;

        private static readonly object _stdoutLock = new object();

        // Consecutive Google VAS timeout tracking
        private static int _consecutiveGoogleTimeouts = 0;
        private static readonly int MAX_GOOGLE_TIMEOUTS_BEFORE_SKIP = 3;

        // Reader presence tracking
        private static DateTime _lastReaderSuccess = DateTime.MinValue;
        private static bool _readerEverFound = false;

        /// <summary>
        /// Set to the local time when the type is initialized, so the first idle or recreation
        /// check counts from process start. Starting from MinValue instead would make any interval
        /// look long elapsed.
        /// </summary>
        private static DateTime _lastVasUsage = DateTime.Now;
        private static readonly int VAS_IDLE_TIMEOUT_SECONDS = 30;
        private static DateTime _lastVasRecreation = DateTime.Now;
        private static readonly int VAS_RECREATION_MIN_INTERVAL_SECONDS = 30;  // Minimum gap between VAS object creation cycles

        private static int _consecutiveAppleProtocolFailures = 0;
        private static int _consecutiveGoogleProtocolFailures = 0;
        private static bool _isEmulationMode = false;  // If true, use emulation VAS instead of hardware
        private static CSAppleVasAPI.CSAppleVas _emulationVas = null;  // Emulation VAS instance

        private static volatile bool _readPassAborted = false;

        private static string _cliVersion = "0.0.0";
        private static string _cliGitSha = "unknown";
        private static bool _legacyTiming = false;
        private static int _googleWatchdogMs = 2000;
        private static bool _presenceGate = true;
        private static volatile bool _readerPollsForGate = true;
        private static volatile bool _appleInstanceSuspect = false;
        private static DateTime _pollingCheckUtc = DateTime.MinValue;
        private static string _pollingStateLogged = null;
        private static DateTime _ungatedLogUtc = DateTime.MinValue;
        private static readonly AndroidPresenceMemory _knownAndroid = new AndroidPresenceMemory();

        /// <summary>
        /// Outcome of waiting for a card.
        /// </summary>
        private enum CardWait
        {
            Present,
            TimedOut,
            Aborted,
            Unobservable,
            Unreachable
        }

        /// <summary>Outcome of waiting for a presence change.</summary>
        private enum PresenceWait
        {
            Changed,
            TimedOut,
            Aborted,
            Unavailable
        }

        /// <summary>
        /// Volatile, so a thread reading this reference sees the latest instance assigned by
        /// another thread rather than a cached one.
        /// </summary>
        private static volatile PresenceMonitor _presence;
        private static readonly object _presenceInitLock = new object();

        private static string _piccReaderName;
        private static readonly ParkedDetector _parked = new ParkedDetector();
        private static DateTime _parkedRecheckUtc = DateTime.MinValue;
        private static bool _parkedReportPending = false;

        private sealed class ReadCycle
        {
            /// <summary>
            /// Stays null until an Apple error code is assigned, which keeps "no code yet" distinct
            /// from ErrorCode.SUCCESS.
            /// </summary>
            public CSAppleVas.ErrorCode? AppleCode = null;
            public bool DeadlineHit = false;
            public bool SuppressedReadFailure = false;
            public bool GoogleReachedCard = false;
            public int GoogleStalls = 0;
            public bool AppleSkipped = false;
            public bool Gated = false;

            /// <summary>
            /// Polls Abort with a zero timeout, so the check never blocks. Once Abort is Set, this
            /// stays true until the event is Reset.
            /// </summary>
            public bool IsAborted { get { return Abort.WaitOne(0); } }

            public readonly ManualResetEvent Abort = new ManualResetEvent(false);
            /// <summary>
            /// Stamped when the cycle object is constructed. The other timestamps stay at MinValue
            /// until assigned.
            /// </summary>
            public DateTime ReceivedUtc = DateTime.UtcNow;
            public DateTime WaitOpenedUtc = DateTime.MinValue;
            public DateTime CardDetectedUtc = DateTime.MinValue;
            public DateTime AppleCallbackUtc = DateTime.MinValue;
            public DateTime RespondedUtc = DateTime.MinValue;
            public DateTime CardArrivalUtc = DateTime.MinValue;
            /// <summary>
            /// The durations start at -1, which no measured elapsed time can equal, so a negative
            /// value marks a step that was not timed.
            /// </summary>
            public double AppleMs = -1;
            public double AppleDrainMs = -1;
            public double GoogleMs = -1;
            public double UidMs = -1;
            public string Atr = "";
            public string Path = "";
            public double GoogleRetryMs = -1;
            public double OseMs = -1;
            public DateTime GoogleRetryUntilUtc = DateTime.MinValue;
        }
        /// <summary>
        /// Volatile, so a cycle replaced on one thread is seen by threads that read it without a
        /// lock.
        /// </summary>
        private static volatile ReadCycle _currentCycle = null;

        private static DateTime _readPassExpectedEndUtc = DateTime.MinValue;
        private static System.Threading.Tasks.Task _lastAppleTask = null;
        private static System.Threading.Tasks.Task _lastGoogleTask = null;
        private static int _appleCallToken = 0;
        private static int _googleCallToken = 0;
        private static string _googleStatus = "";
        private static string _googleOseResponse = "";

        private static Task<ReadPassInternalResult> _staleReadTask = null;
        private static DateTime _staleReadSinceUtc = DateTime.MinValue;
        private static bool _awaitRemovalActive = false;
        private static int _awaitRemovalPresenceId = 0;
        private static string _awaitRemovalAtr = "";
        private static DateTime _awaitRemovalUntilUtc = DateTime.MinValue;
        private static string _lastPhysicalAtr = "";
        private static DateTime _lastPhysicalReadUtc = DateTime.MinValue;
        private static int _lastPhysicalPresenceSeq = -1;
        private static bool _readFailedPresenceSet = false;
        private static int _readFailedPresenceId = 0;
        private static string _readFailedAtr = "";
        private static DateTime _lastCardReadUtc = DateTime.MinValue;
        private static DateTime _lastPresenceUtc = DateTime.MinValue;
        /// <summary>
        /// Captured once during static initialization, so it records process start and never
        /// changes afterwards.
        /// </summary>
        private static readonly DateTime _processStartTime = DateTime.Now;
        private static readonly int SELF_RESTART_MIN_UPTIME_HOURS = 24;
        private static readonly double SELF_RESTART_MEMORY_MB_THRESHOLD = 50d;
        private static int _logLineCount = 0;
        private static readonly int MAX_LOG_LINES_BEFORE_REDUCE = 10000;
        private static bool _reducedLogging = false;
        private static IntPtr _gateContext = IntPtr.Zero;
        private static string _gateReader = null;
        private static int _safeResetLedCallCount = 0;
        private static int _heartbeatCount = 0;

        private class ReadPassInternalResult
        {
            public bool IsSuccess;
            public bool IsUserIntervention;
            public object ResponseData;
            public string ErrorCode;
            public string ErrorMessage;
            public object ErrorData;

            /// <summary>
            /// Sets IsSuccess only. ErrorCode, ErrorMessage and ErrorData stay null.
            /// </summary>
            public static ReadPassInternalResult Success(object data)
            {
                return new ReadPassInternalResult { IsSuccess = true, ResponseData = data };
            }

            public static ReadPassInternalResult ErrorWithData(string code, string message, object data)
            {
                return new ReadPassInternalResult { IsSuccess = false, ErrorCode = code, ErrorMessage = message, ErrorData = data };
            }

            /// <summary>
            /// Also sets IsSuccess to true, so a caller that checks only IsSuccess treats this the
            /// same as Success; IsUserIntervention is the only thing that tells the two apart.
            /// </summary>
            public static ReadPassInternalResult UserIntervention(object data)
            {
                return new ReadPassInternalResult { IsSuccess = true, IsUserIntervention = true, ResponseData = data };
            }

            /// <summary>
            /// Same as ErrorWithData, but ErrorData is left null.
            /// </summary>
            public static ReadPassInternalResult Error(string code, string message)
            {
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
            /// Answer defaults to NotAWallet and OseHex to an empty string, so a preselect that
            /// never reached the card still reads as a non-wallet with no response data.
            /// </summary>
            public ReaderLogic.OseAnswer Answer = ReaderLogic.OseAnswer.NotAWallet;
            public string OseHex = "";
        }

        private sealed class AppleHostOutcome
        {
            public ReadPassInternalResult Result;
            public bool Dropped;
            public int Rc;
            public bool ConnectFailed;
        }
    }
}
