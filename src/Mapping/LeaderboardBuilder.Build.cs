using System;
using DorriVio.Packets;

namespace DorriVio.Mapping
{
    // Builds the leaderboard and roster packets from the per-car data the adapter collects each
    // tick. Owns the classification and caches (class table, per-index roster cache).
    internal sealed partial class LeaderboardBuilder
    {
        // Builds the leaderboard packet for one tick's snapshot.
        internal void BuildLeaderboard(CarInput[] cars, int count, LeaderboardPacket outPkt, long nowMs)
        {
            outPkt.Clear();
            _newCarSeenThisBuild = false;
            // A new stamp each build, so per-build claims from ResolveIdx start fresh.
            _claimStamp++;
            PlayerPosClass = null;
            PlayerClassCarCount = null;
            // Every per-car scratch array is sized to MaxCars, so later cars beyond it are
            // dropped, not indexed.
            if (count > MaxCars)
            {
                count = MaxCars;
            }

            // Per-class scratch starts empty every build.
            for (int c = 0; c < MaxClasses; c++)
            {
                _classBestMsScratch[c] = NoBest;
                _classBestConnectedMsScratch[c] = NoBest;
                _classCarCountScratch[c] = 0;
            }

            // Gaps to the player are withheld when the player car is not connected.
            bool playerConnected = true;
            for (int i = 0; i < count; i++)
            {
                if (cars[i].IsPlayer) { playerConnected = cars[i].IsConnected; break; }
            }

            // Count how many cars are still at Laps==0.
            int zeroLapCount = 0;
            for (int i = 0; i < count; i++)
            {
                if (cars[i].Laps == 0) zeroLapCount++;
            }
            // Majority of the grid still at Laps==0: we're in the lap-1 start pileup.
            bool gridInLap1StartPileup = zeroLapCount * 2 > count;

            // Single pass: classify each car and build dense arrays of valid cars.
            int validCount = 0;
            int globalBestMs = NoBest;
            int playerGridIdx = -1;
            int leaderGridIdx = -1;
            for (int i = 0; i < count; i++)
            {
                int classId = ResolveClassId(cars[i].ClassKey);
                // A negative class id drops the car from both packets; it gets no idx and no
                // scratch entries.
                if (classId < 0) continue;

                int idx = ResolveIdx(cars[i].Id, cars[i].CarNumber);
                // Indexed by the cars[] position, not the idx, so the sort and gap passes read
                // these by original index.
                _idxForCar[i] = idx;
                _classIdForCar[i] = classId;
                _validCarOriginalIndex[validCount] = i;
                validCount++;

                _distanceKnownForCar[i] = GuardedDistance(idx, cars[i], nowMs, out _distanceForCar[i]);

                // Fastest positive best lap over the whole grid.
                if (cars[i].BestMs.HasValue
                    && cars[i].BestMs.Value > 0
                    && cars[i].BestMs.Value < globalBestMs)
                {
                    globalBestMs = cars[i].BestMs.Value;
                }

                // The first car reporting Position 1 is the overall leader; later duplicates are
                // ignored.
                if (leaderGridIdx < 0 && cars[i].Position == 1) { leaderGridIdx = i; }
                if (playerGridIdx < 0 && cars[i].IsPlayer) { playerGridIdx = i; }

                // Starting position. During the lap-1 start pileup only cars still on their
                // first lap may record one.
                int? start = cars[i].StartPosition;
                if (start.HasValue && start.Value > 0)
                {
                    // In a pileup, a car already on lap 2 or later keeps its earlier stored start
                    // rather than overwriting it.
                    if (!gridInLap1StartPileup || cars[i].Laps < 1)
                    {
                        _startPositionByIdx[idx] = start.Value;
                        _startClassByIdx[idx] = classId;
                    }
                }

                _classCarCountScratch[classId]++;
                // Fastest positive best lap of the class, which drives class ordering; a zero or
                // negative best lap is no timed lap.
                if (cars[i].BestMs.HasValue && cars[i].BestMs.Value > 0
                    && cars[i].BestMs.Value < _classBestMsScratch[classId])
                    _classBestMsScratch[classId] = cars[i].BestMs.Value;

                // Same minimum, but over this packet's connected cars only.
                if (cars[i].IsConnected && cars[i].BestMs.HasValue && cars[i].BestMs.Value > 0
                    && cars[i].BestMs.Value < _classBestConnectedMsScratch[classId])
                    _classBestConnectedMsScratch[classId] = cars[i].BestMs.Value;

                // First usable class name for a slot wins: the plugin's class string, else one
                // derived from the car name.
                if (_classNameById[classId] == null)
                {
                    // The literal "None" counts as no class name.
                    if (!string.IsNullOrEmpty(cars[i].CarClassRaw) && cars[i].CarClassRaw != "None")
                    {
                        _classNameById[classId] = Truncate(cars[i].CarClassRaw, LeaderboardPacket.ClassInfo.MaxNameLength);
                    }
                    else
                    {
                        string derived = CarNameTable.ClassNameFromCarName(cars[i].CarModel);
                        if (derived != null) _classNameById[classId] = Truncate(derived, LeaderboardPacket.ClassInfo.MaxNameLength);
                    }
                }

                // Adopt the class colour whenever the raw string changes and normalizes.
                string colorRaw = cars[i].ClassColorRaw;
                if (!string.IsNullOrEmpty(colorRaw)
                    && !StringEquals(_classLastRawColorById[classId], colorRaw))
                {
                    _classLastRawColorById[classId] = colorRaw;
                    string normalized = NormalizeColor(colorRaw);
                    if (normalized != null)
                    {
                        _classColorById[classId] = normalized;
                    }
                }
            }

            // Start ranks are computed within each class.
            if (IsRaceSession) ComputeStartRanks();

            // Order classes by fastest accepted best lap, ties by class id.
            int classCount = _nextClassId < MaxClasses ? _nextClassId : MaxClasses;
            int orderCount = 0;
            for (int c = 0; c < classCount; c++)
            {
                if (_classCarCountScratch[c] == 0) continue;
                _classOrder[orderCount] = c;
                orderCount++;
            }

            InsertionSort(_classOrder, orderCount, _compareClassesDelegate);

            // Emit class list in the sorted order.
            for (int r = 0; r < orderCount; r++)
            {
                int classId = _classOrder[r];
                string key = _classKeyById[classId];
                LeaderboardPacket.ClassInfo ci = outPkt.Classes[outPkt.ClassCount];
                ci.Clear();
                ci.Id = (byte)classId;
                ci.Name = _classNameById[classId];
                ci.ColorHint = _classColorById[classId];
                ci.CarCount = _classCarCountScratch[classId];
                int sofOverride;
                ci.Sof = _classSofOverride.TryGetValue(key, out sofOverride) ? (int?)sofOverride : null;
                outPkt.ClassCount++;
            }

            // Build the sort index permutation: each slot in _order holds the original cars[] index.
            for (int i = 0; i < validCount; i++) _order[i] = _validCarOriginalIndex[i];
            // The car comparison delegate takes only indices, so it reads the array through this
            // field; it must be set before the sort.
            _currentCars = cars;
            InsertionSort(_order, validCount, _compareCarsDelegate);

            // Fastest grid lap turns a distance gap (in laps) into milliseconds.
            int refLapMs = globalBestMs == NoBest ? 0 : globalBestMs;
            bool haveLeader = leaderGridIdx >= 0
                              && cars[leaderGridIdx].IsConnected
                              && _distanceKnownForCar[leaderGridIdx];
            double leaderDist = haveLeader ? _distanceForCar[leaderGridIdx] : 0;
            bool havePlayer = playerGridIdx >= 0
                              && cars[playerGridIdx].IsConnected
                              && _distanceKnownForCar[playerGridIdx];
            double playerDist = havePlayer ? _distanceForCar[playerGridIdx] : 0;

            int classRank = 0;
            int currentDenseClassId = -1;
            // Reference values of the class's first connected car, and of the connected car
            // directly ahead.
            bool haveClassLeader = false;
            bool classLeaderDistOk = false;
            double classLeaderDist = 0;
            bool classLeaderGapOk = false;
            int classLeaderGapMs = 0;
            bool aheadDistOk = false;
            double aheadDist = 0;
            bool aheadGapOk = false;
            int aheadGapMs = 0;
            for (int k = 0; k < validCount; k++)
            {
                int carIdx = _order[k];
                int classId = _classIdForCar[carIdx];
                if (classId != currentDenseClassId)
                {
                    currentDenseClassId = classId;
                    // Sorting by class first makes each class one contiguous run, so a class
                    // change resets the rank and the reference cars.
                    classRank = 0;
                    haveClassLeader = false;
                }
                // The rank counts unranked cars too, but those are sorted last in their class so
                // ranked cars keep 1..n.
                classRank++;

                CarInput c = cars[carIdx];

                // Fold a standing car's rest settings in before anything reads them.
                ApplyHeldRest(_idxForCar[carIdx], ref c, nowMs);

                bool carDistOk = _distanceKnownForCar[carIdx];
                double carDist = _distanceForCar[carIdx];

                bool gapLeaderOk = SimHubGapToLeaderMs(c, out int gapLeaderMs);

                LeaderboardPacket.Entry row = outPkt.Entries[outPkt.EntryCount];
                row.Clear();
                row.Idx = (byte)_idxForCar[carIdx];
                row.CarNumber = Truncate(c.CarNumber, 6);
                row.ClassId = (byte)classId;
                row.Laps = c.Laps;
                row.BestMs = c.BestMs;
                row.LastMs = c.LastMs;
                row.S1 = c.S1Ms;
                row.S2 = c.S2Ms;
                row.S3 = c.S3Ms;
                row.TrackPos = c.TrackPos;
                row.IsPlayer = c.IsPlayer;

                // Positive game Position keeps its class rank; anything else is unplaced.
                row.Pos = c.Position > 0 ? (int?)c.Position : null;
                row.PosClass = c.Position > 0 ? (int?)classRank : null;
                row.IsConnected = c.IsConnected;

                if (c.IsPlayer)
                {
                    PlayerPosClass = row.PosClass;
                    PlayerClassCarCount = _classCarCountScratch[classId];
                }

                // Gap to the overall leader: the plugin's value, else the distance gap.
                if (c.GapToLeaderS.HasValue)
                {
                    row.GapLeaderMs = (int)Math.Round(c.GapToLeaderS.Value * 1000.0);
                }
                else if (carIdx != leaderGridIdx && haveLeader && carDistOk && refLapMs > 0
                         && leaderDist - carDist >= 0.0)
                {
                    row.GapLeaderMs = (int)Math.Round((leaderDist - carDist) * refLapMs);
                }

                if (!c.IsPlayer)
                {
                    if (c.GapToPlayerS.HasValue)
                    {
                        row.GapToPlayerMs = (int)Math.Round(c.GapToPlayerS.Value * 1000.0);
                    }
                    else if (havePlayer && carDistOk && refLapMs > 0)
                    {
                        // Positive means the player is ahead of this car; no sign clamp applies
                        // here.
                        row.GapToPlayerMs = (int)Math.Round((playerDist - carDist) * refLapMs);
                    }
                }

                if (!playerConnected)
                {
                    row.GapToPlayerMs = null;
                }

                byte pitState = ResolvePitState(_idxForCar[carIdx], c);
                row.PitState = pitState;
                int pitCount = UpdatePitStopCount(_idxForCar[carIdx], c, pitState, nowMs);
                // With pit counting on, the game's own rest count wins over the tracked count;
                // with it off, the plugin's count ships.
                row.PitCount = CountPitStops
                    ? (c.RestPitStops.HasValue ? (int?)c.RestPitStops : (_pitCountTrusted ? (int?)pitCount : null))
                    : c.PitCount;
                row.LastPitLap = _lastPitLapByIdx[_idxForCar[carIdx]];
                row.PosGainClass = ResolvePosGainClass(_idxForCar[carIdx], row.PosClass);
                row.Penalties = c.RestPenalties.HasValue ? c.RestPenalties : _penaltiesByIdx[_idxForCar[carIdx]];
                row.FinishStatus = c.RestFinishStatus.HasValue ? c.RestFinishStatus : _finishByIdx[_idxForCar[carIdx]];

                // Personal-best marker: a connected car whose best lap ties the class's fastest
                // connected best lap.
                row.IsClassBest = c.IsConnected && c.BestMs.HasValue && c.BestMs.Value > 0
                    && c.BestMs.Value == _classBestConnectedMsScratch[classId];

                // A disconnected car never becomes the class leader or the car ahead for the rows
                // that follow.
                if (!c.IsConnected)
                {
                    row.GapClassMs = null;
                    row.IntervalMs = null;
                    row.GapToPlayerMs = null;
                    row.LapsToLeader = null;
                    row.GapLeaderMs = null;
                }
                else if (!haveClassLeader)
                {
                    // The first connected car in the class run gets no class gap or interval; it
                    // seeds both reference sets.
                    haveClassLeader = true;
                    classLeaderDistOk = carDistOk;
                    classLeaderDist = carDist;
                    classLeaderGapOk = gapLeaderOk;
                    classLeaderGapMs = gapLeaderMs;

                    aheadDistOk = carDistOk;
                    aheadDist = carDist;
                    aheadGapOk = gapLeaderOk;
                    aheadGapMs = gapLeaderMs;
                }
                else
                {
                    // Gap to the class leader: whole laps when a lap or more behind, else a
                    // time gap within the lap.
                    if (carDistOk && classLeaderDistOk)
                    {
                        double classLeaderDelta = classLeaderDist - carDist;
                        if (classLeaderDelta >= 1.0)
                        {
                            row.LapsToLeader = (int)Math.Floor(classLeaderDelta);
                        }
                        else if (classLeaderDelta >= 0.0)
                        {
                            row.GapClassMs = GapWithinLapMs(gapLeaderOk, gapLeaderMs,
                                classLeaderGapOk, classLeaderGapMs, classLeaderDelta, refLapMs);
                        }
                        else if (gapLeaderOk && classLeaderGapOk)
                        {
                            // The car reads ahead of its class leader by distance, so the
                            // difference of the two leader gaps is used instead.
                            row.GapClassMs = gapLeaderMs - classLeaderGapMs;
                        }
                    }

                    // Interval to the connected car directly ahead, within one lap only.
                    if (carDistOk && aheadDistOk)
                    {
                        double intervalDelta = aheadDist - carDist;
                        if (intervalDelta >= 0.0 && intervalDelta < 1.0)
                        {
                            int? interval = GapWithinLapMs(gapLeaderOk, gapLeaderMs,
                                aheadGapOk, aheadGapMs, intervalDelta, refLapMs);
                            if (interval.HasValue && interval.Value >= 0)
                            {
                                row.IntervalMs = interval;
                            }
                        }
                    }

                    // The car ahead is updated even when this row got no interval, so the next row
                    // compares against this car.
                    aheadDistOk = carDistOk;
                    aheadDist = carDist;
                    aheadGapOk = gapLeaderOk;
                    aheadGapMs = gapLeaderMs;
                }

                outPkt.EntryCount++;
            }

            // Follow-the-field pair: the player's connected, ranked neighbours in its class.
            outPkt.AheadIdx = null;
            outPkt.BehindIdx = null;
            int playerDense = -1;
            for (int k = 0; k < validCount; k++)
            {
                if (cars[_order[k]].IsPlayer)
                {
                    playerDense = k;
                    break;
                }
            }
            // An unranked player gets no neighbours; neighbours must be connected, ranked, and in
            // the same class run.
            if (playerDense >= 0 && cars[_order[playerDense]].Position > 0) {
                int playerClassId = _classIdForCar[_order[playerDense]];
                for (int k = playerDense - 1; k >= 0 && _classIdForCar[_order[k]] == playerClassId; k--) {
                    CarInput car = cars[_order[k]];
                    if (car.IsConnected && car.Position > 0) {
                        outPkt.AheadIdx = (byte)_idxForCar[_order[k]];
                        break;
                    }
                }
                for (int k = playerDense + 1; k < validCount && _classIdForCar[_order[k]] == playerClassId; k++) {
                    CarInput car = cars[_order[k]];
                    if (car.IsConnected && car.Position > 0) {
                        outPkt.BehindIdx = (byte)_idxForCar[_order[k]];
                        break;
                    }
                }
            }
        }

