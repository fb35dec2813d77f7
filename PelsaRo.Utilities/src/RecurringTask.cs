/*
 * Runs a thread-pool loop that raises Tick every tickDelayInSeconds until TokenSource is
 * cancelled. Each subscriber is invoked separately, so a throwing handler is logged and the rest
 * still run. Each Start call adds another loop sharing the same event and token.
 */
namespace PelsaRo.Utilities
{
	public static class RecurringTask
	{
		public static CancellationTokenSource TokenSource = new CancellationTokenSource();

		public static event EventHandler Tick;
		/// <summary>
		/// Initiates a background task that raises the Tick event to allow software to perform regular handling functions.
		/// </summary>
		/// <param name="tickDelayInSeconds">Number of seconds between ticks</param>
		public static void Start(int tickDelayInSeconds)
		{
			Task.Run(async () =>
			{
				while(!TokenSource.IsCancellationRequested)
				{
					if(Tick != null)
					{
						try
						{
							foreach(var tick in Tick.GetInvocationList())
							{
								try
								{
									// DynamicInvoke wraps handler exceptions in
									// TargetInvocationException, so the logged message is that
									// wrapper's.
									tick.DynamicInvoke(null, EventArgs.Empty);
								}
								catch(Exception e)
								{
									Log.Write(Microsoft.Extensions.Logging.LogLevel.Error, "Unable to process Dynamic RecurringTask: " + e.Message);
									Log.Write(Microsoft.Extensions.Logging.LogLevel.Debug, "Unable to process Dynamic RecurringTask: " + e.StackTrace);
								}
							}
						}
						catch(Exception e)
						{
							Log.Write(Microsoft.Extensions.Logging.LogLevel.Error, "Unable to process RecurringTask: " + e.Message);
							Log.Write(Microsoft.Extensions.Logging.LogLevel.Debug, "Unable to process RecurringTask: " + e.StackTrace);
						}
					}
					// Cancelling during this wait makes Task.Delay throw, ending the loop; the
					// source stays cancelled, so later Start calls exit at once.
					await Task.Delay(TimeSpan.FromSeconds(tickDelayInSeconds), TokenSource.Token);
				}

			});
		}



	}
}
