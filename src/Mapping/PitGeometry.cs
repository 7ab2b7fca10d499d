using System;
using DorriVio.Mapping;
using DorriVio.Packets;

namespace DorriVio.Mapping
{
    /// <summary>
    /// Mesure, par circuit, des positions de piste de l'entree de voie des stands,
    /// de la sortie de voie et du point de box, par observation des voitures.
    ///
    /// Pour chaque point, garde les 5 dernieres observations et publie leur
    /// mediane circulaire. Le point de box est pris a la premiere observation du
    /// joueur quand son chrono d'arret demarre; un point de box lu en direct
    /// est prioritaire sur la mediane mesuree.
    /// </summary>
    internal sealed class PitGeometry
    {
        /// <summary>
        /// Window of the last five sightings per point; once full, each new sighting pushes out the
        /// oldest, so a point can drift to a new spot after three consistent sightings outvote the
        /// older two.
        /// </summary>
        public const int SampleWindow = 5;
        /// <summary>
        /// Smallest circular move, in laps, that counts as a change of a published point and bumps
        /// Version; the self tests also use it as their tolerance for nearly equal positions.
        /// </summary>
        public const float VersionEpsilon = 0.0001f;
        /// <summary>Saut maximal de position (en tours) entre deux observations
        /// consecutives. Au-dela, la transition est traitee comme une
        /// teleportation et n'est pas mesuree.</summary>
        public const float TeleportJumpLaps = 0.05f;
        /// <summary>Marge avant l'entree publiee dans laquelle une position
        /// compte encore comme faisant partie de la voie.</summary>
        public const float LaneMarginLaps = 0.003f;

        /// <summary>
        /// Per-car state arrays are indexed directly by Entry.Idx, so every Idx must be below 256;
        /// a larger index would throw in Observe.
        /// </summary>
        private const int MaxIdx = 256;
        /// <summary>
        /// Marks a car whose previous pit state is not known; a transition is only measured when
        /// both the previous and the current state differ from this marker.
        /// </summary>
        private const byte Unknown = 255;

        private readonly Samples _entry = new Samples();
        private readonly Samples _exit = new Samples();
        private readonly Samples _box = new Samples();
        /// <summary>
        /// Previous pit state per car, starting unknown so the very first tick of a car can never
        /// look like a transition.
        /// </summary>
        private readonly byte[] _prevState = NewUnknownStates();
        /// <summary>
        /// NaN means no previous position, which makes IsTeleport accept the next sighting instead
        /// of comparing it to a stale value.
        /// </summary>
        private readonly float[] _prevTrackPos = NewUnknownPositions();
        /// <summary>
        /// True only while a car's current pit visit began with a clean 0 to 2 entry from the
        /// track; exits and box points are measured only for such visits, which keeps garage exits
        /// and teleports out of the samples.
        /// </summary>
        private readonly bool[] _visitFromTrack = new bool[MaxIdx];
        /// <summary>
        /// Last stop timer state seen together with the player, so the box is taken only on the
        /// tick where the timer goes from stopped to running.
        /// </summary>
        private bool _prevStopRunning;
        private float? _readBox;  // point de box lu en direct, prioritaire sur la mediane

        /// <summary>Position publiee. null = inconnue.</summary>
        public float? EntryPos { get; private set; }
        public float? ExitPos { get; private set; }
        public float? BoxPos { get; private set; }
        /// <summary>
        /// Bumped whenever a published point appears, disappears or moves by at least
        /// VersionEpsilon, so readers can detect a change by comparing one integer.
        /// </summary>
        public int Version { get; private set; }
        /// <summary>Vrai si un changement pas encore sauve existe.</summary>
        public bool Dirty { get; private set; }

        private static byte[] NewUnknownStates()
        {
            var arr = new byte[MaxIdx];
            for (int i = 0; i < MaxIdx; i++) arr[i] = Unknown;
            return arr;
        }

        private static float[] NewUnknownPositions()
        {
            var arr = new float[MaxIdx];
            for (int i = 0; i < MaxIdx; i++) arr[i] = float.NaN;
            return arr;
        }

