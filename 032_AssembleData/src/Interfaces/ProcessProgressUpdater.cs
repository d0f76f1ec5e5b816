/*
 * Forwards progress changes to a wrapped progress object and mirrors them into a progress
 * repository under ProgressId. Every read comes from the aggregate progress, which is the wrapped
 * object unless a separate one is passed. Status and Report compare the aggregate before and after
 * forwarding, and save status and value only when the aggregate changed. Complete records
 * completion only once the aggregate reports complete. Fail is always recorded.
 */
using System;
using Assemble.Domain.Entities;

namespace Assemble.Data.Interfaces;
public class ProcessProgressUpdater : IProgress, System.IProgress<int>
{
    private readonly IProcessProgressRepository _progressRepo;
    private readonly IProgress _wrappedProgress;
    private readonly IProgress _aggregateProgress;


    public ProcessProgressUpdater(
        IProcessProgressRepository progressRepo,
        Guid progressId,
        IProgress wrappedProgress,
        IProgress aggregateProgress = null)
    {
        _progressRepo = progressRepo;
        _wrappedProgress = wrappedProgress;
        _aggregateProgress = aggregateProgress ?? _wrappedProgress;

        ProgressId = progressId;
    }

    public Guid ProgressId { get; }

    public string Status
    {
        get { return _aggregateProgress.Status; }
        set
        {
            // Captured before the write, so the comparison shows whether this change reached the
            // aggregate. An unchanged aggregate skips the database call.
            var currentAggregateStatus = _aggregateProgress.Status;
            _wrappedProgress.Status = value;
            if (currentAggregateStatus != _aggregateProgress.Status)
                _progressRepo.UpdateProgress(ProgressId, _aggregateProgress.Status, _aggregateProgress.Value);
        }
    }

    public void Report(int value)
    {
        var currentAggregateValue = _aggregateProgress.Value;
        _wrappedProgress.Report(value);
        if (currentAggregateValue != _aggregateProgress.Value)
            _progressRepo.UpdateProgress(ProgressId, _aggregateProgress.Status, _aggregateProgress.Value);
    }

    public int Value
    {
        get { return _aggregateProgress.Value; }
    }

    public int Maximum
    {
        get { return _aggregateProgress.Maximum; }
    }

    public void Complete()
    {
        _wrappedProgress.Complete();
        // With an aggregate made of several steps, completing one step leaves the aggregate
        // incomplete, and nothing is written.
        if (_aggregateProgress.IsComplete)
            _progressRepo.CompleteProgress(ProgressId);
    }

    public bool IsComplete
    {
        get { return _aggregateProgress.IsComplete; }
    }

    public void Fail(string error)
    {
        _wrappedProgress.Fail(error);
        _progressRepo.FailProgress(ProgressId, error);
    }

    public bool IsFailed
    {
        get { return _aggregateProgress.IsFailed; }
    }

    public string Error
    {
        get { return _aggregateProgress.Error; }
    }
}
