/*
 * Runs a shutdown sequence whose steps are replaceable delegates. RunAsync queues Hide on the UI
 * thread, then on a pool thread runs CallOff and stops the core, waiting up to Wait, then awaits
 * Flush. Whether or not those steps throw, it queues End on the UI thread and calls Exit if End
 * hasn't finished within Grace.
 */
using System;
using System.Threading.Tasks;
using BelraRex.Core;

namespace BelraRex.Ui.Models
{
    public sealed class SignalQuit()
    {
        public Action CallOff
        {
            get;
            init;
        } = () => { };

        public Action Hide
        {
            get;
            init;
        } = () => { };

        public Func<Task> Flush { get; init; }
            = () => Task.CompletedTask;

        public Action End
        {
            get;
            init;
        } = () => { };

        public Action Exit
        {
            get;
            init;
        } = () => Environment.Exit(0);

        public TimeSpan Wait { get; init; } = TimeSpan.FromSeconds(10);

        public TimeSpan Grace { get; init; } = TimeSpan.FromSeconds(2);

        public async Task RunAsync(IBelraRex core, IUiThread ui)
        {
            // Only queued, not awaited, so hiding can overlap the stop work below.
            ui.TryEnqueue(Hide);
            try
            {
                // The blocking stop-and-wait runs off the caller's thread, so a UI-thread caller
                // stays responsive.
                await Task.Run(() =>
                {
                    CallOff();
                    QuitFlow.StopAll(core);
                    QuitFlow.WaitStopped(core, Wait);
                }).ConfigureAwait(false);
                await Flush().ConfigureAwait(false);
            }

            finally
            {
                // Continuations run asynchronously, so TrySetResult on the UI thread doesn't run
                // the awaiting code inline there.
                var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                ui.TryEnqueue(() => { End(); ended.TrySetResult(); });
                // With the default Grace of 2 seconds, End must finish on the UI thread within 2
                // seconds, or Exit runs.
                if (await Task.WhenAny(ended.Task, Task.Delay(Grace)).ConfigureAwait(false) != ended.Task)
                    Exit();
            }
        }
    }
}