        /// <summary>Nouvelle seance: efface toute la memoire pour ne pas
        /// melanger les mesures avec une autre configuration de circuit.</summary>
        public void Reset()
        {
            for (int i = 0; i < MaxIdx; i++)
            {
                _prevState[i] = Unknown;
                _prevTrackPos[i] = float.NaN;
                _visitFromTrack[i] = false;
            }
            _prevStopRunning = false;
            _readBox = null;
            _entry.Clear();
            _exit.Clear();
            _box.Clear();
            Dirty = false;
            Recompute();
        }

        /// <summary>Charge des valeurs sauvegardees comme mesures anciennes: les
        /// mesures deja observees sont replacees apres elles et restent les plus
        /// recentes.</summary>
        public void Seed(float[] entry, float[] exit, float[] box)
        {
            SeedOne(_entry, entry);
            SeedOne(_exit, exit);
            SeedOne(_box, box);
            Recompute();
        }

        /// <summary>Point de box lu en direct: publie en priorite sur la mediane
        /// mesuree, sans etre ajoute aux mesures ni sauvegarde. null = retour a
        /// la mediane mesuree. Une valeur impossible compte comme null.</summary>
        public void SetReadBox(float? value)
        {
            // NaN, infinities and values outside [0, 1] are treated as no reading, so they fall
            // back to the measured median instead of being published.
            if (value.HasValue && !IsUsable(value.Value)) value = null;
            // Same state as before, including null to null, is a no-op; a tiny change still calls
            // Recompute but only bumps Version if it moves by VersionEpsilon.
            if (value.HasValue == _readBox.HasValue && (!value.HasValue || value.Value == _readBox.Value)) return;
            _readBox = value;
            Recompute();
        }

        /// <summary>
        /// Rebuilds the window as stored values first and observed values after; because Add drops
        /// the oldest, observed values always survive and stored ones are the first pushed out.
        /// Example: five stored plus one observed keeps four stored and the observed last.
        /// </summary>
        private static void SeedOne(Samples target, float[] stored)
        {
            // A null or empty stored array leaves the current sightings untouched; unusable stored
            // values are skipped one by one.
            if (stored == null || stored.Length == 0) return;
            float[] observed = target.Copy();
            target.Clear();
            for (int i = 0; i < stored.Length; i++)
            {
                float value = stored[i];
                if (IsUsable(value)) target.Add(value);
            }
            for (int i = 0; i < observed.Length; i++) target.Add(observed[i]);
        }

