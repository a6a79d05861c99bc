/*
 * Collects cell write-backs per cube, waits until no new one has arrived for 500 ms, then sends
 * them to the server in batches of at most 10,000 and completes each formula's TCS with its value
 * or #VALUE!. Enqueue adds a formula and restarts the timer. OnTimerElapsed marks a send as
 * running and hands the pending dictionary to SendPending, which splits it into batches for
 * SendBatches. While isSending is true, new formulas go to the deferred set. OnBatchesCompleted
 * empties pending and re-enqueues the deferred formulas, which starts a new wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using C5;
using Pelbedex.TM1;
using Pelbedex.TM1.API;
using Pelbedex.TM1.DB;
using ExcelDna.Integration;

namespace App.ButtonMigration
{
    internal class DeferredCellWriter : IDisposable
    {
        private const double DebounceInterval = 500;
        /// <summary>
        /// Static, so every writer instance shares this one lock; it guards pending, deferred and
        /// isSending across the timer thread, the completion continuation and callers of Enqueue.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// Formulas waiting for the next send, grouped by CubeKey; each group is batched
        /// separately, so a batch never mixes cubes.
        /// </summary>
        private Dictionary<string, C5.HashSet<DBFormula>> pending = new Dictionary<string, C5.HashSet<DBFormula>>();
        private int pendingCount;
        private bool isSending = false;

        private C5.HashSet<DBFormula> deferred = new C5.HashSet<DBFormula>();
        private readonly System.Timers.Timer timer;

        public DeferredCellWriter()
        {
            timer = new System.Timers.Timer(DebounceInterval);
            // Fires once per Start, so each Enqueue restarts the 500 ms wait instead of sending on
            // a fixed period.
            timer.AutoReset = false;
            timer.Elapsed += this.OnTimerElapsed;
        }


        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            Dictionary<string, C5.HashSet<DBFormula>> toSend;
            lock (Sync)
            {
                this.CancelDebounce();
                toSend = new Dictionary<string, C5.HashSet<DBFormula>>(this.pending);
                // Set before sending, so that Enqueue calls made during the send route new
                // formulas to deferred rather than into the hash sets being sent.
                isSending = true;
            }

            try
            {
                this.SendPending(toSend);
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, Localization.Messages.aBH());
                foreach (var dbFormula in toSend.Values.SelectMany(s => s))
                {
                    dbFormula.TCS.TrySetResult(ExcelError.ExcelErrorValue);
                }

                this.OnBatchesCompleted(null);
            }
        }

        private void SendPending(Dictionary<string, C5.HashSet<DBFormula>> formulasByCube)
        {
            var tasks = new List<List<DBFormula>>();
            var batchSize = 10000;

            foreach (var keyValuePair in formulasByCube)
            {
                var formulae = keyValuePair.Value.ToList();

                // Create batches of the size batchSize
                for (int i = 0; i < formulae.Count; i += batchSize)
                {
                    // The last batch takes the remainder: 25,000 formulas in one cube give batches
                    // of 10,000, 10,000 and 5,000.
                    var count = System.Math.Min(batchSize, formulae.Count - i);
                    var batch = formulae.GetRange(i, count);
                    tasks.Add(batch);
                }
            }

            if (tasks.Count > 0)
            {
                this.SendBatches(tasks);
            }
        }

        private void SendBatches(List<List<DBFormula>> batches)
        {
            List<Task> tasks = new List<Task>();

            foreach (var t in batches)
            {
                try
                {
                    tasks.Add(SendBatch(t));
                }
                catch (Exception ex)
                {
                    AddIn.Error(ex, Localization.Messages.aBh(), t.Count);
                }
            }

            // ContinueWith without options runs OnBatchesCompleted however the tasks end, so
            // isSending is cleared even when a batch faults.
            Task.WhenAll(tasks).ContinueWith(this.OnBatchesCompleted);
        }

        //Send List of values to a specific cube
        private async Task SendBatch(List<DBFormula> formulas)
        {
            var cells = formulas.OfType<IDB>().ToList();
            var instance = Instances.Current[formulas.First().Instance];

            try
            {
                var batchResponses = await instance.BatchUpdateCubeCells<ResponseBody>(cells);

                // Responses are matched to formulas by position, so response i settles
                // formulas[i]: a status below 400 returns the written value to the cell, and
                // anything else returns #VALUE!.
                for (var i = 0; i < batchResponses.responses.Length; i++)
                {
                    if (batchResponses.responses[i].status < 400)
                    {
                        formulas[i].TCS.TrySetResult(formulas[i].Value);
                    }
                    else
                    {
                        formulas[i].TCS.TrySetResult(ExcelError.ExcelErrorValue);
                    }
                }
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, Localization.Messages.aQK(), formulas.Count, formulas.First().Instance);
                foreach (var dbFormula in formulas)
                {
                    dbFormula.TCS.TrySetResult(ExcelError.ExcelErrorValue);
                }
            }
        }

        private void ResetPending()
        {
            this.pending = new Dictionary<string, C5.HashSet<DBFormula>>();
            this.pendingCount = 0;
        }

        public void CancelDebounce()
        {
            this.timer.Stop();
        }

        public DBFormula Enqueue(DBFormula formula)
        {
            lock (Sync)
            {
                if (!this.pending.TryGetValue(formula.CubeKey, out var hashSet))
                {
                    hashSet = new C5.HashSet<DBFormula>();
                    this.pending.Add(formula.CubeKey, hashSet);
                }

                // C5 Find with ref replaces formula with the equal instance already queued for
                // this cube, if there is one, so identical writes share one TCS and one result.
                var found = hashSet.Find(ref formula);

                if (!isSending)
                {
                    hashSet.Add(formula);
                    this.pendingCount += 1;
                    this.RestartDebounce();
                }
                else
                {
                    // While a push is running, keep formulas not already part of it for the next push.
                    if (!found)
                    {
                        this.deferred.FindOrAdd(ref formula);
                    }
                }
            }

            return formula;
        }

        public void RestartDebounce()
        {
            // Stop then Start resets the countdown: enqueues at 0 ms and 300 ms lead to one send
            // at about 800 ms.
            if (this.timer.Enabled)
            {
                this.timer.Stop();
                this.timer.Start();
            }
            else
            {
                this.timer.Start();
            }
        }
        
        public void Dispose()
        {
            timer.Dispose();
        }

        private void OnBatchesCompleted(Task completed)
        {
            lock (Sync)
            {
                isSending = false;
                this.ResetPending();
                // Re-entering Enqueue while this lock is held works because a C# lock is
                // reentrant; with isSending now false, each deferred formula lands in the fresh
                // pending set and restarts the wait.
                if (this.deferred.Count > 0)
                {
                    foreach (DBFormula dbFormula in this.deferred)
                    {
                        this.Enqueue(dbFormula);
                    }

                    this.deferred.Clear();
                }
            }
        }
    }
}
