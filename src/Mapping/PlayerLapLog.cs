using System;
using System.Diagnostics;

namespace DorriVio.Mapping
{
    // Estrategia del jugador: medias de consumo de las últimas 1/2/5/10
    // vueltas y media de tiempo de vuelta de las últimas 5; stint (tiempo y
    // vueltas desde la última parada en boxes); duración de la parada en
    // boxes; posición en pista (vuelta y fracción de recorrido); y cuenta
    // atrás de la sesión. Muestreo en cada tick, tiempo congelado en pausa,
    // detección de reinicio y descarte de vueltas en boxes, sin combustible
    // o con repostaje. Stint, tiempo de vuelta de referencia y posición se
    // derivan del tick.
    internal sealed class PlayerLapLog
    {
        private const int MaxFuelSamples = 10;
        private const int MaxLapTimes = 5;

        // Repostaje: subida de combustible que descarta la vuelta. Por debajo
        // del umbral es ruido numérico.
        internal const float RefuelThresholdL = 0.05f;

        // Antigüedad máxima del refresco de lastLapTime para tomarlo al cerrar
        // la vuelta. Y margen para esperar el tiempo de vuelta cuando
        // completedLaps sube antes de que SimHub lo refresque.
        internal const double LapTimeFreshS = 1.0;
        internal const double LapTimeSettleS = 3.0;

        // Huecos de reloj mayores se toman por reinicio/carga de sesión y ese
        // tick no suma tiempo.
        internal const double MaxTickGapS = 1.0;

        // Posición: la última lectura aceptada se publica durante
        // PositionHoldS; un salto de más de MaxProgressStepLaps se ignora
        // mientras la lectura anterior no haya caducado. StopSpeedKmh y
        // StopMinS son los umbrales de paro.
        internal const double PositionHoldS = 1.0;
        internal const double MaxProgressStepLaps = 0.5;
        internal const float StopSpeedKmh = 1.0f;
        internal const double StopMinS = 1.5;

        // Fin de la parada en boxes: la velocidad debe superar
        // PitStopResumeSpeedKmh durante PitStopResumeHoldS seguidos; rodar
        // despacio no la cierra.
        internal const float PitStopResumeSpeedKmh = 5.0f;
        internal const double PitStopResumeHoldS = 0.5;

        // Cadencia de la placa de estado (1 Hz).
        internal const double StatusPeriodS = 1.0;

        // Reloj monótono propio, independiente de los ajustes del reloj del
        // sistema. Accesible también fuera de Update.
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        public double ClockS { get { return _clock.Elapsed.TotalSeconds; } }

        // Consumo por vuelta, circular, orden cronológico (índice 0 lo más viejo).
        private readonly float[] _fuelSamples = new float[MaxFuelSamples];

        // Tiempos de vuelta, circular, orden cronológico.
        private readonly float[] _lapTimesS = new float[MaxLapTimes];

        // El primer Reset es la carga inicial (posible stint en curso, sin
        // ventana de arranque); los siguientes son reinicios de sesión y, sin
        // vueltas completadas, abren la ventana de arranque del stint.
        private int _resets;
        private bool _sessionStartSeen;

        private bool _started;
        private double _prevNowS;
        private int _prevCompleted;
        private bool _prevInPit;
        private double _prevLastLapS;
        private double _lastLapChangedAtS;

        // Marca de la vuelta en curso.
        private bool _hasMark;
        private float _markFuel;
        private float _lapFuelMin;
        private bool _lapDiscarded;

        // Vuelta recién cerrada con tiempo de vuelta todavía por refrescar.
        private bool _lapTimePending;
        private double _lapTimePendingSinceS;

        private int _fuelSampleCount;
        private int _lapTimeCount;

        // Consumo de la última vuelta.
        public float? Last { get; private set; }

        // Media de las últimas 2, 5 y 10 vueltas.
        public float? Avg2 { get; private set; }
        public float? Avg5 { get; private set; }
        public float? Avg10 { get; private set; }

        // Referencia de consumo por vuelta (= Avg5).
        public float? ReferencePerLap { get { return Avg5; } }

        // Tiempo de vuelta de referencia (media de las últimas 5).
        public double? ReferenceLapS { get; private set; }

        private bool _stintKnown;

        // Ventana de arranque de stint: se abre en el primer Update tras un
        // reinicio sin vueltas completadas; se cierra al cambiar las vueltas
        // completadas o tras una parada en boxes.
        private bool _startWindowOpen;
        private double _stintTimeS;
        private int _stintLap;

