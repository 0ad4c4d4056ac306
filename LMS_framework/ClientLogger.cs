using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Targets;

namespace LMS_framework
{
    /// <summary>
    /// Collects the framework's log events (Info and above) while it lives and sends them as
    /// telemetry batches to the LMS, tagged with the provider name.
    /// </summary>
    public sealed class ClientLogger : IDisposable
    {
        /// <summary>
        /// One HttpClient is shared by all instances, with a 30 s limit per send.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private readonly Logger _logger;
        private readonly string _providerName;
        private readonly Func<Task<string>> _getBearerToken;
        private readonly Func<string> _telemetryEndpoint;
        private readonly bool _flushPendingOnShutdown;
        private readonly TimeSpan _defaultFlushInterval;
        private readonly TimeSpan _criticalFlushInterval;
        private readonly int _maxBatch;
        private readonly List<JObject> _pending = new List<JObject>();
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private readonly MethodCallTarget _target;
        private readonly Timer _timer;
        private DateTime _nextImmediateUtc = DateTime.MinValue;
        private volatile bool _disposed;

        public ClientLogger(Logger logger, string providerName, Func<Task<string>> getBearerToken,
            Func<string> telemetryEndpoint, bool flushPendingOnShutdown, TimeSpan defaultFlushInterval,
            TimeSpan criticalFlushInterval, int maxBatch)
        {
            _logger = logger;
            _providerName = providerName;
            _getBearerToken = getBearerToken;
            _telemetryEndpoint = telemetryEndpoint;
            _flushPendingOnShutdown = flushPendingOnShutdown;
            _defaultFlushInterval = defaultFlushInterval;
            _criticalFlushInterval = criticalFlushInterval;
            _maxBatch = maxBatch;

            // The unique name lets Dispose remove exactly this instance's target.
            _target = new MethodCallTarget("telemetry_" + Guid.NewGuid().ToString("N"), (e, _) => Collect(e));
            var config = _logger.Factory.Configuration;
            // Info through Fatal. Reassigning Configuration and calling ReconfigExistingLoggers
            // makes loggers that already exist pick up the rule.
            config.AddRule(LogLevel.Info, LogLevel.Fatal, _target);
            _logger.Factory.Configuration = config;
            _logger.Factory.ReconfigExistingLoggers();

            // The task is discarded, but FlushAsync catches its own exceptions, so none go
            // unobserved.
            _timer = new Timer(_ => _ = FlushAsync(), null, _defaultFlushInterval, _defaultFlushInterval);
        }

        private void Collect(LogEventInfo e)
        {
            if (_disposed) return;
            var item = new JObject
            {
                ["timestamp"] = e.TimeStamp.ToUniversalTime().ToString("o"),
                ["level"] = e.Level.Name,
                ["logger"] = e.LoggerName,
                ["message"] = e.FormattedMessage,
            };
            if (e.Exception != null) item["exception"] = e.Exception.ToString();
            // Collect runs on whichever thread logs, hence the lock. _pending grows until a flush
            // succeeds.
            lock (_pending) _pending.Add(item);
        }

        /// <summary>
        /// Sends what is pending within the critical flush interval (security events).
        /// </summary>
        public void TriggerImmediate()
        {
            if (_disposed) return;
            TimeSpan due;
            lock (_pending)
            {
                var now = DateTime.UtcNow;
                // Immediate flushes are spaced at least criticalFlushInterval apart: with 10 s,
                // calls at 0 s and 1 s fire at 0 s and 10 s.
                var at = _nextImmediateUtc > now ? _nextImmediateUtc : now;
                due = at - now;
                _nextImmediateUtc = at + _criticalFlushInterval;
            }
            // The next flush happens after due, then every default interval. A call racing Dispose
            // throws ObjectDisposedException, which is ignored.
            try { _timer.Change(due, _defaultFlushInterval); } catch (ObjectDisposedException) { }
        }

        // Sends the pending events in batches of at most maxBatch; a failed send keeps them for
        // the next flush. With no endpoint nothing is sent and the events are dropped.
        private async Task FlushAsync()
        {
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                string endpoint = _telemetryEndpoint();
                if (string.IsNullOrEmpty(endpoint))
                {
                    lock (_pending) _pending.Clear();
                    return;
                }

                while (true)
                {
                    List<JObject> batch;
                    // The batch is copied, not removed, so events added during the send stay
                    // behind it. _sendLock lets only one flush run at a time, so the first
                    // batch.Count entries are still the ones sent. A maxBatch of 0 or less yields
                    // an empty batch, and nothing is ever sent.
                    lock (_pending) batch = _pending.Take(_maxBatch).ToList();
                    if (batch.Count == 0) return;

                    var body = new JObject { ["provider"] = _providerName, ["events"] = new JArray(batch) };
                    using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
                    {
                        Content = new StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json")
                    };
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _getBearerToken().ConfigureAwait(false));
                    using var response = await Http.SendAsync(request).ConfigureAwait(false);
                    // Stops the loop and keeps this batch and everything after it for the next
                    // flush.
                    if (!response.IsSuccessStatusCode) return;

                    lock (_pending) _pending.RemoveRange(0, batch.Count);
                }
            }
            catch
            {
                // The events stay pending for the next flush.
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _timer.Dispose();
            _logger.Factory.Configuration.RemoveTarget(_target.Name);
            _logger.Factory.ReconfigExistingLoggers();
            // The target is already removed, so no new events arrive during this final flush,
            // which waits up to 30 s, including for a timer flush still in progress.
            if (_flushPendingOnShutdown)
                Task.Run(FlushAsync).Wait(TimeSpan.FromSeconds(30));
            _disposed = true;
        }
    }
}
