using SimHub.Logging;
using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DorriVio
{
    internal sealed class LmuRestPoller : IDisposable
    {
        public const string PathEstimate            = "/rest/strategy/pitstop-estimate";
        public const string PathGameState           = "/rest/sessions/GetGameState";
        public const string PathPitMenu             = "/rest/garage/PitMenu/receivePitMenu";
        public const string PathRepairAndRefuel     = "/rest/garage/UIScreen/RepairAndRefuel";
        public const string PathSessionInfo         = "/rest/watch/sessionInfo";
        public const string PathStandings           = "/rest/watch/standings";
        /// <summary>
        /// Also used as the HttpClient timeout. A request that hits it raises
        /// OperationCanceledException without the token being cancelled, and Poll reports this as a
        /// timeout failure.
        /// </summary>
        public const int    TimeoutMs               = 2500;

        private enum Endpoint : byte
        {
            Estimate,
            GameState,
            PitMenu,
            RepairAndRefuel,
            SessionInfo,
            Standings
        }

        private readonly LmuRestStore _store;
        private readonly HttpClient _http;
        private readonly object _gate = new object();
        private CancellationTokenSource _cts;
        /// <summary>
        /// Volatile because SetActive reads _active and _port without the lock; they are written
        /// only under _gate.
        /// </summary>
        private volatile bool _active;
        private volatile int _port;
        private bool _disposed;
        /// <summary>
        /// Incremented on every stop. Each loop keeps the value from its start and compares it
        /// before publishing.
        /// </summary>
        private int _generation;

        public LmuRestPoller(LmuRestStore store)
        {
            _store = store;
            _http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(TimeoutMs) };
        }

        public void SetActive(bool active, int port)
        {
            // Lock-free fast path that ignores calls after disposal, calls that keep the poller
            // inactive, and calls with the same port while active. A port change while active
            // falls through and restarts.
            if (_disposed || (active == _active && (!active || port == _port)))
                return;
            lock (_gate)
            {
                // The previous loop is always cancelled and the store cleared before a new loop
                // starts, so data from an old port cannot mix with new data.
                StopLocked();
                if (!active || _disposed)
                    return;
                _port = port;
                _active = true;
                _cts = new CancellationTokenSource();
                CancellationToken token = _cts.Token;
                // Captured after StopLocked incremented _generation, so this loop matches until
                // the next stop.
                int generation = _generation;
                string baseUrl = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture);
                // Not awaited; GuardedLoop catches and logs exceptions from each endpoint loop.
                Task.Run(() => Loop(baseUrl, token, generation));
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                // Set under the lock so that a SetActive waiting on _gate sees it and does not
                // start a loop.
                _disposed = true;
                StopLocked();
            }
            // Disposed outside the lock after cancellation. A request still in flight then fails,
            // and Poll discards it because the token is cancelled.
            _http.Dispose();
        }

        private void StopLocked()
        {
            if (_cts != null)
            {
                _cts.Cancel();
                _cts.Dispose();
                _cts = null;
            }
            _active = false;
            _generation++;
            // Clearing on every stop means consumers see no data at all rather than values from a
            // stopped connection.
            _store.Clear();
        }

        private sealed class LoopState
        {
            /// <summary>
            /// Shared by the six loops of one start; set with Interlocked so only the first
            /// successful answer is logged.
            /// </summary>
            public int FirstLogged;
        }

        private async Task Loop(string baseUrl, CancellationToken token, int generation)
        {
            LoopState state = new LoopState();
            Current.Info("DorriVio: LMU REST polling started (" + baseUrl + ")");
            // The six endpoint loops run concurrently, and Loop completes only after all of them
            // have ended.
            await Task.WhenAll(
                GuardedLoop(baseUrl, PathEstimate, Endpoint.Estimate, token, generation, state),
                GuardedLoop(baseUrl, PathGameState, Endpoint.GameState, token, generation, state),
                GuardedLoop(baseUrl, PathPitMenu, Endpoint.PitMenu, token, generation, state),
                GuardedLoop(baseUrl, PathRepairAndRefuel, Endpoint.RepairAndRefuel, token, generation, state),
                GuardedLoop(baseUrl, PathSessionInfo, Endpoint.SessionInfo, token, generation, state),
                GuardedLoop(baseUrl, PathStandings, Endpoint.Standings, token, generation, state)
            ).ConfigureAwait(false);
        }

        private async Task GuardedLoop(string baseUrl, string path, Endpoint kind, CancellationToken token,
            int generation, LoopState state)
        {
            try
            {
                // Cancellation ends quietly. Any other exception stops only this endpoint's loop,
                // with an error logged, until the next SetActive restart.
                await EndpointLoop(baseUrl, path, kind, token, generation, state).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Current.Error("DorriVio: LMU REST " + path + " loop stopped on an error: " + ex.Message);
            }
        }

        private async Task EndpointLoop(string baseUrl, string path, Endpoint kind, CancellationToken token,
            int generation, LoopState state)
        {
            LmuRestEndpointHealth health = new LmuRestEndpointHealth();
            while (!token.IsCancellationRequested)
            {
                long cycleStart = LmuRestClock.NowMs;
                await Poll(baseUrl, path, health, kind, token, generation, state).ConfigureAwait(false);
                // Subtracts the poll time so that cycles start roughly IntervalMs apart, with a 50
                // ms floor. E.g. a 1000 ms interval with a 300 ms poll waits 700 ms, while a 1200
                // ms poll waits 50 ms.
                long wait = health.IntervalMs - (LmuRestClock.NowMs - cycleStart);
                if (wait < 50)
                    wait = 50;
                // Throws OperationCanceledException on cancellation, which ends the loop through
                // GuardedLoop.
                await Task.Delay((int)wait, token).ConfigureAwait(false);
            }
        }

        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        private async Task Poll(string baseUrl, string path, LmuRestEndpointHealth health, Endpoint kind,
            CancellationToken token, int generation, LoopState state)
        {
            long t0 = LmuRestClock.NowMs;
            string error = null;
            string body = null;
            LmuStandings standings = null;
            try
            {
                using (HttpResponseMessage resp = await _http.GetAsync(baseUrl + path, token).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        error = "HTTP " + ((int)resp.StatusCode).ToString();
                    }
                    else if (kind == Endpoint.Standings)
                    {
                        // Standings are parsed straight from the stream; every other endpoint is
                        // read into a UTF-8 string and parsed after the response is released.
                        using (var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            standings = LmuRestParser.ParseStandings(stream, LmuRestClock.NowMs);
                    }
                    else
                    {
                        byte[] bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        body = Utf8.GetString(bytes);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation by this poller is rethrown to end the loop, while an HttpClient
                // timeout is counted as an ordinary failure.
                if (token.IsCancellationRequested)
                    throw;
                error = "timeout " + TimeoutMs.ToString() + " ms";
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
            }
            long t1 = LmuRestClock.NowMs;
            // A poll that outlives a stop neither logs nor updates health.
            if (token.IsCancellationRequested)
                return;
            if (error != null)
            {
                // Logs a warning only when OnFailure returns true; other failures return silently.
                if (health.OnFailure())
                    Current.Warn("DorriVio: LMU REST " + path + " lost after "
                        + LmuRestEndpointHealth.FailuresBeforeSlow.ToString() + " failures (" + error +
                        "), retrying every " + 5.ToString() + " s");
                return;
            }
            if (health.OnSuccess())
                Current.Info("DorriVio: LMU REST " + path + " is back");
            // Exchange returns the previous value, so only the first successful poll after a start
            // logs its round-trip time.
            if (Interlocked.Exchange(ref state.FirstLogged, 1) == 0)
                Current.Info("DorriVio: LMU REST first answer " + path + " in "
                    + (t1 - t0).ToString(CultureInfo.InvariantCulture) + " ms");
            LmuGameState gameState = null;
            LmuPitMenu pitMenu = null;
            LmuPitstopEstimate estimate = null;
            LmuRepairAndRefuel fuel = null;
            LmuSessionInfo session = null;
            // Parsing runs outside the lock. Standings were already parsed in the stream branch,
            // and the default branch handles Estimate.
            switch (kind)
            {
                case Endpoint.GameState:
                    // Snapshots are stamped with t1, when the response finished, and freshness
                    // checks later measure from that time.
                    gameState = LmuRestParser.ParseGameState(body, t1);
                    break;
                case Endpoint.RepairAndRefuel:
                    fuel = LmuRestParser.ParseRepairAndRefuel(body, t1);
                    break;
                case Endpoint.SessionInfo:
                    session = LmuRestParser.ParseSessionInfo(body, t1);
                    break;
                case Endpoint.PitMenu:
                    pitMenu = LmuRestParser.ParsePitMenu(body, t1);
                    break;
                case Endpoint.Standings:
                    break;
                default:
                    estimate = LmuRestParser.ParseEstimate(body, t1);
                    break;
            }
            lock (_gate)
            {
                // Checked under the same lock that StopLocked holds. Once a stop returns, no poll
                // from the older generation can publish.
                if (generation != _generation)
                    return;
                // A null parse result publishes nothing, so the store keeps whatever it already
                // held for that kind.
                if (gameState != null)
                    _store.Publish(gameState);
                if (pitMenu != null)
                    _store.Publish(pitMenu);
                if (estimate != null)
                    _store.Publish(estimate);
                if (fuel != null)
                    _store.Publish(fuel);
                if (session != null)
                    _store.Publish(session);
                if (standings != null)
                    _store.Publish(standings);
            }
        }
    }
}