        // Tiempo del stint en segundos enteros y vuelta del stint.
        public int? StintTimeS { get; private set; }
        public int? StintLap { get; private set; }

        // Tiempo parado en boxes; la visita cuenta como parada al llegar a
        // StopMinS.
        private double _stationaryS;
        private bool _visitStopped;

        // Parada en boxes: estado del temporizador en directo y duración al
        // salir.
        private bool _pitStopActive;
        private double _pitStopElapsedS;
        private double _pitStopAboveResumeS;
        private bool _pitStopEndedPending;
        private double _pitStopEndedElapsedS;
        public float? PitStopElapsedS { get; private set; }

        // Vuelta actual y fracción de recorrido, muestreadas en cada tick;
        // la última lectura aceptada caduca a los PositionHoldS.
        private bool _hasPosition;
        private double _posProgress;
        private int _posLap;
        private double _posTrackPos;
        private double _posAtS;
        public int? PositionLap { get; private set; }
        public double? PositionTrackPos { get; private set; }

        // Cuenta atrás de la sesión: último valor recibido y cuándo cambió,
        // para interpolar entre ticks.
        private int? _timeLeftValue;
        private double _timeLeftChangedAtS;

        // Cuenta atrás en el último cruce de meta y vueltas completadas
        // entonces; al agotarse se da por tomada la bandera y deja de
        // registrarse.
        private double? _timeLeftAtLineS;
        private int _lapsDoneAtLine;
        private bool _flagTaken;

        // Tiempo restante de la sesión interpolado (null sin dato).
        public double? SessionTimeLeftS { get; private set; }
        public double? TimeLeftAtLineS { get { return _timeLeftAtLineS; } }
        public int? LapsDoneAtLine
        {
            // The lap count is exposed only while a countdown at the line exists.
            get { return _timeLeftAtLineS != null ? _lapsDoneAtLine : (int?)null; }
        }

        // Consume el fin de la última parada una sola vez.
        public bool TryConsumePitStopEnded(out float elapsedS)
        {
            // Returns the last completed stop duration and clears it, so a second call returns
            // false until another stop ends.
            if (_pitStopEndedPending)
            {
                elapsedS = (float)_pitStopEndedElapsedS;
                _pitStopEndedPending = false;
                return true;
            }

            elapsedS = 0f;
            return false;
        }

        // Reinicio o carga de sesión: descarta todo lo acumulado; la ventana
        // de arranque del stint se decide en el siguiente Update.
        public void Reset()
        {
            // Only the first Reset leaves _sessionStartSeen false. _resets is capped at 2 so it
            // cannot overflow over a long run of reloads.
            _sessionStartSeen = _resets > 0;
            if (_resets < 2) _resets++;
            _started = false;
            _hasMark = false;
            _lapTimePending = false;
            _fuelSampleCount = 0;
            _lapTimeCount = 0;
            _stintKnown = false;
            _startWindowOpen = false;
            _stintTimeS = 0.0;
            _stintLap = 0;
            _stationaryS = 0.0;
            _visitStopped = false;
            _pitStopActive = false;
            _pitStopElapsedS = 0.0;
            _pitStopAboveResumeS = 0.0;
            _pitStopEndedPending = false;
            _pitStopEndedElapsedS = 0.0;
            _hasPosition = false;
            _timeLeftValue = null;
            _timeLeftAtLineS = null;
            _flagTaken = false;
            Last = null;
            Avg2 = null;
            Avg5 = null;
            Avg10 = null;
            ReferenceLapS = null;
            StintTimeS = null;
            StintLap = null;
            PitStopElapsedS = null;
            PositionLap = null;
            PositionTrackPos = null;
            SessionTimeLeftS = null;
        }