        // Pit state: 0 none, 1 in the box, 2 on pit road, 3 in the lane after a stop.
        private byte ResolvePitState(int idx, CarInput car)
        {
            const byte stateNone = 0;
            const byte stateInBox = 1;
            const byte stateOnPitRoad = 2;
            const byte stateLaneAfterStop = 3;

            byte state;
            // Only the Stopped rest word means a service is underway.
            bool restStopped = car.RestPitState is LmuPitState.Stopped;

            // Any other rest-word selection ends a spent hold.
            if (car.RestPitState is not null && !restStopped)
            {
                _pitHoldRestSpent[idx] = false;
            }

            // SimHub's own in-pit or standing signal confirms the stop and re-anchors the hold at
            // the current position every tick.
            if (car.InPit || car.StandingStill)
            {
                state = stateInBox;
                _stoppedSinceEntry[idx] = true;
                _pitSimHubConfirmed[idx] = true;
                ArmPitHold(idx, car.TrackPos);
            }
            else if (car.InPitLane)
            {
                // Following tracks a car that creeps in the box, but only for a rest-armed hold
                // while the word stays Stopped.
                bool followHeld = _pitHoldFollow[idx] && restStopped;
                if (_pitHoldArmed[idx]
                    && car.TrackPos is { } hp
                    && (followHeld || WithinPitHold(hp, _pitHoldPos[idx])))
                {
                    // Still standing at the hold position (or following it while the rest
                    // word reads Stopped).
                    state = stateInBox;
                    _stoppedSinceEntry[idx] = true;
                    if (followHeld)
                    {
                        _pitHoldPos[idx] = hp;
                    }
                }
                else
                {
                    if (_pitHoldArmed[idx])
                    {
                        // Moved beyond the hold window: the hold is spent.
                        _pitHoldArmed[idx] = false;
                        _pitHoldFollow[idx] = false;
                        _pitHoldRestSpent[idx] = true;
                    }

                    // A spent hold or a SimHub-confirmed visit cannot be re-armed by the rest word
                    // alone until the car leaves the lane.
                    if (restStopped && !_pitHoldRestSpent[idx] && !_pitSimHubConfirmed[idx]
                        && car.TrackPos is { } rp)
                    {
                        // The rest word reads Stopped without SimHub's confirmation: arm a
                        // rest-driven hold.
                        state = stateInBox;
                        _stoppedSinceEntry[idx] = true;
                        ArmPitHold(idx, rp, byRest: true);
                    }
                    else
                    {
                        // Only a newly observed lane car clears an earlier stop.
                        if (!_wasInPitLane[idx]) _stoppedSinceEntry[idx] = false;
                        state = _stoppedSinceEntry[idx] ? stateLaneAfterStop : stateOnPitRoad;
                    }
                }
            }
            else
            {
                state = stateNone;
                _stoppedSinceEntry[idx] = false;
                _pitHoldArmed[idx] = false;
                _pitHoldFollow[idx] = false;
                _pitSimHubConfirmed[idx] = false;
                _pitHoldRestSpent[idx] = false;
            }

            _wasInPitLane[idx] = car.InPitLane;
            return state;
        }