        /// <summary>A appeler a chaque tick avec les entrees valides du paquet.
        /// playerStopTimerRunning indique si le chrono d'arret du joueur tourne.</summary>
        public void Observe(LeaderboardPacket.Entry[] entries, int count, bool playerStopTimerRunning)
        {
            // Set only when a sample is actually added, so Dirty and Recompute happen at most once
            // per tick.
            bool changed = false;
            // Only the first player entry in the list drives the stop timer logic; later entries
            // flagged as player are ignored for this tick.
            bool playerStopObserved = false;
            for (int i = 0; i < count; i++)
            {
                var e = entries[i];
                int idx = e.Idx;
                byte prev = _prevState[idx];
                byte state = e.PitState ?? Unknown;
                float previousPos = _prevTrackPos[idx];
                // The new position is stored before any check so the next tick always compares
                // against this tick; an unusable position becomes NaN and disables the teleport
                // check next time.
                _prevTrackPos[idx] = e.TrackPos.HasValue && IsUsable(e.TrackPos.Value) ? e.TrackPos.Value : float.NaN;

                if (prev != Unknown && state != Unknown && prev != state)
                {
                    // From state 0 only a direct change to 2 opens a visit; 0 to 1, 0 to 3 or any
                    // entry rejected by the checks closes it, so later exits and box points for
                    // that visit are ignored.
                    if (prev == 0)
                    {
                        // Entree en voie depuis la piste (0 -> 2), hors teleportation
                        // et hors de la voie deja publiee.
                        if (state != 2 || e.IsOutOfRace || IsTeleport(previousPos, e.TrackPos) || OutsideLane(EntryPos, ExitPos, e.TrackPos)) _visitFromTrack[idx] = false;
                        else { _visitFromTrack[idx] = true; if (AddIfUsable(_entry, e.TrackPos)) changed = true; }
                    }
                    else if (state == 0)
                    {
                        // Exit is measured only on a 3 to 0 change inside a visit opened from the
                        // track; oscillating between 3 and 1 never reaches this branch, so it adds
                        // nothing.
                        if (prev == 3 && _visitFromTrack[idx] && AddIfUsable(_exit, e.TrackPos)) changed = true;
                        _visitFromTrack[idx] = false;
                    }
                }
                else if (state == Unknown)
                {
                    // A car whose state becomes unknown loses its visit, since the path in between
                    // was not seen.
                    _visitFromTrack[idx] = false;
                }
                // Cars out of the race never keep a visit open, so they add neither exit nor box
                // even if the flag changes mid visit.
                if (e.IsOutOfRace) _visitFromTrack[idx] = false;

                // Stored after the transition checks because they compare against the state of the
                // previous tick.
                _prevState[idx] = state;

                if (e.IsPlayer && !playerStopObserved)
                {
                    playerStopObserved = true;
                    // Box is taken only on the rising edge of the stop timer and only inside a
                    // visit opened from the track; a timer already running, or one started outside
                    // a visit, adds nothing.
                    if (playerStopTimerRunning && !_prevStopRunning && _visitFromTrack[idx] && AddIfUsable(_box, e.TrackPos)) changed = true;
                }
            }

            // If no player entry was present this tick, the old timer state is kept so a rising
            // edge is not lost or invented.
            if (playerStopObserved) _prevStopRunning = playerStopTimerRunning;
            if (changed) { Dirty = true; Recompute(); }
        }

        /// <summary>Copie des mesures pour la sauvegarde et remise a zero du
        /// dirty.</summary>
        public PitGeometryStore.Snapshot TakeSnapshotForSave(string trackId)
        {
            // Dirty is cleared before copying; the live read box is never part of the snapshot,
            // only measured samples are.
            Dirty = false;
            return new PitGeometryStore.Snapshot(trackId, _entry.Copy(), _exit.Copy(), _box.Copy(), 0);
        }

        private static bool AddIfUsable(Samples s, float? v)
        {
            if (!v.HasValue || !IsUsable(v.Value)) return false;
            s.Add(v.Value);
            return true;
        }

        /// <summary>
        /// Track positions are fractions of a lap in [0, 1]; everything else is rejected before it
        /// reaches a sample window.
        /// </summary>
        internal static bool IsUsable(float v) => !float.IsNaN(v) && !float.IsInfinity(v) && v >= 0f && v <= 1f;

        /// <summary>Vrai si pos sort de la voie definie par entry/exit publies.
        /// Sans entry, exit ou pos utilisable, ou si la voie fait plus d'un
        /// demi-tour, aucun filtre. La voie va de entry moins la marge jusqu'a
        /// exit, avec une petite tolerance.</summary>
        internal static bool OutsideLane(float? entry, float? exit, float? pos)
        {
            if (!entry.HasValue || !exit.HasValue || !pos.HasValue || !IsUsable(pos.Value)) return false;
            // Lane length measured forward from entry, wrapping past the line. Example: entry
            // 0.9592 and exit 0.0946 give 0.1354.
            float length = Wrap(exit.Value - entry.Value);
            // Lanes longer than half a lap are not filtered, since forward and backward distance
            // would be ambiguous.
            if (length > 0.5f) return false;
            // Distance forward from entry minus the margin, compared with the lane length plus
            // 0.006. Example: with the lane above, 0.097 is inside and 0.0985 is outside; 0.955 is
            // outside because it is 0.0042 before entry, more than the 0.003 margin.
            return Wrap(pos.Value - (entry.Value - LaneMarginLaps)) > length + 0.006f;
        }

