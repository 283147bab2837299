/*
 * Keeps the current request, whether it should be analyzed, and its dead-zone state in
 * thread-static fields, so each thread sees only its own values. Every instance reads and writes
 * the same per-thread storage.
 */
using LanlaTra.DeadZones;
using LanlaTra.Model.Http;

namespace LanlaTra.Sensors.Model {
    public class ThreadStaticRequestContext : IRequestContext {
        /// <summary>
        /// A thread that has not called SetCurrent reads null here, and values set on one thread
        /// are not visible on another.
        /// </summary>
        [System.ThreadStatic] private static RequestData _request;

        [System.ThreadStatic] private static bool _shouldRequestBeAnalyzed;

        /// <summary>
        /// Starts as the type's default value on each thread until assigned.
        /// </summary>
        [System.ThreadStatic] private static DeadZoneState _deadZoneState;

        public RequestData Current {
            get { return _request; }
        }

        public void SetCurrent(RequestData request) {
            _request = request;
        }

        public bool ShouldRequestBeAnalyzed {
            get => _shouldRequestBeAnalyzed;
            set => _shouldRequestBeAnalyzed = value;
        }

        public DeadZoneState DeadZone {
            get => _deadZoneState;
            set => _deadZoneState = value;
        }
    }
}
