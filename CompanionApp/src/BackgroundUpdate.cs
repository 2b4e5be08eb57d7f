/*
 * Runs a callback on thread-pool timer ticks, first after frequencyMS and then every frequencyMS,
 * with at most one run in progress at a time. The mInCallback flag is set before each run. It is
 * cleared right after the run, or, when finishAsync is true, only when the callback calls
 * UpdateComplete. Ticks that arrive in the meantime are skipped, not queued.
 */
using System;
using System.Threading;

namespace CompanionApp
{
	/// <summary>
	/// Can utilise a background thread to run a callback at a fixed frequency.
	/// </summary>
	public class BackgroundUpdate
	{
		/// <summary>
		/// Schedules work to be done on a background thread after a specified interval.
		/// </summary>
		/// <param name="frequencyMS">How often to run, in milliseconds</param>
		/// <param name="callback">Called at every update to do something</param>
		/// <param name="finishAsync">Whether the system should assume updates happen synchronously,
		/// or if it should wait for the update to report completion in its own way</param>
		public BackgroundUpdate(int frequencyMS, System.Action callback, bool finishAsync)
		{
			if (callback == null)
			{
				throw new ArgumentNullException("Doesn't make sense to have a background update with no update callback");
			}

			mTimer = new Timer(OnTime, null, frequencyMS, frequencyMS);
			mCallback = callback;
			mFinishAsync = finishAsync;
		}

		/// <summary>
		/// Stops the background thread from running anymore
		/// </summary>
		public void UnInit()
		{
			// Change(-1, -1) disables the timer, and nulling it and the callback makes any tick
			// already in flight return early.
			mTimer.Change(-1, -1);
			mTimer = null;
			mCallback = null;
		}

		/// <summary>
		/// If the class was constructed with finishAsync set to true, then this method needs to be called
		/// somewhere in the update callback to tell the BackgroundUpdate that it's safe to schedule
		/// another background task.
		/// </summary>
		public void UpdateComplete()
		{
			Interlocked.Exchange(ref mInCallback, 0);
		}

		#region PRIVATE
		private System.Action mCallback;
		private Timer mTimer;
		private int mInCallback;
		private bool mFinishAsync;

		private void OnTime(object unused)
		{
			// Skipped ticks are dropped; with finishAsync set and no call to UpdateComplete, no
			// further run ever happens. The callback is read once, so an UnInit on another thread
			// cannot null it between the check and the call.
			System.Action callback = mCallback;
			if (mTimer == null || callback == null || Interlocked.Exchange(ref mInCallback, 1) == 1)
			{
				return;
			}

			// since we allow an update callback to continue async we need to be careful to not schedule the 
			// callback more than one time at once, so the flag is tested and set in one step above
			callback();
			if (!mFinishAsync)
			{
				UpdateComplete();
			}
		}
		#endregion
	}
}