        /// <summary>Vrai si l'ecart circulaire entre la position precedente et
        /// la position courante depasse TeleportJumpLaps. Sans position
        /// precedente connue, pas de teleportation.</summary>
        private static bool IsTeleport(float previous, float? current)
        {
            if (float.IsNaN(previous) || !current.HasValue || !IsUsable(current.Value)) return false;
            // Uses the short circular gap, so 0.99 to 0.01 is a 0.02 jump and not 0.98.
            return Math.Abs(Offset(current.Value, previous)) > TeleportJumpLaps;
        }

        private void Recompute()
        {
            float? entry = _entry.Median();
            float? exit = _exit.Median();
            // A live box reading always wins over the measured median while it is set.
            float? box = _readBox.HasValue ? _readBox : _box.Median();
            // Version increases once per recompute, whichever of the three points moved.
            if (Moved(EntryPos, entry) || Moved(ExitPos, exit) || Moved(BoxPos, box)) Version++;
            EntryPos = entry;
            ExitPos = exit;
            BoxPos = box;
        }

        private static bool Moved(float? a, float? b)
        {
            // A point appearing or disappearing always counts as a move.
            if (a.HasValue != b.HasValue) return true;
            if (!a.HasValue) return false;
            return Math.Abs(Offset(b.Value, a.Value)) >= VersionEpsilon;
        }

        /// <summary>Ecart circulaire de v par rapport a reference, ramene dans
        /// ]-0.5, 0.5].</summary>
        private static float Offset(float v, float reference)
        {
            // Assumes both values lie in [0, 1], so the loops run at most once each. Example: 0.01
            // against 0.99 gives 0.02.
            float delta = v - reference;
            while (delta > 0.5f) delta--;
            while (delta <= -0.5f) delta++;
            return delta;
        }

        private static float Wrap(float v)
        {
            while (v >= 1f) v--;
            while (v < 0f) v++;
            return v;
        }

        // ---- Self-test ---------------------------------------------------

        internal static bool SelfTest()
        {
            // Stops at the first failing test; true means every scenario passed.
            return SelfTestEntryExitAndMedian()
                && SelfTestGarageExcluded()
                && SelfTestOscillationIgnored()
                && SelfTestCircularMedian()
                && SelfTestBoxOnStopChrono()
                && SelfTestSeedKeepsObservedNewest()
                && SelfTestReadBox()
                && SelfTestTeleportExcluded()
                && SelfTestLaneZone();
        }

        /// <summary>
        /// Sets the finish status before ticking; the tests use finish status 2 and 3 to make
        /// IsOutOfRace true, while null, 0 and 1 leave it false.
        /// </summary>
        private static void TickFinish(PitGeometry g, LeaderboardPacket.Entry[] e, int idx,
            byte? state, float? pos, byte? finish)
        {
            e[idx].FinishStatus = finish;
            Tick(g, e, idx, state, pos);
        }

