/*
 * Records protection diagnostics: a total count of attacks with the time of the latest one, and,
 * for each sink type, a Sink holding how often that kind of sink was hit and when it was last hit.
 * SinkObserved creates a Sink on the first report of a type and increments it on later reports,
 * and GetObservedSinks hands out the live dictionary.
 */
using DalteNo.Configurations;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace LanlaTra.Diagnostics.Features
{
    public class ProtectFeature
    {
        #region Privates

        private readonly IConfiguration _configuration;

        #endregion

        #region Attacks

        private readonly ConcurrentDictionary<SinkType, Sink> _observedSinks = new ConcurrentDictionary<SinkType, Sink>();

        private int _observedAttacks;

        private DateTimeOffset? _lastObservedAttack;

        #endregion

        public enum SinkType
        {
            Unknown,
            Deserialization,
            FileOperation,
            DatabaseQuery,
            FileUpload,
            ProcessStart,
        }

        public class Sink
        {
            /// <summary>
            /// Starts at one because a Sink is created only by the first observation of its type;
            /// three SinkObserved(FileOperation) calls give a count of 3.
            /// </summary>
            private int _observedCount = 1;

            public Sink()
            {
                LastObserved = DateTimeOffset.Now;
            }

            public int ObservedCount => _observedCount;

            public DateTimeOffset LastObserved { get; private set; }

            public Sink Observed()
            {
                Interlocked.Increment(ref _observedCount);
                LastObserved = DateTimeOffset.Now;
                // Returns itself so it can serve directly as the AddOrUpdate result, which keeps
                // the same Sink instance in the dictionary.
                return this;
            }
        }

        #region Methods

        public ProtectFeature(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public bool GetEnabled()
        {
            return _configuration.GetBoolValue("protect.enable");
        }

        public void AttackObserved()
        {
            Interlocked.Increment(ref _observedAttacks);
            _lastObservedAttack = DateTimeOffset.Now;
        }

        public int GetObservedAttacksCount()
        {
            return _observedAttacks;
        }

        public DateTimeOffset? GetLastObservedAttack()
        {
            return _lastObservedAttack;
        }

        public void SinkObserved(SinkType type)
        {
            _observedSinks.AddOrUpdate(type, _ => new Sink(), (_, sink) =>
                sink.Observed());
        }

        public IReadOnlyDictionary<SinkType, Sink> GetObservedSinks()
        {
            return _observedSinks;
        }

        #endregion
    }
}