        // Arms (or re-anchors) the hold at the given position. byRest is true for the
        // rest-word arming; the follow window applies only to that.
        private void ArmPitHold(int idx, float? trackPos, bool byRest = false)
        {
            if (trackPos is { } hp)
            {
                _pitHoldPos[idx] = hp;
                _pitHoldArmed[idx] = true;
                _pitHoldFollow[idx] = byRest;
            }
            else
            {
                _pitHoldArmed[idx] = false;
                _pitHoldFollow[idx] = false;
            }
        }

        private static bool WithinPitHold(float a, float b)
        {
            float diff = a - b;
            if (diff < 0) diff = -diff;
            // Shortest distance round the lap: a raw difference above half a lap wraps, so 0.98
            // against 0.02 gives 0.04, not 0.96.
            if (diff > 0.5f) diff = 1.0f - diff;
            return diff <= PitHoldMoveLaps;
        }

        // Pit visit tracking: entry records the pending lap; a visit that came from the track
        // and stood in the box for 2 s counts as a stop once the car has been out for 2 s.
        private int UpdatePitStopCount(int idx, CarInput car, byte pitState, long nowMs)
        {
            const byte stateInBox = 1;

            bool isInPit = car.InPitLane || car.InPit || car.StandingStill;

            // A car first seen already in the pits is treated as mid-visit but not from the track,
            // so it never counts as a stop.
            if (!_pitCountSeen[idx])
            {
                // First observation commits no visit.
                _pitCountSeen[idx] = true;
                _pitVisitActive[idx] = isInPit;
                _pitVisitFromTrack[idx] = false;
                _pitVisitStopped[idx] = false;
                _pitInSinceMs[idx] = NoTime;
                _pitOutSinceMs[idx] = NoTime;
            }

            int? gamePitCount = CountPitStops ? car.RestPitStops : car.PitCount;

            if (isInPit)
            {
                _pitOutSinceMs[idx] = NoTime;
                if (!_pitVisitActive[idx])
                {
                    _pitVisitActive[idx] = true;
                    _pitVisitFromTrack[idx] = true;
                    _pitVisitStopped[idx] = false;
                    if (car.IsConnected)
                    {
                        // The entry lap is LapCurrent; zero ships no lap.
                        _pendingPitEntryLap[idx] = (car.LapCurrent is int lc && lc > 0) ? (int?)lc : null;
                        _pitEntryDisconnected[idx] = false;
                    }
                    else
                    {
                        _pendingPitEntryLap[idx] = null;
                        _pitEntryDisconnected[idx] = true;
                    }

                    _pitLapCommittedThisVisit[idx] = false;
                }

                // A stop needs the car in the box for at least 2 s.
                if (pitState == stateInBox)
                {
                    if (_pitInSinceMs[idx] == NoTime)
                    {
                        _pitInSinceMs[idx] = nowMs;
                    }
                    else if (!_pitVisitStopped[idx] && nowMs - _pitInSinceMs[idx] >= PitStopConfirmMs)
                    {
                        _pitVisitStopped[idx] = true;
                    }
                }
                else
                {
                    // Only an uninterrupted stand counts.
                    _pitInSinceMs[idx] = NoTime;
                }
            }
            else
            {
                _pitInSinceMs[idx] = NoTime;

                if (_pitVisitActive[idx])
                {
                    // Leaving the lane briefly and re-entering within 2 s keeps the same visit
                    // open.
                    if (_pitOutSinceMs[idx] == NoTime)
                    {
                        _pitOutSinceMs[idx] = nowMs;
                    }
                    else if (nowMs - _pitOutSinceMs[idx] >= PitExitConfirmMs)
                    {
                        // Arm the rest-count window with the entry lap so a later rest-count
                        // change can still commit it.
                        if (_pitVisitFromTrack[idx] && CountPitStops && car.RestPitStops is not null
                            && !_pitLapCommittedThisVisit[idx] && !_pitEntryDisconnected[idx])
                        {
                            _restWinArmed[idx] = true;
                            _restWinLap[idx] = _pendingPitEntryLap[idx];
                            _restWinSinceMs[idx] = _pitOutSinceMs[idx];
                            _restWinPluginStop[idx] = _pitVisitStopped[idx];
                        }

                        if (_pitVisitFromTrack[idx] && _pitVisitStopped[idx])
                        {
                            _pitStopCount[idx]++;
                            // With a rest count present, the lap is committed by the rising-count
                            // path below, not here.
                            if (CountPitStops && car.RestPitStops is null)
                            {
                                CommitLastPitLap(idx, car);
                            }
                        }

                        _pendingPitEntryLap[idx] = null;
                        _pitEntryDisconnected[idx] = false;
                        _pitLapCommittedThisVisit[idx] = false;
                        _pitVisitActive[idx] = false;
                        _pitVisitFromTrack[idx] = false;
                        _pitVisitStopped[idx] = false;
                        _pitOutSinceMs[idx] = NoTime;
                    }
                }
            }

            // The armed window ends on a new visit or after the commit window; if the count
            // disappears inside it, a plugin-confirmed stop commits its lap.
            if (_restWinArmed[idx])
            {
                // A new visit or expiry of the window drops it without committing anything.
                if (_pitVisitActive[idx] || nowMs - _restWinSinceMs[idx] > RestCommitWindowMs)
                {
                    _restWinArmed[idx] = false;
                }
                else if (!gamePitCount.HasValue)
                {
                    _restWinArmed[idx] = false;
                    if (_restWinPluginStop[idx])
                    {
                        RestoreWindowLap(idx);
                        CommitLastPitLap(idx, car);
                    }
                }
            }

            // A rising count commits the last pit lap.
            if (gamePitCount is int count)
            {
                // The first reading only sets the baseline; a falling count commits nothing.
                if (_lastGamePitCountByIdx[idx] is int prev && count > prev)
                {
                    if (_pitVisitFromTrack[idx])
                    {
                        CommitLastPitLap(idx, car);
                    }
                    else if (_restWinArmed[idx])
                    {
                        _restWinArmed[idx] = false;
                        RestoreWindowLap(idx);
                        CommitLastPitLap(idx, car);
                    }
                }

                // The baseline keeps its last value while the count is absent.
                _lastGamePitCountByIdx[idx] = gamePitCount;
            }

            return _pitStopCount[idx];
        }

