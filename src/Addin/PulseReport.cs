/*
 * Holds the state of one report. A stopwatch started at construction gives the elapsed time. The
 * session id starts as a fresh Guid and can be replaced later. The failure and the tag list share
 * one lock. Completion is a one-way flag: TryComplete returns true to exactly one caller, and
 * IsCompleted reads the flag without taking the lock.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Addin
{
    /// <summary>
    /// One report: captures timing, context, failure and tags.
    /// </summary>
    internal class PulseReport
    {
        /// <summary>
        /// Starts when the report is constructed, so Elapsed counts from creation rather than from
        /// any later call.
        /// </summary>
        private readonly Stopwatch _sw = Stopwatch.StartNew();
        private readonly object _lock = new object();
        private readonly System.Collections.Generic.List<string> _tags =
            new System.Collections.Generic.List<string>();

        public PulseReport(PulseContext context)
        {
            Instance = context;
            // Each report gets its own random id until AssignSessionId replaces it.
            SessionId = Guid.NewGuid();
        }

        public PulseContext Instance { get; private set; }

        public Guid SessionId { get; private set; }

        internal void AssignSessionId(Guid id)
        {
            SessionId = id;
        }

        public long Elapsed => _sw.ElapsedMilliseconds;

        public string Server { get; internal set; }

        public SliceLogEntry Payload { get; internal set; }

        // Failure state. First-write-wins under lock.
        public Exception Error { get; private set; }
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// 0/1 — has the report already been completed?
        /// </summary>
        private int _emitted;

        public bool IsCompleted => Volatile.Read(ref _emitted) == 1;
        /// <summary>
        /// Exchange sets the flag to 1 and returns the old value, so only the first caller sees 0
        /// and gets true; every later call returns false.
        /// </summary>
        internal bool TryComplete() => Interlocked.Exchange(ref _emitted, 1) == 0;

        public bool HasError => Error != null || ErrorMessage != null;

        /// <summary>Records failure reason. First call wins.</summary>
        internal void RecordFailure(Exception ex, string message)
        {
            lock (_lock)
            {
                // HasError is true if either the exception or the message is set, so a first call
                // with (null, "x") blocks a later call that carries an exception. A call with both
                // null records nothing and leaves the slot open.
                if (HasError) return;  // first-write-wins
                Error = ex;
                ErrorMessage = message;
            }
        }

        /// <summary>
        /// Records a tag.
        /// Appended in order, deduplicated case-insensitively.
        /// </summary>
        internal void AddTag(string tag)
        {
            lock (_lock)
            {
                // A linear scan keeps insertion order: adding "Sales" then "SALES" keeps only
                // "Sales". A null tag equals an existing null, so at most one null is stored.
                foreach (string existing in _tags)
                    if (string.Equals(existing, tag, StringComparison.OrdinalIgnoreCase))
                        return;   // already present
                _tags.Add(tag);
            }
        }

        /// <summary>Snapshots the tags in insertion order. Empty array if none.</summary>
        internal string[] GetTags()
        {
            lock (_lock)
            {
                // The copy is taken under the lock, so callers can iterate it while other threads
                // keep adding tags.
                return _tags.ToArray();
            }
        }
    }
}
