/*
 * Runs a worker once at startup and again after each WakeUp call, inside a hosted wrapper that
 * restarts it after failures. StartAsync runs ExecuteAsync, then loops: it consumes any completed
 * wake-up source by swapping in a new one and running again, and otherwise awaits the current
 * source's task. WakeUp completes that source under a lock, so a request made during a run causes
 * one more run.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Velravo.AspNetCore.Services
{
   public class ManualAwakeServiceHost<TService> : Microsoft.Extensions.Hosting.BackgroundService where TService : ManualAwakeService
   {
      private readonly TService service;

      public ManualAwakeServiceHost(TService service)
      {
         if (service == null)
            throw new ArgumentNullException(nameof(service));
         this.service = service;
      }

      protected override async Task ExecuteAsync(CancellationToken stoppingToken)
      {
         if (stoppingToken.IsCancellationRequested)
            return;
         int maxRestartCount = 10;
         while (true)
         {
            try
            {
               await this.service.StartAsync(stoppingToken);
               break;
            }
            catch (TaskCanceledException)
            {
               break;
            }
            catch (Exception ex)
            {
               // Post-decrement: starting from 10, the first ten failures restart and log 9 down
               // to 0 remaining, and the eleventh logs critical and stops.
               if (maxRestartCount-- > 0)
                  this.service.Logger.LogError(ex, "Unexpected exception while hosting {ServiceName}: restarting ({Count} restarts available)", this.service.GetType().Name, maxRestartCount);
               else
               {
                  this.service.Logger.LogCritical(ex, "Unexpected exception while hosting {ServiceName}: service failed too many times, bailing out", this.service.GetType().Name);
                  break;
               }
            }
         }
      }
   }

   public abstract class ManualAwakeService
   {
      /// <summary>
      /// Completed by WakeUp and replaced by PrepareToAwait once consumed; both methods lock on it
      /// before touching it.
      /// </summary>
      private TaskCompletionSource<object> wakeupTaskCompletionSource;

      public abstract Task ExecuteAsync(CancellationToken stoppingToken);

      protected ManualAwakeService(ILogger logger)
      {
         this.Logger = logger;
         this.wakeupTaskCompletionSource = new TaskCompletionSource<object>();
      }

      public ILogger Logger { get; }

      public async Task StartAsync(CancellationToken stoppingToken)
      {
         if (stoppingToken.IsCancellationRequested)
            return;
         try
         {
            await this.ExecuteAsync(stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
               // Several WakeUp calls before this check trigger only one extra run, because
               // TrySetResult completes a source only once.
               while (this.PrepareToAwait())
                  await this.ExecuteAsync(stoppingToken);
               // Resumes only when WakeUp completes this source; the stop token is checked only
               // after that.
               await this.wakeupTaskCompletionSource.Task;
            }
         }
         catch (TaskCanceledException)
         {
            this.Logger?.LogInformation("Stop requested: shutting down");
         }
      }

      private bool PrepareToAwait()
      {
         lock (this.wakeupTaskCompletionSource)
         {
            if (this.wakeupTaskCompletionSource.Task.IsCompleted)
            {
               this.Logger?.LogTrace("Wake-up requested: renewing TaskCompletionSource");
               // The fresh, uncompleted source makes the next await wait for a new WakeUp.
               this.wakeupTaskCompletionSource = new TaskCompletionSource<object>();
               return true;
            }
         }
         this.Logger?.LogTrace("No wake-up received: it is safe to await now");
         return false;
      }

      public void WakeUp()
      {
         this.Logger?.LogTrace("Received wake-up request");
         lock (this.wakeupTaskCompletionSource)
            this.wakeupTaskCompletionSource.TrySetResult(null);
      }
   }
}