        private void RestoreWindowLap(int idx)
        {
            _pendingPitEntryLap[idx] = _restWinLap[idx];
            _restWinLap[idx] = null;
            _pitEntryDisconnected[idx] = false;
            _pitLapCommittedThisVisit[idx] = false;
        }

        private void CommitLastPitLap(int idx, CarInput car)
        {
            // At most one commit per visit, whichever of the paths reaches here first.
            if (_pitLapCommittedThisVisit[idx]) return;
            _pitLapCommittedThisVisit[idx] = true;
            // A visit entered while disconnected keeps the previous last pit lap.
            if (_pitEntryDisconnected[idx])
            {
                SimHub.Logging.Current.Info(
                    $"DorriVio: pit stop entry skipped (disconnected) idx={idx} last_pit_lap kept=" +
                    $"{(_lastPitLapByIdx[idx].HasValue ? _lastPitLapByIdx[idx].Value.ToString() : "nil")}");
                return;
            }
            _lastPitLapByIdx[idx] = _pendingPitEntryLap[idx];
            _pendingPitEntryLap[idx] = null;
            string lastPitLap = _lastPitLapByIdx[idx].HasValue ? _lastPitLapByIdx[idx].Value.ToString() : "nil";
            string enterAt = car.PitEnterAtLap.HasValue ? car.PitEnterAtLap.Value.ToString("F3") : "nil";
            SimHub.Logging.Current.Info(
                $"DorriVio: pit stop committed idx={idx} last_pit_lap={lastPitLap} " +
                $"PitEnterAtLap={enterAt}");
        }

