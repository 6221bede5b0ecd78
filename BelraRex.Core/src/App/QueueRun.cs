namespace BelraRex.Core.App;

/// <summary>
/// One pass over a set of games: the games it put in the queue, whether it was stopped, and
/// whether all of it is done.
/// </summary>
public sealed class QueueRun(BelraRex k)
{
    private readonly object _gate = new();
    private readonly List<string> _ids = [];
    private bool _stopped;

    public bool Stopped { get { lock (_gate) return _stopped; } }

    /// <summary>Every game of this run is in the queue, and everything in the queue is done.</summary>
    public bool Done { get { lock (_gate) return AllSettled(); } }

    private bool AllSettled()
    {
        var queue = k.Queue;
        // A run with no games is never done, and a game another run left unfinished in the queue
        // keeps this one from being done.
        return _ids.Count > 0
            && queue.All(q => q.Stage == QueueStage.Done)
            && _ids.All(id => queue.Any(q => q.GameId == id));
    }

    /// <summary>False when the run was stopped before or while it queued its games.</summary>
    public bool Start(IEnumerable<string> gameIds, bool whenIdle)
    {
        foreach (var id in gameIds)
        {
            // Locked per game, so a Stop between games takes effect before the next one is queued.
            lock (_gate)
            {
                _ids.Add(id);
                if (_stopped) return false;
                if (whenIdle) k.EnqueueWhenIdle(id);
                else k.Enqueue(id);
            }
        }
        lock (_gate)
        {
            if (_stopped) return false;
            // A run that waits for idle doesn't start the queue itself.
            if (!whenIdle) k.StartQueue();
            return true;
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _stopped = true;
            // Only waiting games are removed. One already being processed stays in the queue.
            foreach (var w in k.Queue.Where(q => q.Stage == QueueStage.Waiting))
                k.Remove(w.GameId);
            k.StopQueue();
        }
    }
}