        public void Update(
            double nowS,
            int completed,
            float fuel,
            bool inPit,
            float? speed,
            double lastLapS,
            bool isRace,
            bool paused,
            int? lap,
            float? trackPos,
            int? timeLeftS)
        {
            UpdateTimeLeft(nowS, timeLeftS);

            if (!_started)
            {
                _started = true;
                _prevNowS = nowS;
                _prevCompleted = completed;
                _prevInPit = inPit;
                _prevLastLapS = lastLapS;
                // Set to negative infinity so that, until lastLapTime changes once, nowS minus
                // this is +infinity. A lap closed before any refresh is then never taken as fresh.
                _lastLapChangedAtS = double.NegativeInfinity;
                // The start window opens only after a real restart (second or later Reset) and
                // with no completed laps. On the initial load the car may already be mid-stint, so
                // the stint stays unknown.
                _startWindowOpen = _sessionStartSeen && completed <= 0;
                ApplyStartWindow(inPit);
                PublishStint();
                // dt is 0 on the first tick, so the pit timer can arm when already stopped but
                // accumulates nothing.
                UpdatePitStopElapsed(0.0, inPit, paused, speed);
                UpdatePosition(nowS, lap, trackPos);
                return;
            }

            double dt = nowS - _prevNowS;
            _prevNowS = nowS;
            // A backwards clock or a gap over MaxTickGapS adds no time to the stint, the
            // stationary time or the pit timer. Example: a 4 s load stall counts as 0 s.
            if (dt < 0.0 || dt > MaxTickGapS)
            {
                dt = 0.0;
            }

            // Refresco de lastLapTime.
            bool lapChanged = lastLapS != _prevLastLapS;
            if (lapChanged)
            {
                _prevLastLapS = lastLapS;
                _lastLapChangedAtS = nowS;
            }

            // The pit timer runs before the stint logic and takes the same dt, so both freeze over
            // the same gaps.
            UpdatePitStopElapsed(dt, inPit, paused, speed);

            // Tiempo parado en boxes; se congela en pausa.
            if (inPit && !paused)
            {
                // A missing speed counts as moving and resets the stationary time.
                if (speed.HasValue && speed.Value < StopSpeedKmh)
                {
                    _stationaryS += dt;
                    if (_stationaryS >= StopMinS)
                    {
                        _visitStopped = true;
                    }
                }
                else
                {
                    _stationaryS = 0.0;
                }
            }

            // El reloj del stint se congela en pausa.
            if (_stintKnown && !paused) _stintTimeS += dt;

            // This runs before the pit-exit check. A stop reached during the start window closes
            // the window first, and the exit on the same or a later tick then starts a fresh
            // stint.
            ApplyStartWindow(inPit);
            // Leaving the pit lane starts a stint only if the visit reached StopMinS stationary. A
            // drive-through keeps the current stint.
            if (_prevInPit && !inPit)
            {
                if (_visitStopped) StartStint();
                _visitStopped = false;
                _stationaryS = 0.0;
            }
            _prevInPit = inPit;

            // A pending lap time is settled before any new lap close on this tick. CloseLap may
            // then set it pending again for the new lap.
            if (_lapTimePending)
            {
                // The pending time is accepted only on an actual change of lastLapTime, so the
                // previous lap's value is never pushed twice.
                if (lapChanged && lastLapS > 0.0)
                {
                    PushLapTime(lastLapS);
                    _lapTimePending = false;
                }
                else if (nowS - _lapTimePendingSinceS > LapTimeSettleS)
                {
                    // lastLapTime no se refrescó a tiempo: la vuelta queda
                    // sin tiempo.
                    _lapTimePending = false;
                }
            }

            // Discard checks use this tick's fuel against the mark taken at the last lap change,
            // before a new close reads them.
            if (_hasMark)
            {
                // Vuelta en boxes o sin combustible: descartada hasta el
                // siguiente cierre.
                if (inPit || fuel <= 0f)
                {
                    _lapDiscarded = true;
                }
                // Subida de combustible (repostaje).
                if (fuel < _lapFuelMin)
                {
                    _lapFuelMin = fuel;
                }
                else if (fuel > _lapFuelMin + RefuelThresholdL)
                {
                    _lapDiscarded = true;
                }
            }

            int delta = completed - _prevCompleted;
            // Any change of completed laps, including a rewind or a jump of several laps, closes
            // the start window and re-marks the lap.
            if (delta != 0)
            {
                _prevCompleted = completed;
                _startWindowOpen = false;

                // Solo un avance de una vuelta cierra la vuelta; otros saltos
                // (rebobinado, repetición) solo rehacen la marca.
                if (delta == 1)
                {
                    // Cuenta atrás en el cruce de meta.
                    RecordTimeLeftAtLine(completed);

                    // La vuelta de stint avanza también sin marca; el consumo
                    // por vuelta exige marca.
                    if (_stintKnown) _stintLap++;

                    if (_hasMark)
                    {
                        CloseLap(nowS, completed, fuel, lastLapS, isRace);
                    }
                }

                // Every lap change starts a new mark from the current fuel, so the next close
                // measures fuel only from here.
                _hasMark = true;
                _markFuel = fuel;
                _lapFuelMin = fuel;
                // A lap that starts in the pits or with no fuel is discarded from its first tick.
                _lapDiscarded = inPit || fuel <= 0f;
            }

            PublishStint();
            UpdatePosition(nowS, lap, trackPos);
        }