        private static bool SelfTestLaneZone()
        {
            var g = new PitGeometry();
            var e = TestEntries(1);
            Tick(g, e, 0, 0, 0.955f); Tick(g, e, 0, 2, 0.9592f);
            Tick(g, e, 0, 1, 0.05f);
            Tick(g, e, 0, 3, 0.06f);
            Tick(g, e, 0, 0, 0.0946f);
            if (g._entry.Count != 1 || g._exit.Count != 1) return false;
            int v = g.Version;
            // entree hors de la voie publiee: ignoree
            Tick(g, e, 0, 0, 0.10183786f); Tick(g, e, 0, 2, 0.10183786f);
            Tick(g, e, 0, 1, 0.07333917f);
            if (g._entry.Count != 1 || g.Version != v || g._visitFromTrack[0]) return false;
            Tick(g, e, 0, 3, 0.0745f); Tick(g, e, 0, 0, 0.0946f);
            if (g._exit.Count != 1) return false;
            // entree dans la voie publiee: mesuree
            Tick(g, e, 0, 0, 0.955f); Tick(g, e, 0, 2, 0.959f);
            if (g._entry.Count != 2 || !g._visitFromTrack[0]) return false;
            if (OutsideLane(0.9592f, 0.0946f, 0.097f)) return false;
            if (!OutsideLane(0.9592f, 0.0946f, 0.0985f)) return false;
            if (OutsideLane(0.9592f, 0.0946f, 0.957f)) return false;
            if (!OutsideLane(0.9592f, 0.0946f, 0.955f)) return false;
            if (!OutsideLane(0.9592f, 0.0946f, 0.5f)) return false;
            if (OutsideLane(0.9592f, 0.0946f, 0f)) return false;
            if (OutsideLane(0.30f, 0.35f, 0.32f)) return false;
            if (!OutsideLane(0.30f, 0.35f, 0.40f)) return false;
            // valeurs manquantes: aucun filtre
            if (OutsideLane(null, 0.0946f, 0.5f) || OutsideLane(0.9592f, null, 0.5f) || OutsideLane(0.9592f, 0.0946f, null)) return false;
            // voie de plus d'un demi-tour: aucun filtre
            if (OutsideLane(0.1f, 0.8f, 0.95f)) return false;
            // sans sortie publiee, aucune entree n'est filtree
            g = new PitGeometry();
            e = TestEntries(1);
            Tick(g, e, 0, 0, 0.10183786f); Tick(g, e, 0, 2, 0.10183786f);
            if (!Near(g.EntryPos, 0.10183786f)) return false;
            Tick(g, e, 0, 1, 0.0733f);
            Tick(g, e, 0, 0, 0.5f); Tick(g, e, 0, 0, 0.52f);
            Tick(g, e, 0, 2, 0.55f);
            return g._entry.Count == 2;
        }