        // Computes per-idx start ranks from _startPositionByIdx, scoped by class: a rank only
        // compares against cars with the same start class. Indices without a start position
        // get rank 0.
        private void ComputeStartRanks()
        {
            int n = _nextIdx < MaxCars ? _nextIdx : MaxCars;
            for (int idx = 0; idx < n; idx++)
            {
                int s = _startPositionByIdx[idx];
                // Quadratic over the idx range, which MaxCars bounds.
                if (s <= 0) { _startRankByIdx[idx] = 0; continue; }
                int cls = _startClassByIdx[idx];
                int rank = 1;
                for (int j = 0; j < n; j++)
                {
                    int os = _startPositionByIdx[j];
                    if (j != idx && os > 0 && os < s && _startClassByIdx[j] == cls) rank++;
                }
                _startRankByIdx[idx] = rank;
            }
        }

        // PosGainClass is only defined in a race with a known start and class position.
        // Wire value is StartRank - PosClass (positive = gained).
        private int? ResolvePosGainClass(int idx, int? posClass)
        {
            // Negative means places lost.
            if (!IsRaceSession || !posClass.HasValue || _startPositionByIdx[idx] <= 0) return null;
            return _startRankByIdx[idx] - posClass.Value;
        }

        // Sort comparison for class indices: fastest accepted best lap first, ties by class id.
        private int CompareClasses(int classIdA, int classIdB)
        {
            int ma = _classBestMsScratch[classIdA];
            int mb = _classBestMsScratch[classIdB];
            if (ma != mb)
                return ma.CompareTo(mb);
            return classIdA.CompareTo(classIdB);
        }