        private void CloseLap(double nowS, int completedLaps, float fuelL, double lastLapS, bool isRace)
        {
            // Vuelta descartada, o primera vuelta de carrera: no entra en la
            // muestra.
            if (_lapDiscarded || (isRace && completedLaps == 1))
            {
                _lapTimePending = false;
                return;
            }

            float consumed = _markFuel - fuelL;
            // Zero or negative consumption is not sampled, and the averages keep their previous
            // values. The lap time is still handled below.
            if (consumed > 0f)
            {
                Push(_fuelSamples, ref _fuelSampleCount, consumed);
                Last = AverageLastN(_fuelSamples, _fuelSampleCount, 1);
                Avg2 = AverageLastN(_fuelSamples, _fuelSampleCount, 2);
                Avg5 = AverageLastN(_fuelSamples, _fuelSampleCount, 5);
                // With fewer samples than the window, the average uses what there is. Example: 3
                // samples make Avg5 and Avg10 both the mean of 3.
                Avg10 = AverageLastN(_fuelSamples, _fuelSampleCount, MaxFuelSamples);
            }

            // Tiempo de vuelta: si lastLapTime se refrescó hace poco se toma
            // ya; si no, se espera en los siguientes ticks.
            if (lastLapS > 0.0 && nowS - _lastLapChangedAtS <= LapTimeFreshS)
            {
                PushLapTime(lastLapS);
                _lapTimePending = false;
            }
            else
            {
                _lapTimePending = true;
                _lapTimePendingSinceS = nowS;
            }
        }

        // Ventana de arranque: fuera de boxes y sin stint conocido, arranca el
        // stint; una parada en boxes la cierra y deja el stint por conocer
        // hasta la salida.
        private void ApplyStartWindow(bool inPit)
        {
            if (!_startWindowOpen)
            {
                return;
            }

            if (_visitStopped)
            {
                _startWindowOpen = false;
                _stintKnown = false;
                return;
            }

            if (!inPit && !_stintKnown)
            {
                StartStint();
            }
        }

        // Cuenta atrás en el cruce de meta: si tras un valor positivo llega
        // sin dato o agotada, se da por tomada la bandera y deja de
        // registrarse.
        private void RecordTimeLeftAtLine(int completedLaps)
        {
            if (_flagTaken) return;

            double? current = SessionTimeLeftS;
            // The flag is taken when a crossing with a positive countdown is followed by one with
            // no data or none left. After that, crossings are no longer recorded until Reset.
            if (_timeLeftAtLineS != null && _timeLeftAtLineS.Value > 0.0)
            {
                if (current == null || current.Value <= 0.0)
                {
                    _flagTaken = true;
                    _timeLeftAtLineS = null;
                    return;
                }
            }
            _timeLeftAtLineS = current;
            _lapsDoneAtLine = completedLaps;
        }

        private void StartStint()
        {
            _stintKnown = true;
            _stintTimeS = 0.0;
            _stintLap = 1;
        }

        private void PushLapTime(double lapS)
        {
            Push(_lapTimesS, ref _lapTimeCount, (float)lapS);
            float? avg = AverageLastN(_lapTimesS, _lapTimeCount, MaxLapTimes);
            ReferenceLapS = avg.HasValue ? (double?)avg.Value : null;
        }

        private void PublishStint()
        {
            // The cast truncates: 59.9 s publishes as 59.
            StintTimeS = _stintKnown ? (int?)_stintTimeS : null;
            StintLap = _stintKnown ? _stintLap : (int?)null;
        }