        private static bool SelfTestTeleportExcluded()
        {
            var g = new PitGeometry();
            var e = TestEntries(1);
            Tick(g, e, 0, 0, 0.62f);
            Tick(g, e, 0, 2, 0.10183786f);                                   // teleportation: pas mesuree
            Tick(g, e, 0, 1, 0.07333917f);
            Tick(g, e, 0, 3, 0.0745f);
            Tick(g, e, 0, 0, 0.0945f);
            if (g.EntryPos.HasValue || g.ExitPos.HasValue || g.Version != 0 || g.Dirty || g._visitFromTrack[0]) return false;
            Tick(g, e, 0, 0, 0.955f); Tick(g, e, 0, 2, 0.959f);
            if (!Near(g.EntryPos, 0.959f) || !g._visitFromTrack[0]) return false;
            Tick(g, e, 0, 1, 0.05f);
            Tick(g, e, 0, 3, 0.06f);
            Tick(g, e, 0, 0, 0.0945f);
            if (!Near(g.ExitPos, 0.0945f)) return false;

            // saut a travers la ligne de depart: ecart circulaire court
            g = new PitGeometry();
            e = TestEntries(1);
            Tick(g, e, 0, 0, 0.99f);
            Tick(g, e, 0, 2, 0.01f);
            if (!Near(g.EntryPos, 0.01f)) return false;

            // ecart juste sous le seuil: mesure
            g = new PitGeometry();
            e = TestEntries(1);
            Tick(g, e, 0, 0, 0.5f); Tick(g, e, 0, 2, 0.54f);
            if (!Near(g.EntryPos, 0.54f)) return false;
            // ecart au-dessus du seuil: ignore
            g = new PitGeometry();
            e = TestEntries(1);
            Tick(g, e, 0, 0, 0.5f); Tick(g, e, 0, 2, 0.56f);
            if (g.EntryPos.HasValue) return false;

            g = new PitGeometry();
            e = TestEntries(1);
            Tick(g, e, 0, 0, 0.98f); Tick(g, e, 0, 2, 0.04f);
            if (g.EntryPos.HasValue) return false;
            // sans position precedente: pas de teleportation
            g = new PitGeometry();
            e = TestEntries(1);
            Tick(g, e, 0, 0, null);
            Tick(g, e, 0, 2, 0.959f);
            if (!Near(g.EntryPos, 0.959f)) return false;
            // sans position courante: visite ouverte, rien de mesure
            g = new PitGeometry();
            e = TestEntries(1);
            Tick(g, e, 0, 0, 0.30f);
            Tick(g, e, 0, 2, null);
            if (g.EntryPos.HasValue || !g._visitFromTrack[0]) return false;

            g = new PitGeometry();
            e = TestEntries(1);
            Tick(g, e, 0, 0, 0.10183786f); Tick(g, e, 0, 2, 0.10183786f);
            if (!Near(g.EntryPos, 0.10183786f)) return false;
            // voiture hors course: rien de mesure
            g = new PitGeometry();
            e = TestEntries(1);
            TickFinish(g, e, 0, 0, 0.10183786f, 0); TickFinish(g, e, 0, 2, 0.10183786f, 3);
            TickFinish(g, e, 0, 1, 0.07333917f, 3);
            if (g.EntryPos.HasValue || g.Dirty || g._visitFromTrack[0]) return false;
            byte?[] finishStates = { null, 0, 1 };
            for (int k = 0; k < finishStates.Length; k++)
            {
                g = new PitGeometry();
                e = TestEntries(1);
                TickFinish(g, e, 0, 0, 0.955f, finishStates[k]);
                TickFinish(g, e, 0, 2, 0.959f, finishStates[k]);
                if (!Near(g.EntryPos, 0.959f)) return false;
            }
            g = new PitGeometry();
            e = TestEntries(1);
            TickFinish(g, e, 0, 0, 0.955f, 2); TickFinish(g, e, 0, 2, 0.959f, 2);
            if (g.EntryPos.HasValue) return false;
            g = new PitGeometry();
            e = TestEntries(1);
            e[0].IsPlayer = true;
            TickFinish(g, e, 0, 0, 0.955f, null);
            TickFinish(g, e, 0, 2, 0.959f, null);
            if (!Near(g.EntryPos, 0.959f)) return false;
            // passage hors course pendant la visite: ni sortie ni box
            TickFinish(g, e, 0, 2, 0.99f, 3); e[0].FinishStatus = 3;
            g.Observe(e, e.Length, true);
            TickFinish(g, e, 0, 3, 0.06f, 3);
            TickFinish(g, e, 0, 0, 0.0945f, 3);
            if (g.ExitPos.HasValue || g.BoxPos.HasValue) return false;
            // Reset efface la position precedente
            g = new PitGeometry();
            e = TestEntries(1);
            Tick(g, e, 0, 0, 0.62f); g.Reset();
            Tick(g, e, 0, 0, 0.955f); Tick(g, e, 0, 2, 0.959f);
            return Near(g.EntryPos, 0.959f);
        }

        private static bool SelfTestReadBox()
        {
            var g = new PitGeometry();
            var e = TestEntries(1);
            e[0].IsPlayer = true;
            Tick(g, e, 0, 0, 0.95f); Tick(g, e, 0, 2, 0.959f);
            Tick(g, e, 0, 2, 0.05f, true);          // demarrage du chrono: box mesuree
            if (!Near(g.BoxPos, 0.05f)) return false;
            g.TakeSnapshotForSave("t");
            int version = g.Version;
            g.SetReadBox(0.0877f);                  // point lu en direct prioritaire
            if (!Near(g.BoxPos, 0.0877f) || g.Version != version + 1 || g.Dirty || g._box.Count != 1) return false;
            g.SetReadBox(0.0877f);                  // meme valeur: rien
            g.SetReadBox(0.08771f);                 // sous VersionEpsilon: pas de nouvelle version
            if (g.Version != version + 1) return false;
            var snap = g.TakeSnapshotForSave("t");  // point lu jamais sauvegarde
            if (snap.Box.Length != 1 || Math.Abs(snap.Box[0] - 0.05f) > PitGeometry.VersionEpsilon) return false;
            g.SetReadBox(null);                     // retour a la mediane mesuree
            if (!Near(g.BoxPos, 0.05f) || g.Version != version + 2) return false;
            g.SetReadBox(float.NaN);                // valeur impossible ignoree
            g.SetReadBox(1.5f);
            if (!Near(g.BoxPos, 0.05f) || g.Version != version + 2) return false;
            // le point lu ne survit pas a Reset
            g.SetReadBox(0.0877f);
            g.Reset();
            return g.BoxPos == null;
        }

