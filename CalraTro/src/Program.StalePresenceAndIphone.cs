/*
 * Handles the slow edges of a reader session. It clears a stale presence by switching the RF field
 * off briefly and logging what the slot reports afterwards. It stops a card or iPhone that stays
 * on the reader from being reported twice. It also runs the read order Apple VAS, then Google
 * Smart Tap, then the card UID, with an in-process Apple route. CycleStalePresenceV2 hands
 * ReportStaleCycleV2 to FieldOffBrieflyV2 as its callback, and that report may follow the presence
 * through NoteStalePresenceGoneV2. All methods share static state: the _stale tracker, the
 * _presence monitor, the _awaitRemoval* hold fields, the _iphoneRead* fields, _heldCheck and the
 * gate context, and long steps check ReadCancelled between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;

namespace CalraTro
{
    partial class Program
    {
        // Switches the field off briefly on a stale presence and reports the
        // verdict: which presence this is, what PC/SC says now, and whether
        // the slot ends up empty. Returns false when the field could not be
        // switched.
        private static bool CycleStalePresenceV2(ReadCycle cycle, StaleTrigger trigger, int seq, string atr, int rc, string uid, int attempts)
        {
            // Captured once before the field switch; it is the fallback off time and the reference
            // for how long the card sat on the reader in the log line.
            DateTime now = DateTime.UtcNow;
            int goneRc; string readers;
            // The switch result and its rc go to FieldOffBrieflyV2 together with a
            // trigger-specific follow-up text, and ReportStaleCycleV2 is passed as the callback
            // that gets whether the field came back on.
            bool goneOff = FieldOffBrieflyV2(SwitchFieldOffOnCardV2(out goneRc, out readers, true),
                goneRc, StaleCycleBy, "to clear a stale presence",
                trigger == StaleTrigger.Unanswered ? string.Format("tried again in {0}s if it stays", 5) : "the card is read by its UID",
                (fieldOn) => ReportStaleCycleV2(fieldOn, seq, atr));
            // DateTime.MinValue is the "never happened" marker. Otherwise the age is shown with
            // one decimal, so a time 2.34s back prints "2.3s ago".
            string Ago(DateTime utc) { return utc == DateTime.MinValue ? "never" : string.Format("{0:F1}s ago", (DateTime.UtcNow - utc).TotalSeconds); }
            // When the field went off, the recorded off moment is used; otherwise the time taken
            // before the switch stands in, so NoteAttempt always gets a concrete time.
            DateTime offTime = goneOff ? _fieldOffSinceUtc : now;
            // The attempt is recorded before the early return, so the tracker sees failed switches
            // as well as successful ones.
            _stale.NoteAttempt(trigger, seq, atr, cycle.CardArrivalUtc, offTime, goneOff);
            if (!goneOff)
            {
                // A failed switch returns without the verdict line; the caller learns of it only
                // through the false result.
                return false;
            }
            // Kept as the slot label when no presence monitor exists, because the wait below needs
            // one.
            string slot = "presence not observable";
            PresenceMonitor mon = _presence;
            if (mon != null)
            {
                // Polls the monitor until it reports an empty slot or this deadline passes.
                DateTime until = DateTime.UtcNow.AddMilliseconds(V2_STALE_EMPTY_WAIT_MS);
                while (true)
                {
                    PresenceSnapshot s = mon.Snapshot();
                    // Only a healthy, available snapshot that reports Empty counts. Unhealthy or
                    // unavailable snapshots keep the loop waiting until the deadline.
                    if (s.Healthy && !s.Unavailable && s.Empty)
                    {
                        // Measured from the moment the field went off and clamped at zero, so a
                        // clock skew never prints a negative time.
                        slot = string.Format("slot empty after {0:F0}ms", Math.Max(0.0, (DateTime.UtcNow - offTime).TotalMilliseconds));
                        break;
                    }
                    int left = (int)(until - DateTime.UtcNow).TotalMilliseconds;
                    // On timeout the label states the whole wait, not the time actually spent.
                    if (left <= 0) { slot = string.Format("still reported after {0}ms", V2_STALE_EMPTY_WAIT_MS); break; }
                    // Waits for a snapshot newer than the one just seen, for at most 50ms or the
                    // time left, so the deadline is checked again after each wait.
                    mon.WaitForUpdate(s.Version, Math.Min(left, 50));
                }
            }
            // Unanswered gives the SELECT count, the connect rc and the seconds on the reader, or
            // "?" when no arrival time is known. The other trigger describes a card found behind a
            // stale phone ATR.
            string why = trigger == StaleTrigger.Unanswered
                ? string.Format("answered none of {0} SELECT OSE ({1} after a good connect, ", attempts, PcscInterop.FormatRc(rc)) + (cycle.CardArrivalUtc == DateTime.MinValue ? "?" : (now - cycle.CardArrivalUtc).TotalSeconds.ToString("F1")) + "s on the reader)"
                : "is a card (SELECT OSE 6A81, UID " + (string.IsNullOrEmpty(uid) ? "unread" : uid) + ") behind a stale phone ATR — not reported as a phone";
            // An eviction carries its position in the episode.
            string episode = trigger == StaleTrigger.Unanswered ? string.Format("cycle {0}/{1}, ", _stale.Episode, 2) : "";
            // One line carries the verdict: the position in the episode out of 2, the attempts
            // this minute out of 4, the slot result, and the last field-on and beep. An empty
            // readers string means the field went off over a direct connection.
            Console.Error.WriteLine(string.Format("[CLI] Presence gate: presence #{0} (ATR: {1}) {2} — field off for {3}ms to clear a stale presence ", seq, atr, why, V2_FIELD_OFF_MS)
                + string.Format("({0}{1}/{2} this minute); {3}; ", episode, _stale.AttemptsInLastMinute(DateTime.UtcNow), 4, slot)
                + "last field-on " + Ago(_fieldOnUtc) + (_fieldOnBy.Length > 0 ? " (" + _fieldOnBy + ")" : "")
                + ", last beep " + Ago(_lastFeedbackUtc) + (_lastFeedbackHow.Length > 0 ? " (" + _lastFeedbackHow + ")" : "")
                + "; reader " + (readers.Length > 0 ? readers : "state unread (no shared connection; the field went off over a direct one)"));
            // True means the field was switched; the slot result is only logged.
            return true;
        }

        // After the field switch on a stale presence: what the slot says once
        // the field is back (within 1.5s), classified and logged.
        private static void ReportStaleCycleV2(bool fieldOn, int seq, string atr)
        {
            // The wait window starts at the recorded field-on time when the field is back.
            // Otherwise it starts now, which only affects the timing in the log.
            DateTime backUtc = fieldOn && _fieldOnUtc != DateTime.MinValue ? _fieldOnUtc : DateTime.UtcNow;
            // The end of the window in which a fresh presence may show up after the field returns.
            DateTime until = backUtc.AddMilliseconds(V2_STALE_REDETECT_MS);
            PresenceMonitor mon = _presence;
            // Stays null when the field is still off or no monitor exists; the classifier then
            // gets sequence -1 and a null ATR.
            PresenceSnapshot s = null;
            if (fieldOn && mon != null)
            {
                while (true)
                {
                    s = mon.Snapshot();
                    // Stops early as soon as anything is present. An empty slot is waited out to
                    // the end of the window, so Cleared is only decided once the window has
                    // passed.
                    if (StateOf(s) == SlotState.Present) break;
                    int left = (int)(until - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0) break;
                    mon.WaitForUpdate(s.Version, Math.Min(left, 100));
                }
            }
            // The classifier compares what the slot holds now, by sequence and ATR, with the
            // presence that was cycled.
            StaleCycleOutcome outcome = ReaderLogic.ClassifyStaleCycle(fieldOn, StateOf(s), s != null ? s.PresenceSeq : -1, s != null ? s.Atr : null, seq, atr);
            // The outcome is stored in the tracker before any logging, so the tracker is up to
            // date whichever branch runs.
            _stale.NoteOutcome(seq, atr, outcome, DateTime.UtcNow);
            // Time since the field came back, shown in each outcome's log line.
            double backMs = (DateTime.UtcNow - backUtc).TotalMilliseconds;
            switch (outcome)
            {
                case StaleCycleOutcome.NoEffect:
                    // NoEffect means the same presence id survived the RF-off period; it is logged
                    // as a warning and the read path is not parked.
                    Console.Error.WriteLine(string.Format("[CLI] WARNING: Presence gate: field cycle on presence #{0}: NoEffect — it kept its presence id through {1}ms of RF off ", seq, V2_FIELD_OFF_MS)
                        + string.Format("and is still reported {0:F0}ms after the field came back; a stale presence: not parked, reads go on through it", backMs));
                    // Follow it until it ends, the window closes, the field goes off again or it answers.
                    while (true)
                    {
                        // The follow-up uses the same window end as the first wait, so it never
                        // runs past it.
                        int left = (int)(until - DateTime.UtcNow).TotalMilliseconds;
                        if (left <= 0) break;
                        mon.WaitForUpdate(s.Version, Math.Min(left, 100));
                        // A later field-off than backUtc, or an answer from the stale presence
                        // since then, ends the follow-up. The presence is then handled by that
                        // other step.
                        if (_fieldOffSinceUtc > backUtc || _stale.AnsweredSince(backUtc)) break;
                        s = mon.Snapshot();
                        // Ends once the tracker confirms the stale presence gave way to an empty
                        // slot or a new id; the time in the message is measured from the field's
                        // return.
                        if (NoteStalePresenceGoneV2(s, string.Format("{0:F0}ms after the field came back", (DateTime.UtcNow - backUtc).TotalMilliseconds))) break;
                    }
                    return;
                case StaleCycleOutcome.Cleared:
                    Console.Error.WriteLine(string.Format("[CLI] Presence gate: field cycle on presence #{0}: Cleared — the slot stayed empty {1:F0}ms after the field came back", seq, backMs));
                    return;
                case StaleCycleOutcome.Replaced:
                    // The delay is taken from the new presence's arrival time and clamped at zero,
                    // so an arrival stamped just before backUtc shows as 0ms.
                    Console.Error.WriteLine(string.Format("[CLI] Presence gate: field cycle on presence #{0}: Replaced — presence #{1} (ATR: {2}) ", seq, s.PresenceSeq, s.Atr)
                        + string.Format("{0:F0}ms after the field came back", Math.Max(0.0, (s.LastArrivalUtc - backUtc).TotalMilliseconds)));
                    return;
                case StaleCycleOutcome.FieldStillOff:
                    // Nothing is switched here; the log points at the next polls switching the
                    // field back on.
                    Console.Error.WriteLine(string.Format("[CLI] Presence gate: field cycle on presence #{0}: FieldStillOff — the next polls' backstop switches it back on", seq));
                    return;
                default:
                    // Any other outcome prints its enum name with the time since the field came
                    // back.
                    Console.Error.WriteLine(string.Format("[CLI] Presence gate: field cycle on presence #{0}: {1} — PC/SC could not tell {2:F0}ms after the field came back", seq, outcome, backMs));
                    return;
            }
        }

        // A presence known as stale ended: the slot is clear or holds a new
        // presence id. Returns true when it ended.
        private static bool NoteStalePresenceGoneV2(PresenceSnapshot s, string when)
        {
            // A null snapshot goes to the tracker as sequence -1 with a null ATR.
            SlotState state = StateOf(s);
            int staleSeq; string staleAtr; double ageSeconds; int unanswered;
            // TakeEnded decides whether the known stale presence has ended. Only then does it
            // return that presence's id, ATR, age and unanswered-poll count, and a false result
            // logs nothing.
            if (!_stale.TakeEnded(state, s != null ? s.PresenceSeq : -1, s != null ? s.Atr : null, DateTime.UtcNow,
                    out staleSeq, out staleAtr, out ageSeconds, out unanswered)) return false;
            // The message names either the empty slot or the presence id and ATR that took its
            // place.
            Console.Error.WriteLine(string.Format("[CLI] Presence gate: stale presence #{0} (ATR: {1}) gone {2} — ", staleSeq, staleAtr, when)
                + (state == SlotState.Empty ? "slot empty" : string.Format("now presence #{0} (ATR: {1})", s.PresenceSeq, s.Atr))
                + "; " + string.Format("known stale for {0:F1}s, {1} unanswered polls since the last summary", ageSeconds, unanswered));
            return true;
        }

        // The held card or phone answered again: arm the removal hold and
        // report card_parked once per hold.
        private static ReadPassInternalResult HeldItemReadAgainV2(ReadCycle cycle, ReadPassInternalResult result, PresenceSnapshot sEnd, object timeoutResponse)
        {
            // A null result passes through as null, which the caller reads as "not the held item".
            if (result == null) return null;
            // IsHeldItemReadAgain compares this result's success, user-intervention flag and
            // payload with the payload the hold is for.
            if (!ReaderLogic.IsHeldItemReadAgain(result.IsSuccess, result.IsUserIntervention, result.Payload, cycle.HeldPayload))
            {
                // Anything that read, or a phantom-only cycle well after the
                // field came back, clears the held check.
                if ((result.IsSuccess && !result.IsUserIntervention)
                    || (cycle.PhantomOnly && !_fieldOffPending && (DateTime.UtcNow - _fieldOnUtc).TotalMilliseconds >= V2_STALE_REDETECT_MS))
                    _heldCheck = false;
                return null; // other payload
            }
            // Marks the cycle as an answer from the held item.
            cycle.Stale = "HeldItem";
            _heldSeenUtc = cycle.ReceivedUtc;
            // The armed presence id and ATR are captured before they may move, so the log names
            // the presence the hold was armed on.
            int armed = _awaitRemovalPresenceId;
            string armedAtr = _awaitRemovalAtr;
            // Fresh means a healthy, available snapshot reports a present item under a different
            // presence id than the armed one.
            bool freshPresence = sEnd != null && sEnd.Healthy && sEnd.Present && !sEnd.Unavailable && sEnd.PresenceSeq != armed;
            if (freshPresence)
            {
                _awaitRemovalPresenceId = sEnd.PresenceSeq;
                _awaitRemovalAtr = sEnd.Atr;
                // A known stale presence keeps the held check.
                if (!_stale.IsStale(sEnd.PresenceSeq, sEnd.Atr))
                    _heldCheck = false;
            }
            // Each answer re-arms the hold and pushes its end V2_REMOVAL_HOLD_MS past now, so an
            // item left on the reader keeps the hold alive.
            _awaitRemovalActive = true;
            _awaitRemovalUntilUtc = DateTime.UtcNow.AddMilliseconds(V2_REMOVAL_HOLD_MS);
            // The second and later answers in the same hold return the caller's timeout response
            // without logging.
            if (_awaitRemovalParkedReported)
                return ReadPassInternalResult.ErrorWithData("timeout", "read card still on the reader", timeoutResponse);
            // Set before the log and the card_parked result, so card_parked goes out once per
            // hold.
            _awaitRemovalParkedReported = true;
            // The time shown runs from when the hold started, _awaitRemovalSinceUtc, not from this
            // answer.
            Console.Error.WriteLine(string.Format("[CLI] Parked item: the card or phone read {0:F0}s ago answered again ", (DateTime.UtcNow - _awaitRemovalSinceUtc).TotalSeconds)
                + string.Format("through stale presence #{0} (ATR: {1})", armed, armedAtr)
                + (freshPresence ? string.Format(", now presence #{0}", _awaitRemovalPresenceId) : "")
                + " — it is still on the reader; not reporting it again until it is lifted");
            // atr is the ATR after any move to a fresh presence, not the one that was
            // armed.
            return ReadPassInternalResult.ErrorWithData("card_parked", "Card or phone left on the reader", new
            {
                status = "error",
                error = "card_parked",
                atr = _awaitRemovalAtr,
                message = "Card or phone left on the reader — remove it to continue scanning"
            });
        }

        // An iPhone read less than 5s ago (and, when given, with the same
        // payload) is the member still holding it.
        private static bool IsSameIphoneStillHeldV2(string payload)
        {
            // MinValue means no iPhone has been read, so nothing can be held.
            if (_iphoneReadUtc == DateTime.MinValue) return false;
            // A null payload matches any pass, for answers that carry no pass data. For example, a
            // read 3s ago with a 5s hold and the same payload gives true.
            return (DateTime.UtcNow - _iphoneReadUtc).TotalMilliseconds < V2_REMOVAL_HOLD_MS
                && (payload == null || payload == _iphoneReadPayload);
        }

        // The still-held iPhone answered again: logged once, then at debug
        // level, and not reported as a read.
        private static ReadPassInternalResult SameIphoneStillHeldV2(ReadCycle cycle, string what)
        {
            // The age is seconds since the last iPhone read, and what names the kind of answer.
            string line = string.Format("[CLI] Apple VAS (host): the iPhone read {0:F1}s ago is back ({1}) — the member is still holding it; not reported", (DateTime.UtcNow - _iphoneReadUtc).TotalSeconds, what);
            // The first answer in a series goes to the error log; later ones go to debug only,
            // because the flag stays set after this call.
            if (_iphoneHeldLogged)
                LogDebug(line);
            else
                Console.Error.WriteLine(line);
            _iphoneHeldLogged = true;
            // Marks the failure on the cycle as suppressed, and the result below is a no_card
            // error rather than a read.
            cycle.SuppressedReadFailure = true;
            return ReadPassInternalResult.Error("no_card", "iPhone read moments ago is still on the reader");
        }

        // Arms (or re-arms) the removal hold for the iPhone that just answered
        // again; the card_parked report carries over only for the same pass.
        private static void HoldSameIphoneV2(int presenceSeq, string atr)
        {
            // The earlier card_parked report is kept only when the hold was already for this same
            // iPhone payload and had reported. A different pass, or a null hold payload, starts
            // unreported.
            bool keepReported = _awaitRemovalPayload != null && _awaitRemovalPayload == _iphoneReadPayload && _awaitRemovalParkedReported;
            _awaitRemovalActive = true;
            _awaitRemovalPresenceId = presenceSeq;
            _awaitRemovalAtr = atr;
            // The hold start and end are anchored to the iPhone read time, not to now, so the hold
            // ends V2_REMOVAL_HOLD_MS after that read.
            _awaitRemovalSinceUtc = _iphoneReadUtc;
            _awaitRemovalUntilUtc = _iphoneReadUtc.AddMilliseconds(V2_REMOVAL_HOLD_MS);
            _awaitRemovalParkedReported = keepReported;
            _awaitRemovalPayload = _iphoneReadPayload;
            // Clears the held check once the hold is set for this iPhone.
            _heldCheck = false;
        }

        /// <summary>
        /// Builds the (pass id, private key) list for up to two configured pass types, slot 1
        /// before slot 2, and caches it until the configuration changes.
        /// </summary>
        private static List<(string Id, BigInteger Key)> AppleHostSlots()
        {
            // The cache key joins the four settings with NUL separators, and a null setting counts
            // as empty. A change to any of them rebuilds the list.
            string cacheKey = (_applePassId1 ?? "") + "\0" + (_applePrivateKey1 ?? "") + "\0" + (_applePassId2 ?? "") + "\0" + (_applePrivateKey2 ?? "");
            if (_appleHostSlots != null && _appleHostSlotsFor == cacheKey)
                return _appleHostSlots;
            var slots = new List<(string Id, BigInteger Key)>();
            BigInteger key;
            // A slot is added only when its id is set and its key parses, so a bad key drops that
            // pass type from the host route.
            if (!string.IsNullOrEmpty(_applePassId1) && AppleVasHost.TryParsePrivateKey(_applePrivateKey1, out key))
                slots.Add((_applePassId1, key));
            BigInteger key2;
            if (!string.IsNullOrEmpty(_applePassId2) && AppleVasHost.TryParsePrivateKey(_applePrivateKey2, out key2))
                slots.Add((_applePassId2, key2));
            // Counts configured ids, not parsed keys. With both ids set and key 2 unparsable,
            // configured is 2 and slots holds 1, which prints "1 of 2".
            int configured = (string.IsNullOrEmpty(_applePassId1) ? 0 : 1) + (string.IsNullOrEmpty(_applePassId2) ? 0 : 1);
            if (slots.Count < configured)
                Console.Error.WriteLine(string.Format("[CLI] WARNING: Apple VAS (host): {0} of {1} configured private keys did not parse — those pass types are read through AppleVas.dll", configured - slots.Count, configured));
            // The list is cached even after a warning, so the warning prints once per
            // configuration.
            _appleHostSlots = slots;
            _appleHostSlotsFor = cacheKey;
            return slots;
        }

        // The Apple route in-process: per round, connect shared to the reader,
        // transmit SELECT VAS + GET VAS DATA per pass-type slot and parse the
        // answer here. A link that drops or a connect that fails falls back to
        // AppleVas.dll.
        private static AppleHostOutcome ReadAppleHostV2(ReadCycle cycle)
        {
            // A Result left null, with no other flag, tells the caller to read through
            // AppleVas.dll. The logs in those branches say so.
            AppleHostOutcome o = new AppleHostOutcome();
            List<(string Id, BigInteger Key)> slots = AppleHostSlots();
            DateTime t0 = DateTime.UtcNow;
            // The last status word seen, kept only for the log lines after the rounds.
            string lastSw = "";
            // Four rounds, 150ms apart; no sleep after the last round.
            const int ROUNDS = 4;
            for (int round = 1; round <= ROUNDS; round++)
            {
                // Cancellation is checked at the start of every round, including the first.
                if (ReadCancelled(cycle)) { o.Result = ReadPassInternalResult.Error("timeout", "Operation aborted by timeout watchdog"); return o; }
                // The gate context and reader name are set up lazily. A failed context or a
                // missing reader drops the context and returns Dropped, so the next call starts
                // fresh.
                if (_gateContext == IntPtr.Zero || string.IsNullOrEmpty(_gateReader))
                {
                    _gateReader = ResolvePiccReaderName();
                    o.Rc = PcscInterop.SCardEstablishContext(PcscInterop.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out _gateContext);
                    if (o.Rc != 0 || string.IsNullOrEmpty(_gateReader)) { DropGateContext(); o.Dropped = true; return o; }
                }
                IntPtr hScard; uint activeProtocol;
                // Connects in shared mode and allows T=0 or T=1, so other readers of the same
                // device are not locked out.
                o.Rc = PcscInterop.SCardConnect(_gateContext, _gateReader, PcscInterop.SCARD_SHARE_SHARED, PcscInterop.SCARD_PROTOCOL_T0 | PcscInterop.SCARD_PROTOCOL_T1, out hScard, out activeProtocol);
                if (o.Rc != 0)
                {
                    // A dead gate context is dropped: the next round
                    // establishes a fresh one.
                    if (ReaderLogic.GateContextIsStale(o.Rc)) DropGateContext();
                    o.Dropped = true; o.ConnectFailed = true; return o;
                }
                // The finally disconnects with LEAVE_CARD on every return inside the round,
                // including the success and fallback returns.
                try
                {
                    // SELECT OSE goes first. A null response means the link dropped, and the round
                    // ends with Dropped.
                    byte[] sel = PcscInterop.Transmit(hScard, activeProtocol, ReaderLogic.SelectOseApdu, out o.Rc);
                    if (sel == null) { o.Dropped = true; return o; }
                    // oseHex is the whole SELECT response in hex with no dashes. For example, bytes
                    // 90 00 give "9000". It is reported as pass_id.
                    string oseHex = BitConverter.ToString(sel).Replace("-", "");
                    // Slots are asked in order, and the last one is flagged as the final GET VAS
                    // DATA of the round.
                    for (int i = 0; i < slots.Count; i++)
                    {
                        byte[] apdu = AppleVasHost.BuildGetVasDataApdu(slots[i].Id, i == slots.Count - 1);
                        byte[] get = PcscInterop.Transmit(hScard, activeProtocol, apdu, out o.Rc);
                        if (get == null) { o.Dropped = true; return o; }
                        // The status word of each answer decides the branch below; a slot with no
                        // cryptogram and no special status word moves on to the next slot.
                        lastSw = AppleVasHost.StatusWord(get);
                        // 6984 from the iPhone read moments ago is the member
                        // still holding it.
                        if (lastSw == "6984" && IsSameIphoneStillHeldV2(null))
                        {
                            o.SameIphone = true;
                            o.Result = SameIphoneStillHeldV2(cycle, "asking for Face ID");
                            return o;
                        }
                        // Otherwise 6984 ends the read as user intervention, with the timing and
                        // code recorded on the cycle as if the Apple callback had fired.
                        if (lastSw == "6984")
                        {
                            double ms6984 = (DateTime.UtcNow - t0).TotalMilliseconds;
                            cycle.AppleCallbackUtc = DateTime.UtcNow;
                            cycle.AppleMs = ms6984;
                            cycle.AppleCode = CSAppleVasAPI.CSAppleVas.ErrorCode.UserIntervention;
                            Console.Error.WriteLine(string.Format("[CLI] Apple VAS callback fired in {0:F0}ms, result=VasUserIntervention, host read (pass type {1}, round {2})", ms6984, i + 1, round));
                            o.Result = ReadPassInternalResult.UserIntervention(new { status = "ok", method = "apple", error = "user_intervention", message = "Please check the phone for instruction", pass_id = oseHex });
                            return o;
                        }
                        // A status word that ReaderLogic counts as a rejected command returns with
                        // no result, so AppleVas.dll reads the phone.
                        if (ReaderLogic.AppleRejectedCommand(lastSw))
                        {
                            // Not a pass answer: next route.
                            Console.Error.WriteLine("[CLI] WARNING: Apple VAS (host): the iPhone rejected GET VAS DATA (SW " + lastSw + ") — reading it through AppleVas.dll instead");
                            return o;
                        }
                        // FindCryptogram returns null when this slot's answer carries no pass
                        // data, and the loop then tries the next slot.
                        byte[] enc = AppleVasHost.FindCryptogram(get);
                        if (enc != null)
                        {
                            double ms = (DateTime.UtcNow - t0).TotalMilliseconds;
                            cycle.AppleCallbackUtc = DateTime.UtcNow;
                            cycle.AppleMs = ms;
                            // The presence time is updated as soon as a cryptogram arrives, before
                            // it is known whether it decrypts.
                            _lastPresenceUtc = DateTime.UtcNow;
                            string payload; long timestamp;
                            if (AppleVasHost.TryDecrypt(enc, slots[i].Id, slots[i].Key, out payload, out timestamp))
                            {
                                // stop the other pass types cooking
                                for (int j = i + 1; j < slots.Count; j++)
                                {
                                    // The answers and their rc are thrown away; only the sending
                                    // matters here.
                                    int jrc;
                                    PcscInterop.Transmit(hScard, activeProtocol, AppleVasHost.BuildGetVasDataApdu(slots[j].Id, j == slots.Count - 1), out jrc);
                                }
                                // A decrypted pass equal to the one read within the hold is not
                                // reported again.
                                if (IsSameIphoneStillHeldV2(payload))
                                {
                                    o.SameIphone = true;
                                    o.Result = SameIphoneStillHeldV2(cycle, "with the same pass");
                                    return o;
                                }
                                o.Payload = payload;
                                // The RF field is switched off over the same handle once the pass
                                // is read; FieldOff records whether the control call returned
                                // data.
                                o.FieldOff = PcscInterop.Control(hScard, RfOffEscape, out o.FieldOffRc) != null;
                                cycle.AppleCode = CSAppleVasAPI.CSAppleVas.ErrorCode.NoError;
                                cycle.Path = "apple";
                                // The log line differs when the payload is the one the current
                                // removal hold is for.
                                if (cycle.HeldPayload != null && payload == cycle.HeldPayload)
                                    Console.Error.WriteLine(string.Format("[CLI] Apple VAS (host): the iPhone the removal hold is for answered again in {0:F0}ms (pass type {1}, round {2}) — still on the reader", ms, i + 1, round));
                                else Console.Error.WriteLine(string.Format("[CLI] Apple VAS callback fired in {0:F0}ms, result=VasNoError, host read (pass type {1}, round {2})", ms, i + 1, round));
                                o.Result = ReadPassInternalResult.Success(new { status = "ok", method = "apple", payload = payload, transaction_id = timestamp, pass_id = oseHex });
                                return o;
                            }
                            // Data that fails to decrypt with its slot's key is not parsed
                            // further; AppleVas.dll is asked instead.
                            Console.Error.WriteLine(string.Format("[CLI] WARNING: Apple VAS (host): the iPhone sent pass type {0}'s data but it did not decrypt with that key — reading it through AppleVas.dll instead", i + 1));
                            return o;
                        }
                    }
                }
                finally { PcscInterop.SCardDisconnect(hScard, PcscInterop.SCARD_LEAVE_CARD); }
                // The sleep runs between rounds only; a read that returns early never sleeps.
                if (round < ROUNDS) System.Threading.Thread.Sleep(V2_STALE_EMPTY_WAIT_MS);
            }
            // All rounds passed without a pass answer.
            double msDone = (DateTime.UtcNow - t0).TotalMilliseconds;
            // A recent iPhone that keeps answering without pass data is still treated as held.
            if (IsSameIphoneStillHeldV2(null))
            {
                o.SameIphone = true;
                o.Result = SameIphoneStillHeldV2(cycle, "with no pass data");
                return o;
            }
            // With two slots, and no cancel, AppleVas.dll gets one more try. With one slot, or
            // none when each round only sends SELECT, the result is VasFileNotFound here.
            if (slots.Count >= 2 && !ReadCancelled(cycle))
            {
                Console.Error.WriteLine(string.Format("[CLI] WARNING: Apple VAS (host): no data for either of the {0} pass types in {1:F0}ms (last SW {2}) — asking once through AppleVas.dll", slots.Count, msDone, lastSw));
                return o;
            }
            // The cycle is stamped as if the Apple callback had fired, so the timing lines up with
            // the DLL route.
            cycle.AppleCallbackUtc = DateTime.UtcNow;
            cycle.AppleMs = msDone;
            cycle.AppleCode = CSAppleVasAPI.CSAppleVas.ErrorCode.VasFileNotFound; // no data for the configured pass types
            Console.Error.WriteLine(string.Format("[CLI] Apple VAS callback fired in {0:F0}ms, result=VasFileNotFound, host read — no pass of the {1} configured type(s) on this iPhone (last SW {2}, {3} rounds)", msDone, slots.Count, lastSw, ROUNDS));
            o.Result = ReadPassInternalResult.Error("apple_error", "VasFileNotFound");
            return o;
        }

        // A silent Apple VAS gets one retry on the same instance while the
        // phone stays on the reader; a call that ignored its abort marks the
        // instance for replacement.
        private static ReadPassInternalResult ReadIphoneWithRetryV2(ReadCycle cycle, PresenceMonitor monitor)
        {
            // The first pass runs with the silence limit, and only an apple_silent result leads to
            // a retry.
            ReadPassInternalResult first = ExecuteReadPassSequence(cycle, null, null, V2_APPLE_SILENT_MS);
            if (first.ErrorCode != "apple_silent") return first;

            // An error message of "stopped" means the abort took hold. Any other message means the
            // call ignored Abort, and the instance is marked for replacement.
            bool watchdogHeld = string.Equals(first.ErrorMessage, "stopped", StringComparison.Ordinal);
            PresenceSnapshot snap = monitor?.Snapshot();
            // A null monitor or snapshot counts as no phone present, which rules out the retry.
            bool present = snap != null && snap.Healthy && snap.Present && !snap.Empty;
            if (!watchdogHeld) _appleInstanceSuspect = true;
            Console.Error.WriteLine(string.Format("[CLI] WARNING: Presence gate: Apple VAS silent for {0}ms with an iPhone on the reader — ", V2_APPLE_SILENT_MS)
                + (!watchdogHeld ? "the call ignored Abort; marking the instance for replacement"
                    : present ? "aborted, retrying once on the same instance" : "aborted; the phone has left"));
            // No retry when the call ignored Abort, the phone has left or the read was cancelled;
            // all three give the same timeout error.
            if (!watchdogHeld || !present || ReadCancelled(cycle))
                return ReadPassInternalResult.Error("timeout", "Apple VAS silent");

            // The retry is bounded by 6s from the card's detection; the
            // Google retry window is 2s at most.
            DateTime retryDeadline = cycle.CardDetectedUtc.AddMilliseconds(6000);
            // The Google retry window ends at whichever comes first. If the card was detected 5s
            // ago, the 6s bound falls 1s from now, before the 2s window, so 1s is used.
            DateTime retryWindowEnd = DateTime.UtcNow.AddMilliseconds(2000);
            cycle.GoogleRetryUntilUtc = retryWindowEnd < retryDeadline ? retryWindowEnd : retryDeadline;
            // The retry passes 0 for the silence limit.
            ReadPassInternalResult second = ExecuteReadPassSequence(cycle, null, null, 0);
            // A timeout on the retry marks the instance as suspect too.
            if (!second.IsSuccess && second.ErrorCode == "timeout") _appleInstanceSuspect = true;
            return second;
        }

        // A card or phone that sits on the reader without answering PC/SC is
        // counted; once the detector calls it parked, it is reported and
        // rechecked every 30s.
        private static void ObserveUnreachableItemV2(PresenceSnapshot s)
        {
            // A null snapshot is ignored and does not count as a failure.
            if (s == null) return;
            // ObserveFailure counts the unanswered poll for this presence. Only when it returns
            // true is the recheck scheduled and a report left pending.
            if (_parked.ObserveFailure(s.PresenceSeq, s.Atr, DateTime.UtcNow, s.LastArrivalUtc))
            {
                _parkedRecheckUtc = DateTime.UtcNow.AddMilliseconds(V2_PARKED_RECHECK_MS);
                _parkedReportPending = true;
                // An empty ATR prints as "none", a mute snapshot adds ", MUTE", and the streak
                // gives the number of failed polls.
                Console.Error.WriteLine(string.Format("[CLI] WARNING: card_parked — a card or phone (ATR: {0}{1}) has sat on the reader for {2:F0}s through {3} polls without answering PC/SC; waiting for it to be removed",
                    s.Atr.Length > 0 ? s.Atr : "none", s.Mute ? ", MUTE" : "", (DateTime.UtcNow - s.LastArrivalUtc).TotalSeconds, _parked.Streak));
            }
        }

        // Apple VAS first, then Google Smart Tap, then the physical card's UID.
        private static ReadPassInternalResult ExecuteReadPassSequence(ReadCycle cycle = null, string fastPathAtr = null, string knownAndroidAtr = null, int appleSilentMs = 0)
        {
            // TryReadAppleVas fills these by ref; the Google and UID reads below reuse the ATR and
            // OSE answer it found.
            string oseHex = "";
            // Stays empty unless TryReadAppleVas fills it; the ATR-based fast paths below rely on
            // it.
            string atr = "";
            // In legacy timing the early cancel check and both fast paths are skipped, and every
            // read starts with Apple VAS.
            if (!_legacyTiming && ReadCancelled(cycle))
                return ReadPassInternalResult.Error("timeout", "Operation aborted by timeout watchdog");
            // A storage-card ATR already known skips both wallets and reads the UID.
            if (!_legacyTiming && !string.IsNullOrEmpty(fastPathAtr))
            {
                Console.Error.WriteLine("[CLI] Storage-card ATR already on the reader (" + fastPathAtr + ") — skipping Apple VAS and Google Smart Tap, reading the UID directly");
                if (cycle != null) cycle.Path = "physical-fast";
                return ReadPhysicalCard(fastPathAtr, cycle, null, false);
            }
            // An Android phone whose wallet answered in this presence skips Apple. Google runs
            // with an empty OSE answer, and a null Google result becomes no_pass.
            if (!_legacyTiming && !string.IsNullOrEmpty(knownAndroidAtr))
            {
                Console.Error.WriteLine("[CLI] Android phone still on the reader (its wallet answered AndroidPay in this presence), skipping Apple VAS - trying Google Smart Tap (ATR: " + knownAndroidAtr + ")");
                if (cycle != null)
                {
                    cycle.AppleSkipped = true;
                    cycle.Atr = knownAndroidAtr;
                }
                return GoogleSequenceResult(TryReadGoogleSmartTap("", cycle, false), knownAndroidAtr, cycle)
                    ?? ReadPassInternalResult.Error("no_pass", "No mobile wallet pass detected");
            }
            // Apple fills oseHex and atr by ref, and both are reused below for Google and the UID
            // read.
            var apple = TryReadAppleVas(ref oseHex, ref atr, cycle, appleSilentMs);
            if (ReadCancelled(cycle))
                return ReadPassInternalResult.Error("timeout", "Operation aborted by timeout watchdog");
            // apple_silent passes up unchanged so ReadIphoneWithRetryV2 can decide on a retry.
            if (apple.error == "apple_silent")
                return ReadPassInternalResult.Error("apple_silent", apple.errorMessage);
            if (apple.success)
            {
                if (cycle != null) cycle.Path = "apple";
                return ReadPassInternalResult.Success(new { status = "ok", method = "apple", payload = apple.message, transaction_id = apple.timestamp, pass_id = oseHex });
            }
            if (apple.error == "user_intervention")
                return ReadPassInternalResult.UserIntervention(new { status = "ok", method = "apple", error = "user_intervention", message = "Please check the phone for instruction", pass_id = oseHex });
            // Google is tried only when Apple reports another card or no configuration; every
            // other Apple error is returned below as it is.
            if (apple.error == "other_card" || apple.error == "no_config")
            {
                if (ReadCancelled(cycle))
                    return ReadPassInternalResult.Error("timeout", "Operation aborted by timeout watchdog");
                // After other_card, a storage-card ATR goes straight to the UID read and skips
                // Google.
                if (!_legacyTiming && apple.error == "other_card" && ReaderLogic.IsStorageCardAtr(atr))
                {
                    Console.Error.WriteLine("[CLI] Storage-card ATR (" + atr + ") — skipping Google Smart Tap, reading the UID");
                    if (cycle != null) cycle.Path = "physical";
                    return ReadPhysicalCard(atr, cycle, null, false);
                }
                // A null Google result means Google had nothing to say, and the Apple error is
                // reported instead.
                ReadPassInternalResult google = GoogleSequenceResult(TryReadGoogleSmartTap(oseHex, cycle, false), atr, cycle);
                if (google != null) return google;
            }
            // A null Apple message is reported as "Unknown error".
            if (!string.IsNullOrEmpty(apple.error))
                return ReadPassInternalResult.Error(apple.error, apple.errorMessage ?? "Unknown error");
            // Reached when Apple neither succeeded nor gave an error code.
            return ReadPassInternalResult.Error("no_pass", "No mobile wallet pass detected");
        }

        // Maps a Google Smart Tap answer to a result; a non-wallet card falls
        // through to its UID. Null when Google had nothing to say.
        private static ReadPassInternalResult GoogleSequenceResult((bool success, string payload, List<object> records, string errorCode, string errorMessage) googleResult, string atr, ReadCycle cycle)
        {
            // Cancellation is checked before any result is mapped, even a successful one.
            if (ReadCancelled(cycle))
                return ReadPassInternalResult.Error("timeout", "Operation aborted by timeout watchdog");
            if (googleResult.success)
            {
                if (cycle != null) cycle.Path = "google";
                return ReadPassInternalResult.Success(new { status = "ok", method = "google", payload = googleResult.payload, service_objects = googleResult.records });
            }
            if (googleResult.errorCode == "user_intervention")
                return ReadPassInternalResult.UserIntervention(new { status = "ok", method = "google", error = "user_intervention", message = "Please check the phone for instruction" });
            // A non-wallet or unconfigured answer falls through to the UID only when an ATR is
            // known; without one it is reported as an error below.
            if ((googleResult.errorCode == "other_card" || googleResult.errorCode == "not_configured") && !string.IsNullOrEmpty(atr))
            {
                if (ReadCancelled(cycle))
                    return ReadPassInternalResult.Error("timeout", "Operation aborted by timeout watchdog");
                if (cycle != null) cycle.Path = "physical";
                return ReadPhysicalCard(atr, cycle, null, false);
            }
            // Any other error code is passed on; a null message gets a generic Google text.
            if (!string.IsNullOrEmpty(googleResult.errorCode))
                return ReadPassInternalResult.Error(googleResult.errorCode, googleResult.errorMessage ?? "Google SmartTap error");
            // Null when Google gave no success and no error code; the caller picks what to report.
            return null;
        }

        // A read stops when it was aborted or a newer cycle took over.
        private static bool ReadCancelled(ReadCycle cycle)
        {
            // In legacy timing or without a cycle, only the global abort flag counts.
            if (_legacyTiming || cycle == null) return _readPassAborted;
            // A cycle also counts as cancelled once _currentCycle points at another cycle, so a
            // superseded read stops at its next check.
            return _readPassAborted || cycle.IsAborted || !ReferenceEquals(cycle, _currentCycle);
        }
    }
}