        private void UpdatePitStopElapsed(double dt, bool inPit, bool paused, float? speedKmh)
        {
            if (!inPit)
            {
                MarkPitStopEndedIfActive();
                _pitStopActive = false;
                _pitStopElapsedS = 0.0;
                _pitStopAboveResumeS = 0.0;
                PitStopElapsedS = null;
                return;
            }

            // While paused or without speed, the timer neither advances nor starts or ends. It
            // keeps showing its value if already active.
            if (paused || !speedKmh.HasValue)
            {
                PitStopElapsedS = _pitStopActive ? (float?)_pitStopElapsedS : null;
                return;
            }

            // El temporizador arranca al pararse en boxes; rodar por el pit
            // lane no lo arranca.
            if (!_pitStopActive)
            {
                // The timer arms only below StopSpeedKmh. Time before the car stops in the pit
                // lane is not counted.
                if (speedKmh.Value < StopSpeedKmh)
                {
                    _pitStopActive = true;
                    _pitStopElapsedS = 0.0;
                    _pitStopAboveResumeS = 0.0;
                }
                PitStopElapsedS = _pitStopActive ? (float?)_pitStopElapsedS : null;
                return;
            }

            // Once active, time counts while the car is slow and during the resume hold. Example:
            // ending after 0.5 s above speed includes those 0.5 s.
            _pitStopElapsedS += dt;

            // Any tick at or below PitStopResumeSpeedKmh restarts the resume hold, so the run
            // above the speed must be continuous.
            if (speedKmh.Value <= PitStopResumeSpeedKmh)
            {
                _pitStopAboveResumeS = 0.0;
                PitStopElapsedS = (float)_pitStopElapsedS;
                return;
            }

            _pitStopAboveResumeS += dt;
            if (_pitStopAboveResumeS >= PitStopResumeHoldS)
            {
                MarkPitStopEndedIfActive();
                _pitStopActive = false;
                _pitStopElapsedS = 0.0;
                _pitStopAboveResumeS = 0.0;
                PitStopElapsedS = null;
                return;
            }

            PitStopElapsedS = (float)_pitStopElapsedS;
        }

        /// <summary>
        /// A stop ended by leaving the pit lane or by resuming is published once through
        /// TryConsumePitStopEnded. A later end overwrites an unconsumed one.
        /// </summary>
        private void MarkPitStopEndedIfActive()
        {
            if (!_pitStopActive)
            {
                return;
            }

            _pitStopEndedPending = true;
            _pitStopEndedElapsedS = _pitStopElapsedS;
        }

        private void UpdateTimeLeft(double nowS, int? statusTimeLeftS)
        {
            // The comparison is null-aware on int?, so a switch to or from no data also restarts
            // the interpolation.
            if (statusTimeLeftS != _timeLeftValue)
            {
                _timeLeftValue = statusTimeLeftS;
                _timeLeftChangedAtS = nowS;
            }

            if (!_timeLeftValue.HasValue)
            {
                SessionTimeLeftS = null;
                return;
            }

            double elapsed = nowS - _timeLeftChangedAtS;
            if (elapsed < 0.0) elapsed = 0.0;
            else if (elapsed > MaxTickGapS) elapsed = MaxTickGapS;
            SessionTimeLeftS = _timeLeftValue.Value - elapsed;
        }

        private void UpdatePosition(
            double nowS,
            int? lapCurrent,
            float? trackPos)
        {
            if (lapCurrent.HasValue && trackPos.HasValue)
            {
                // Progress in laps: lap 3 at track position 0.25 gives 2.25.
                double progress = (lapCurrent.Value - 1) + trackPos.Value;

                // Se acepta la primera lectura, un avance de hasta
                // MaxProgressStepLaps o cualquiera tras caducar la anterior.
                if (!_hasPosition
                    || Math.Abs(progress - _posProgress) <= MaxProgressStepLaps
                    || nowS - _posAtS > PositionHoldS)
                {
                    _hasPosition = true;
                    _posProgress = progress;
                    _posLap = lapCurrent.Value;
                    _posTrackPos = trackPos.Value;
                    _posAtS = nowS;
                }
            }

            // La última posición aceptada se publica durante PositionHoldS.
            bool holding = _hasPosition && nowS - _posAtS <= PositionHoldS;
            PositionLap = holding ? (int?)_posLap : null;
            PositionTrackPos = holding ? (double?)_posTrackPos : null;
        }

        private static void Push(float[] buffer, ref int count, float value)
        {
            // When full, the buffer shifts left and drops the oldest sample, so the newest n are
            // always the tail. AverageLastN relies on this.
            if (count == buffer.Length)
            {
                Array.Copy(buffer, 1, buffer, 0, buffer.Length - 1);
                buffer[buffer.Length - 1] = value;
            }
            else
            {
                buffer[count] = value;
                count++;
            }
        }

        private static float? AverageLastN(float[] buffer, int count, int n)
        {
            if (count == 0)
            {
                return null;
            }

            // n larger than count uses all samples, and count 0 gives null, never a division by
            // zero.
            int use = count < n ? count : n;
            float sum = 0f;
            for (int i = count - use; i < count; i++)
            {
                sum += buffer[i];
            }

            return sum / use;
        }
    }
}