        private static LeaderboardPacket.Entry[] TestEntries(int n)
        {
            var arr = new LeaderboardPacket.Entry[n];
            for (int i = 0; i < n; i++) arr[i] = new LeaderboardPacket.Entry { Idx = (byte)i };
            return arr;
        }

        /// <summary>
        /// Each call overwrites the state and position of one car and runs a full Observe over all
        /// cars, so the other cars are observed again with their last values.
        /// </summary>
        private static void Tick(PitGeometry g, LeaderboardPacket.Entry[] e, int idx, byte? state, float? pos,
            bool stop = false)
        { e[idx].PitState = state; e[idx].TrackPos = pos; g.Observe(e, e.Length, stop); }

        private static bool Near(float? v, float expected)
        { return v.HasValue && Math.Abs(Offset(v.Value, expected)) < VersionEpsilon; }

        private static bool SelfTestEntryExitAndMedian()
        {
            var g = new PitGeometry();
            var e = TestEntries(1);
            float[] entries = { 0.957f, 0.958f, 0.99f, 0.9575f, 0.9578f, 0.9572f };
            float[] exits = { 0.088f, 0.0885f, 0.0883f, 0.2f, 0.0886f, 0.0884f };
            if (g.EntryPos != null || g.ExitPos != null || g.BoxPos != null) return false;
            for (int k = 0; k < entries.Length; k++)
            {
                Tick(g, e, 0, 0, 0.95f);
                Tick(g, e, 0, 2, entries[k]);
                if (k == 0 && !Near(g.EntryPos, 0.957f)) return false;  // premiere mesure publiee tout de suite
                Tick(g, e, 0, 1, 0.05f);
                Tick(g, e, 0, 3, 0.06f);
                Tick(g, e, 0, 0, exits[k]);
            }
            if (!Near(g.EntryPos, 0.9578f) || !Near(g.ExitPos, 0.0885f) || g.BoxPos != null || !g.Dirty) return false;
            return true;
        }

        private static bool SelfTestGarageExcluded()
        {
            var g = new PitGeometry();
            var e = TestEntries(2);
            // car 0: sortie sans entree vue
            Tick(g, e, 0, 2, 0.99f); Tick(g, e, 0, 0, 0.01f);
            // car 1: passage direct par 1 et 3, puis etat inconnu
            Tick(g, e, 1, 0, 0.40f);
            Tick(g, e, 1, 1, 0.041f);
            Tick(g, e, 1, 3, 0.05f);
            Tick(g, e, 1, 0, 0.093f);
            Tick(g, e, 1, null, null);
            Tick(g, e, 1, 2, 0.958f);
            if (g.EntryPos != null || g.ExitPos != null || g.Version != 0) return false;
            if (g.Dirty) return false;
            return true;
        }

        private static bool SelfTestOscillationIgnored()
        {
            var g = new PitGeometry();
            var e = TestEntries(1);
            Tick(g, e, 0, 0, 0.95f); Tick(g, e, 0, 2, 0.959f);
            Tick(g, e, 0, 1, 0.05f);

            // oscillation 3 <-> 1: aucune sortie
            for (int k = 0; k < 3; k++)
            {
                Tick(g, e, 0, 3, 0.0501f);
                if (g.ExitPos != null) return false;
                Tick(g, e, 0, 1, 0.0501f);
            }
            Tick(g, e, 0, 3, 0.06f);
            Tick(g, e, 0, 0, 0.0945f);
            return Near(g.EntryPos, 0.959f) && Near(g.ExitPos, 0.0945f) && g._exit.Count == 1;
        }

        private static bool SelfTestCircularMedian()
        {
            // wrap: des mesures autour du depart se mediennent sans rupture
            var s = new Samples();
            s.Add(0.998f); s.Add(0.002f);
            var m = s.Median();
            if (m == null || Math.Abs(Offset(m.Value, 0f)) > VersionEpsilon) return false;
            s.Add(0.996f); s.Add(0.004f); s.Add(0.999f);
            var m2 = s.Median();
            return m2 != null && Math.Abs(m2.Value - 0.999f) < VersionEpsilon;
        }

