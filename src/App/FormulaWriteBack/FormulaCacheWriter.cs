/*
 * Collects cell-write formulas into per-cube sets and, after 500 ms with no new additions, sends
 * them to their instance in batches of at most 10000. Each formula's TCS is then settled with its
 * value or an Excel #VALUE! error. All queue state is guarded by one static lock. Formulas that
 * arrive while a send is in flight are held in deferred and queued again once every batch
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using C5;
using Pelbedex.TM1;
using Pelbedex.TM1.API;
using Pelbedex.TM1.DB;
using ExcelDna.Integration;

namespace App.FormulaWriteBack
{
	class FormulaCacheWriter: IDisposable
	{
		/// <summary>
		/// Static, so every writer instance shares one lock; Monitor is reentrant, which lets
		/// OnBatchesCompleted call AddFormula while holding it.
		/// </summary>
		static readonly object SyncRoot = new object();


		int batchFormulaCount;  //keeps count of the amount of formulas in the batches
		/// <summary>
		/// True from the timer firing until OnBatchesCompleted runs; while set, new formulas go to
		/// deferred instead of into the sets being sent.
		/// </summary>
		bool isProcessing;
		readonly System.Timers.Timer timer;
		Dictionary<string, C5.HashSet<DBFormula>> pendingByCube = new Dictionary<string, C5.HashSet<DBFormula>>();
		C5.HashSet<DBFormula> deferred = new C5.HashSet<DBFormula>();

		public FormulaCacheWriter()
		{
			timer = new System.Timers.Timer(500);
			// One-shot: the timer fires once per quiet period and only RestartDebounce starts it
			// again.
			timer.AutoReset = false;
			timer.Elapsed += OnTimerElapsed;
		}

		void OnTimerElapsed(object sender, ElapsedEventArgs e)
		{
			Dictionary<string, C5.HashSet<DBFormula>> toSend;
			// The dictionary is copied so ResetQueue can replace pendingByCube, but the hash sets
			// inside are the same objects; AddFormula leaves them alone while isProcessing is set.
			lock (SyncRoot) { StopTimer(); isProcessing = true; toSend = new Dictionary<string, C5.HashSet<DBFormula>>(pendingByCube); }   //stop the timer to avoid a new invocation
			try
			{
				SplitIntoBatches(toSend);
			}
			catch (Exception ex)
			{
				AddIn.Error(ex, Localization.Messages.Pp());
				foreach (var formula in toSend.Values.SelectMany(s => s))
				{
					formula.TCS.TrySetResult(ExcelError.ExcelErrorValue);
				}
				// Still runs the completion step so isProcessing is cleared and deferred formulas
				// are queued again.
				OnBatchesCompleted(null);
			}
		}


		void SplitIntoBatches(Dictionary<string, C5.HashSet<DBFormula>> pending)
		{
			var list = new List<List<DBFormula>>();
			// Each cube's set is cut into runs of this size, e.g. 25000 formulas give batches of
			// 10000, 10000 and 5000.
			var intuple = 10000;
			foreach (var formulas in pending)
			{
				var items = formulas.Value.ToList();
				var count = 0;
				while (count < items.Count)
				{
					var amount = Math.Min(intuple, items.Count - count);
					var formulasInsides = items.GetRange(count, amount);
					list.Add(formulasInsides);
					count += intuple;
				}
			}
			if (list.Count > 0) { SendBatches(list); }
		}

		void SendBatches(List<List<DBFormula>> batches)
		{
			var tasks = new List<Task>();
			foreach (var batch in batches)
			{
				try
				{
					tasks.Add(SendBatchAsync(batch));
				}
				catch (Exception ex)
				{
					AddIn.Error(ex, Localization.Messages.PQ());
				}
			}
			// Completion runs once all batch tasks finish, whether they succeeded or failed.
			Task.WhenAll(tasks).ContinueWith(OnBatchesCompleted);
		}

		async Task SendBatchAsync(List<DBFormula> batch)
		{
			var ib = batch.OfType<IDB>().ToList();
			// All formulas in a batch come from one cube key, so the first one's Instance is used
			// for the whole batch.
			var instance = Instances.Current[batch.First().Instance];
			try
			{
				var responses = await instance.BatchUpdateCubeCells<ResponseBody>(ib);
				// Responses are matched to formulas by position, so response i belongs to
				// batch[i].
				for (var i = 0; i < responses.responses.Length; i++)
				{
					if (responses.responses[i].status < 400)
						batch[i].TCS.TrySetResult(batch[i].Value);
					else
						batch[i].TCS.TrySetResult(ExcelError.ExcelErrorValue);
				}

			}
			catch (Exception ex)
			{
				AddIn.Error(ex, Localization.Messages.aAi());
				foreach (var formula in batch)
				{
					formula.TCS.TrySetResult(ExcelError.ExcelErrorValue);
				}
			}
		}

		void ResetQueue()
		{
			pendingByCube = new Dictionary<string, C5.HashSet<DBFormula>>();
			batchFormulaCount = 0;
		}

		public void StopTimer() { timer.Stop(); }

		public DBFormula AddFormula(DBFormula formula)
		{
			lock (SyncRoot)
			{
				C5.HashSet<DBFormula> hashset;
				if (this.pendingByCube.TryGetValue(formula.CubeKey, out hashset) == false)
				{
					hashset = new C5.HashSet<DBFormula>();
					this.pendingByCube.Add(formula.CubeKey, hashset);
				}
				// On a match, formula is replaced by the instance already queued, so duplicate
				// callers get back the same object and share its TCS.
				var exists = hashset.Find(ref formula);
				if (isProcessing == false)
				{
					hashset.Add(formula);
					batchFormulaCount += 1;
					// Each addition pushes the send back by another 500 ms.
					RestartDebounce();
				}
				else if (!exists)
					deferred.FindOrAdd(ref formula);
			}
			return formula;
		}

		public void RestartDebounce()
		{
			//Doing this validation to avoid recreating the timer
			//in case we are not using Timer.Interval and Timer.AutoReset
			if (timer.Enabled) { timer.Stop(); timer.Start(); }
			else timer.Start();
		}

		void OnBatchesCompleted(Task task)
		{
			lock (SyncRoot)
			{
				isProcessing = false;
				ResetQueue();  //clear the queue

				if (deferred.Count > 0)
				{
					// With isProcessing now false, AddFormula puts each deferred formula into the
					// fresh queue and restarts the timer.
					foreach (var formula in deferred)
						this.AddFormula(formula);
					deferred.Clear();
				}
			}
		}

		public void Dispose()
		{
			timer.Dispose();
		}
	}
}