        // Sort comparison for indices into a CarInput[]: by class, then by Position when
        // present, else by TrackPos (higher progress first).
        private int CompareCarsCurrent(int a, int b) => CompareCars(_currentCars, a, b);

        private int CompareCars(CarInput[] cars, int a, int b)
        {
            int classA = _classIdForCar[a];
            int classB = _classIdForCar[b];
            if (classA != classB)
            {
                int ma = _classBestMsScratch[classA];
                int mb = _classBestMsScratch[classB];
                if (ma != mb)
                    return ma.CompareTo(mb);
                return classA.CompareTo(classB);
            }

            // Same class: cars with a position > 0 sort before unranked cars.
            bool aUnranked = cars[a].Position <= 0;
            bool bUnranked = cars[b].Position <= 0;
            if (aUnranked != bUnranked)
                return aUnranked ? 1 : -1;

            if (!aUnranked)
            {
                // Equal positions in one class fall through to nothing else; their order follows
                // insertion order, which is stable.
                return cars[a].Position.CompareTo(cars[b].Position);
            }

            // Both unranked: higher progress fraction sorts ahead.
            float posA = cars[a].TrackPos ?? -1f;
            float posB = cars[b].TrackPos ?? -1f;
            if (posA != posB)
                return posB.CompareTo(posA);

            // Final tie on the array index keeps the order deterministic.
            return a.CompareTo(b);
        }

