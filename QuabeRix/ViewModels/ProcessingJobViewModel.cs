/*
 * Holds one processing job's phase, progress and status message for data binding, and owns the
 * cancellation source whose token the work reads. Start, Report, Complete, Fail and MarkCancelled
 * set the phase without checking the current one; only Cancel is guarded. CanCancel has no field,
 * so each phase change raises its notification by hand.
 */
using System;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ObnoRa.Core.Models;

namespace QuabeRix.ViewModels;

public sealed class ProcessingJobViewModel : ObservableObject
{
    private readonly CancellationTokenSource _cancellation = new();
    private JobPhase _phase = JobPhase.Waiting;
    private double _progress;
    private string _message = "等待处理";

    public ProcessingJobViewModel(string title, string sourceName)
    {
        Id = Guid.NewGuid();
        Title = title;
        SourceName = sourceName;
    }

    public Guid Id { get; }
    public string Title { get; }
    public string SourceName { get; }
    public CancellationToken Token => _cancellation.Token;
    public JobPhase Phase { get => _phase; private set => SetProperty(ref _phase, value); }
    public double Progress { get => _progress; private set => SetProperty(ref _progress, value); }
    public string Message { get => _message; private set => SetProperty(ref _message, value); }
    /// <summary>
    /// Derived from Phase, so SetProperty never reports it and every Phase setter call is followed
    /// by OnPropertyChanged(nameof(CanCancel)).
    /// </summary>
    public bool CanCancel => Phase is JobPhase.Waiting or JobPhase.Processing or JobPhase.Saving;

    public void Start()
    {
        Phase = JobPhase.Processing;
        Message = "正在处理";
        OnPropertyChanged(nameof(CanCancel));
    }

    public void Report(double value)
    {
        // Out-of-range input is pinned, e.g. 1.3 becomes 1 and -0.2 becomes 0; the message shows a
        // rounded whole percent, so 0.456 appears as about 46.
        Progress = Math.Clamp(value, 0, 1);
        Message = $"已完成 {Progress:P0}";
    }

    public void Complete(string message = "处理完成")
    {
        Progress = 1;
        Phase = JobPhase.Completed;
        Message = message;
        OnPropertyChanged(nameof(CanCancel));
    }

    public void Fail(string message)
    {
        Phase = JobPhase.Failed;
        Message = message;
        OnPropertyChanged(nameof(CanCancel));
    }

    public void Cancel()
    {
        // Once the phase is Cancelling or any phase outside Waiting, Processing and Saving, the
        // call does nothing, so repeated cancels are ignored.
        if (!CanCancel)
        {
            return;
        }

        Phase = JobPhase.Cancelling;
        Message = "正在取消";
        OnPropertyChanged(nameof(CanCancel));
        // The token is signalled after the phase change, so callbacks registered on it already see
        // Cancelling.
        _cancellation.Cancel();
    }

    public void MarkCancelled()
    {
        Phase = JobPhase.Cancelled;
        Message = "已取消，输入文件未修改";
        OnPropertyChanged(nameof(CanCancel));
    }
}
