/*
 * Queues recovery jobs rebuilt from journals and drives them on the main thread, creating a port
 * and LayoutRecoveryCoordinator per call. ObserveLoad stores the latest load observation for
 * queued jobs with the matching save fingerprint, and DrainOne passes it to Recover for the job at
 * the head. ObserveSaveComplete forwards a save-completion notice to each admitted queued job. A
 * job leaves the queue once recovery reaches a terminal state with its receipt done, or when
 * admission rejects it at the head.
 */
namespace DraveVan.PhoneTile.Layouts.Engine;
public sealed class LayoutRecoveryDispatcher
{
    /// <summary>
    /// _jobIds mirrors the queue to reject duplicate job ids; all three collections drop a job
    /// together when it is dequeued.
    /// </summary>
    private readonly Queue<LayoutPrimitiveJob> _jobs=new(); private readonly HashSet<string> _jobIds=new(StringComparer.Ordinal); private readonly Dictionary<string,LayoutLoadObservation> _loadObservations=new(StringComparer.Ordinal); private readonly int _capacity; private readonly Func<bool> _isMainThread; private readonly Func<LayoutPrimitiveJob,ILayoutPrimitiveTransactionPort?>? _portFactory; private readonly Func<LayoutPrimitiveJob,bool> _admission;
    public LayoutRecoveryDispatcher(int capacity,Func<bool> isMainThread,Func<LayoutPrimitiveJob,ILayoutPrimitiveTransactionPort?>? portFactory=null,Func<LayoutPrimitiveJob,bool>? admission=null)
    {if(capacity<1)throw new ArgumentOutOfRangeException(nameof(capacity));_capacity=capacity;_isMainThread=isMainThread??throw new ArgumentNullException(nameof(isMainThread));_portFactory=portFactory;_admission=admission??(_=>true);}
    public int PendingCount=>_jobs.Count;
    /// <summary>
    /// Checks run in order: unparseable journal, admission, duplicate id, capacity, so a duplicate
    /// reports DUPLICATE even when the queue is full.
    /// </summary>
    public string Enqueue(LayoutApplyJournal journal)
    {LayoutPrimitiveJob job;try{job=LayoutPrimitiveJob.FromJournal(journal);}catch{return "JOURNAL_INVALID";}if(!Admitted(job))return "LEGACY_PENDING";if(_jobIds.Contains(job.JobId))return "DUPLICATE";if(_jobs.Count>=_capacity)return "QUEUE_FULL";_jobs.Enqueue(job);_jobIds.Add(job.JobId);return "QUEUED";}
    /// <summary>
    /// A duplicate counts as success because the job is already queued.
    /// </summary>
    public bool TryEnqueue(LayoutApplyJournal journal) { var result=Enqueue(journal); return result is "QUEUED" or "DUPLICATE"; }
    /// <summary>
    /// A newer observation replaces the previous one for the same job; loads for jobs not yet
    /// queued are not kept.
    /// </summary>
    public void ObserveLoad(bool isHost,string saveFingerprint,long generation,bool isComplete,string sessionId="portable-session") { foreach(var job in _jobs) if(string.Equals(job.SaveFingerprint,saveFingerprint,StringComparison.Ordinal)) _loadObservations[job.JobId]=new LayoutLoadObservation(isHost,job.JobId,saveFingerprint,job.PropertyCode,generation,isComplete,sessionId); }
    public string ObserveSaveComplete(string sessionId)
    {
        if(!_isMainThread())return "MAIN_THREAD_REQUIRED";
        if(_jobs.Count==0)return "EMPTY";
        var dispatched=false;
        // One recorded notice is enough for a recorded result; a factory or coordinator exception
        // stops the loop with RECOVERY_EXCEPTION, even after earlier jobs recorded.
        foreach(var job in _jobs.Where(Admitted))
        {ILayoutPrimitiveTransactionPort? port;try{port=_portFactory?.Invoke(job);}catch{return "RECOVERY_EXCEPTION";}
        if(port is not null)try{if(new LayoutRecoveryCoordinator(port).NotifySaveComplete(job,sessionId).FailureCode=="SAVE_COMPLETE_RECORDED")dispatched=true;}catch{return "RECOVERY_EXCEPTION";}}
        if(!dispatched)return "SAVE_COMPLETE_NOT_EXPECTED";
        return "SAVE_COMPLETE_RECORDED";
    }
    public string DrainOne()
    {
        if(!_isMainThread())return "MAIN_THREAD_REQUIRED";
        if(_jobs.Count==0)return "EMPTY";
        // Only the head job is processed, so a job that stays non-terminal holds back the jobs
        // behind it.
        var job=_jobs.Peek();
        // A job no longer admitted is dropped without recovery.
        if(!Admitted(job)){_jobs.Dequeue();_jobIds.Remove(job.JobId);_loadObservations.Remove(job.JobId);return "LEGACY_PENDING";}
        ILayoutPrimitiveTransactionPort? port;
        try{port=_portFactory?.Invoke(job);}catch{return "RECOVERY_EXCEPTION";}
        // Without a port the job stays queued for a later drain.
        if(port is null)return "RECOVERY_PORT_UNAVAILABLE";
        try
        {
            _loadObservations.TryGetValue(job.JobId,out var load);
            var result=new LayoutRecoveryCoordinator(port).Recover(job,load);
            if(result.State is LayoutApplyState.Succeeded or LayoutApplyState.RolledBack or LayoutApplyState.Cancelled)
            {
                // A terminal state with a failed receipt or unlock stays queued so the next drain
                // retries receipt completion.
                if(string.Equals(result.FailureCode,"RECEIPT_WRITE_FAILED",StringComparison.Ordinal))return "RECOVERY_RECEIPT_WRITE_FAILED";
                _jobs.Dequeue();_jobIds.Remove(job.JobId);_loadObservations.Remove(job.JobId);
                return result.State switch{LayoutApplyState.RolledBack=>"RECOVERY_ROLLED_BACK",LayoutApplyState.Cancelled=>"RECOVERY_CANCELLED",_=>"RECOVERY_SUCCEEDED"};
            }
            // Saving, RecoveryRequired and other non-terminal results keep the job at the head.
            return "RECOVERY_RETRY_REQUIRED";
        }
        catch{return "RECOVERY_EXCEPTION";}
    }
    /// <summary>
    /// An admission predicate that throws counts as not admitted.
    /// </summary>
    private bool Admitted(LayoutPrimitiveJob job){try{return _admission(job);}catch{return false;}}
}
public static class LayoutRecoveryInvariants
{
    public static bool TryValidateLoad(LayoutApplyJournal? journal,out string? failureCode)
    {
        failureCode=null;
        // Operations must number 1 to 256, and the planned guids must list the operation guids in
        // the same order.
        if(journal is null||string.IsNullOrWhiteSpace(journal.JobId)||journal.Operations is null||journal.Operations.Count is 0 or >256||journal.PlannedGuids is null||journal.PlannedGuids.Count!=journal.Operations.Count||!journal.PlannedGuids.SequenceEqual(journal.Operations.Select(static operation=>operation.OperationGuid)))return Fail("RECOVERY_JOURNAL_INVALID",out failureCode);
        for(var index=0;index<journal.Operations.Count;index++)
        {var operation=journal.Operations[index];if(operation is null||operation.OperationGuid!=DeterministicOperationGuid.Create(journal.JobId,operation.LayoutObjectId,index)||operation.PlacementClass is not(LayoutPlacementClass.Grid or LayoutPlacementClass.Dependent))return Fail("RECOVERY_JOURNAL_INVALID",out failureCode);
            // A dependent operation must name a parent among the planned guids.
            if(operation.PlacementClass==LayoutPlacementClass.Dependent&&(!operation.ParentOperationGuid.HasValue||!journal.PlannedGuids.Contains(operation.ParentOperationGuid.Value)))return Fail("RECOVERY_JOURNAL_INVALID",out failureCode);}
        // Since && binds tighter than ||, Fail runs only when a field is blank, and it returns
        // false.
        return !string.IsNullOrWhiteSpace(journal.SaveFingerprint)&&!string.IsNullOrWhiteSpace(journal.PropertyCode)&&!string.IsNullOrWhiteSpace(journal.CatalogRevision)&&!string.IsNullOrWhiteSpace(journal.LayoutRevision)||Fail("RECOVERY_JOURNAL_INVALID",out failureCode);
    }
    public static bool TryValidateBinding(LayoutPrimitiveJob job,IReadOnlyList<Guid> observedGuids,out string? failureCode)
    {
        failureCode=null;
        if(job is null||observedGuids is null)return Fail("RECOVERY_BINDING_INVALID",out failureCode);
        var planned=new HashSet<Guid>(job.Operations.Select(static operation=>operation.OperationGuid));
        // Every observed guid must be planned; an empty list passes.
        return observedGuids.All(planned.Contains)||Fail("RECOVERY_BINDING_INVALID",out failureCode);
    }
    private static bool Fail(string code,out string failureCode){failureCode=code;return false;}
}