        // Insertion sort over a small int[] without allocations.
        private static void InsertionSort(int[] order, int count, Comparison<int> compare)
        {
            for (int i = 1; i < count; i++)
            {
                int v = order[i];
                int j = i - 1;
                // Strictly greater only, so equal items keep their order and the sort is stable.
                while (j >= 0 && compare(order[j], v) > 0)
                {
                    order[j + 1] = order[j];
                    j--;
                }
                order[j + 1] = v;
            }
        }

        // Builds the roster packet: names, car, class, iRating and license per car, connected
        // or not. Returns true if any wire-visible field changed this tick or was seen for the
        // first time.
        internal bool BuildRoster(CarInput[] cars, int count, RosterPacket outPkt)
        {
            outPkt.Clear();
            _claimStamp++;
            if (count > MaxCars)
            {
                count = MaxCars;
            }

            bool anyChanged = false;

            for (int i = 0; i < count; i++)
            {
                int classId = ResolveClassId(cars[i].ClassKey);
                if (classId < 0) continue;

                int idx = ResolveIdx(cars[i].Id, cars[i].CarNumber);
                string carNumberTrunc = Truncate(cars[i].CarNumber, 6);

                // A slot seen for the first time always recomputes, so the cached strings are
                // never read before they are set.
                bool fieldsChanged = !_lastRosterKnown[idx]
                    || !RawStringUnchanged(_rawCarModelByIdx[idx], cars[i].CarModel)
                    || !RawStringUnchanged(_rawShortNameByIdx[idx], cars[i].ShortName)
                    || !RawStringUnchanged(_rawDriverNameByIdx[idx], cars[i].DriverName);

                string driverShortFinal;
                string carModelFinal;
                string mfrFinal;
                if (fieldsChanged)
                {
                    // Raw plugin strings changed since the last compute for this slot: the only
                    // time truncate + manufacturer map runs.
                    _rawCarModelByIdx[idx] = cars[i].CarModel;
                    _rawShortNameByIdx[idx] = cars[i].ShortName;
                    _rawDriverNameByIdx[idx] = cars[i].DriverName;

                    // Prefer ShortName over DriverName; the wire slot holds 16 characters.
                    string driverShortCandidate = !string.IsNullOrEmpty(cars[i].ShortName)
                        ? cars[i].ShortName
                        : cars[i].DriverName;
                    driverShortFinal = Truncate(driverShortCandidate, 16);

                    carModelFinal = TruncateCarModel(cars[i].CarModel, RosterPacket.Entry.MaxCarModelLength);
                    mfrFinal = CarNameTable.Manufacturer(cars[i].CarModel);

                    _lastDriverShortByIdx[idx] = driverShortFinal;
                    _lastCarModelByIdx[idx] = carModelFinal;
                    _lastMfrByIdx[idx] = mfrFinal;
                }
                else
                {
                    driverShortFinal = _lastDriverShortByIdx[idx];
                    carModelFinal = _lastCarModelByIdx[idx];
                    mfrFinal = _lastMfrByIdx[idx];
                }

                RosterPacket.Entry entry = outPkt.Entries[outPkt.EntryCount];
                entry.Clear();
                entry.Idx = (byte)idx;
                entry.CarNumber = carNumberTrunc;
                entry.ClassId = (byte)classId;
                entry.DriverShort = driverShortFinal;
                entry.Mfr = mfrFinal;
                entry.CarModel = carModelFinal;
                entry.IRating = _iratingByIdx[idx];
                entry.LicClass = _licClassByIdx[idx];
                outPkt.EntryCount++;

                // Compared against the last shipped values; a change updates them so the next tick
                // reports no change.
                bool ratingChanged = _iratingByIdx[idx] != _lastIratingByIdx[idx]
                    || _licClassByIdx[idx] != _lastLicClassByIdx[idx];
                if (ratingChanged)
                {
                    _lastIratingByIdx[idx] = entry.IRating;
                    _lastLicClassByIdx[idx] = entry.LicClass;
                }

                // A first observation, a car-number change, a class change, a rating update or
                // a name/car change marks the roster as changed.
                if (!_lastRosterKnown[idx]
                    || !StringEquals(_lastCarNumberByIdx[idx], carNumberTrunc)
                    || _lastClassIdByIdx[idx] != (byte)classId
                    || ratingChanged
                    || fieldsChanged)
                {
                    anyChanged = true;
                    _lastRosterKnown[idx] = true;
                    _lastCarNumberByIdx[idx] = carNumberTrunc;
                    _lastClassIdByIdx[idx] = (byte)classId;
                }
            }

            return anyChanged;
        }