        private static bool SelfTestBoxOnStopChrono()
        {
            var g = new PitGeometry();
            var e = TestEntries(1);
            e[0].IsPlayer = true;
            // chrono sans entree vue en voie: pas de box
            Tick(g, e, 0, 0, 0.30f); Tick(g, e, 0, 1, 0.041f, true);
            Tick(g, e, 0, 3, 0.05f);
            Tick(g, e, 0, 0, 0.093f);
            if (g.BoxPos != null) return false;
            Tick(g, e, 0, 0, 0.95f); Tick(g, e, 0, 2, 0.959f);
            Tick(g, e, 0, 2, 0.0495f);
            Tick(g, e, 0, 2, 0.05f, true);       // demarrage du chrono: box mesuree
            Tick(g, e, 0, 1, 0.0502f, true);                // chrono deja actif: rien
            Tick(g, e, 0, 3, 0.0503f, true);
            Tick(g, e, 0, 0, 0.0945f);
            return Near(g.BoxPos, 0.05f) && g._box.Count == 1;
        }

        private static bool SelfTestSeedKeepsObservedNewest()
        {
            var g = new PitGeometry();
            var e = TestEntries(1);
            Tick(g, e, 0, 0, 0.94f); Tick(g, e, 0, 2, 0.95f);
            int version = g.Version;
            g.Seed(new[] { 0.96f, 0.96f, 0.96f, 0.96f, 0.96f }, new[] { 0.09f }, new[] { float.NaN });
            return Near(g.EntryPos, 0.96f) && Near(g.ExitPos, 0.09f) && g.BoxPos == null && g.Version > version && g._entry.Values[4] == 0.95f;
        }

        /// <summary>Les SampleWindow dernieres mesures, la plus ancienne
        /// d'abord.</summary>
        private sealed class Samples
        {
            public int Count;
            public readonly float[] Values = new float[SampleWindow];
            private readonly float[] _scratch = new float[SampleWindow];

            public void Clear()
            {
                Count = 0;
            }

            public void Add(float v)
            {
                // When full, shifts everything one slot toward the front and drops the oldest at
                // index 0, keeping the order oldest first.
                if (Count == SampleWindow)
                {
                    Array.Copy(Values, 1, Values, 0, SampleWindow - 1);
                    Count--;
                }
                Values[Count++] = v;
            }

            /// <summary>Mediane circulaire: les ecarts a la premiere mesure sont
            /// tries, puis la mediane est ramenee dans [0, 1[.</summary>
            public float? Median()
            {
                if (Count == 0) return null;
                // Offsets are taken from the oldest sample so values on both sides of the start
                // line sort together. Example: 0.998 and 0.002 become 0 and 0.004, whose median
                // 0.002 wraps back to 0.
                float reference = Values[0];
                for (int i = 0; i < Count; i++) _scratch[i] = Offset(Values[i], reference);
                // Insertion sort on at most five values, done in a fixed scratch buffer so nothing
                // is allocated on each tick.
                for (int i = 1; i < Count; i++)
                {
                    float current = _scratch[i];
                    int j = i - 1;
                    while (j >= 0 && _scratch[j] > current)
                    {
                        _scratch[j + 1] = _scratch[j];
                        j--;
                    }
                    _scratch[j + 1] = current;
                }
                // With an even count the two middle offsets are averaged. Example: four sightings
                // give the mean of the second and third sorted offsets.
                float median = (Count & 1) == 1
                    ? _scratch[Count / 2]
                    : (_scratch[Count / 2 - 1] + _scratch[Count / 2]) / 2f;
                // Folded back into [0, 1[ because reference plus offset can leave that range near
                // the start line.
                return Wrap(reference + median);
            }

            public float[] Copy()
            {
                var arr = new float[Count];
                Array.Copy(Values, arr, Count);
                return arr;
            }
        }
    }
}