        // Reference-equality fast path before String.Equals.
        private static bool RawStringUnchanged(string? cached, string? current)
            => ReferenceEquals(cached, current)
               || string.Equals(cached, current, StringComparison.Ordinal);

        private static bool StringEquals(string? a, string? b)
            => string.Equals(a, b, StringComparison.Ordinal);

        private static string? Truncate(string? value, int maxLength)
        {
            if (value == null) return null;
            if (value.Length <= maxLength) return value;
            return value.Substring(0, maxLength);
        }

        // Variant of Truncate that prefers a clean break at a space boundary inside the budget.
        private static string? TruncateCarModel(string? value, int maxLength)
        {
            if (value == null) return null;
            if (value.Length <= maxLength) return value;
            string trimmed = value.Substring(0, maxLength);
            int space = trimmed.LastIndexOf(' ');
            // A space at index 0 would leave nothing, so the hard cut is kept then.
            if (space > 0) trimmed = trimmed.Substring(0, space);
            // Example: a 32-character cut ending inside a word drops that partial word and any
            // trailing space.
            return trimmed.TrimEnd();
        }

        internal static bool SelfTest()
        {
            return SelfTestSize() &&
                   SelfTestWireKeys() &&
                   SelfTestExitTrafficWire() &&
                   SelfTestBuilderLogic() &&
                   SelfTestCarModelTruncation() &&
                   SelfTestPosGainClassAndPenalties() &&
                   SelfTestGhostCarsAndUniqueIdx() &&
                   SelfTestPitStopCount() &&
                   SelfTestPitStateHold() &&
                   SelfTestLastPitLap() &&
                   SelfTestRestPitCount() &&
                   SelfTestRestPitState() &&
                   SelfTestClassBest() &&
                   SelfTestTargets() &&
                   SelfTestDisconnectedCars() &&
                   SelfTestGapsFromDistance() &&
                   SelfTestPlayerClassSummary() &&
                   SelfTestRating() && SelfTestFinishStatus();
        }

    }
}
