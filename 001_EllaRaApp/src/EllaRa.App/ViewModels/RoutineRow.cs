/*
 * Wraps one AgentRoutine as a card whose switch and running state change before the server
 * confirms. User changes to IsEnabled call the toggle callback supplied by the owner. Apply and
 * Revert write IsEnabled under the _syncing flag, so their changes do not call it again.
 * IsStarting is an optimistic running marker that Apply clears once the server reports the routine
 * running. Subtitle and the next-run text come from the stored routine with the local enabled
 * value swapped in, and run history arrives through ApplyRuns after the showRuns callback.
 */
using System.Collections.ObjectModel;
using EllaRa.Core.App;
using EllaRa.Core.Chat;

namespace EllaRa.App.ViewModels;

/// <summary>一张定时任务卡片。启停会立刻反映到界面上，不等服务器回执再亮灯。</summary>
public sealed class RoutineRow : Observable
{
    private readonly Action<RoutineRow, bool> _toggle;
    private readonly Action<RoutineRow> _runNow;
    private readonly Action<RoutineRow> _showRuns;
    private AgentRoutine _routine;

    private bool _enabled;

    /// <summary>Apply / Revert 自己在改，别当成用户操作又转一遍。</summary>
    private bool _syncing;
    private bool _isToggling;
    private bool _isStarting;
    private bool _showsRuns;
    private bool _runsLoading;
    private string? _toggleError;

    public ObservableCollection<RoutineRunRow> Runs { get; } = new();

    public RoutineRow(
        AgentRoutine routine,
        Action<RoutineRow, bool> toggle,
        Action<RoutineRow> runNow,
        Action<RoutineRow> showRuns,
        Action<RoutineRow> delete)
    {
        _routine = routine;
        _enabled = routine.Enabled;
        _toggle = toggle;
        _runNow = runNow;
        _showRuns = showRuns;
        // Toggling flips IsEnabled, whose setter calls the toggle callback; the command is
        // disabled while IsToggling is true.
        PauseResumeCommand = new RelayCommand(
            () => IsEnabled = !IsEnabled,
            () => CanToggle);
        TestCommand = new RelayCommand(
            () => _runNow(this),
            () => !IsRunning);
        // Runs are requested only when the panel opens; collapsing just hides it and keeps the
        // loaded rows.
        RunsCommand = new RelayCommand(() =>
            {
                ShowsRuns = !ShowsRuns;
                if (ShowsRuns)
                {
                    _showRuns(this);
                }
            });
        DeleteCommand = new RelayCommand(() => delete(this));
    }

    public string Id => _routine.Id;
    public string Name => _routine.Name;
    public string Prompt => _routine.Prompt;

    /// <summary>留给 tooltip：空串会让 ToolTip 属性本身暴露一个空提示。</summary>
    public string? PromptTip => string.IsNullOrWhiteSpace(_routine.Prompt) ? null : _routine.Prompt;

    /// <summary>
    /// Example: the server copy says Enabled=true and the user pauses; the subtitle is built from a
    /// copy with Enabled=false, so it shows paused before any reply.
    /// </summary>
    public string Subtitle => RoutineText.Subtitle(_routine with { Enabled = _enabled });

    /// <summary>包含「乐观」的已点击态，防止服务器确认前用户又点两下。</summary>
    public bool IsRunning => _routine.Running || _isStarting;

    public string? NextRunText =>
        RoutineText.NextRunLine(_routine with { Enabled = _enabled }, ChatTime.Now());

    public bool HasNextRun => NextRunText != null;

    public bool IsEnabled
    {
        get => _enabled;
        set
        {
            // An unchanged value stops here, so neither the dependent notifications nor the toggle
            // callback run.
            if (!Set(ref _enabled, value))
            {
                return;
            }

            Raise(nameof(Subtitle));
            Raise(nameof(NextRunText));
            Raise(nameof(HasNextRun));
            Raise(nameof(PauseResumeLabel));
            // Only user changes clear the old error and reach the server callback; Apply and
            // Revert set _syncing to skip this.
            if (!_syncing)
            {
                ToggleError = null;
                _toggle(this, value);
            }
        }
    }

    public string PauseResumeLabel => _enabled ? "暂停" : "恢复";

    public bool IsToggling
    {
        get => _isToggling;
        set
        {
            if (Set(ref _isToggling, value))
            {
                Raise(nameof(CanToggle));
                PauseResumeCommand.Refresh();
            }
        }
    }

    public bool CanToggle => !_isToggling;

    /// <summary>启停失败时的提示。</summary>
    public string? ToggleError
    {
        get => _toggleError;
        set
        {
            if (Set(ref _toggleError, value))
            {
                Raise(nameof(HasToggleError));
            }
        }
    }

    public bool HasToggleError => !string.IsNullOrWhiteSpace(_toggleError);

    public bool IsStarting
    {
        get => _isStarting;
        set
        {
            if (Set(ref _isStarting, value))
            {
                RaiseRunning();
            }
        }
    }

    public string TestLabel => IsRunning ? "运行中…" : "测试";
    public string RunNowLabel => IsRunning ? "运行中…" : "立即运行";

    public bool ShowsRuns
    {
        get => _showsRuns;
        set
        {
            if (Set(ref _showsRuns, value))
            {
                Raise(nameof(RunsLabel));
            }
        }
    }

    public string RunsLabel => _showsRuns ? "收起运行记录" : "运行记录";

    public bool RunsLoading
    {
        get => _runsLoading;
        set
        {
            if (Set(ref _runsLoading, value))
            {
                Raise(nameof(ShowsNoRuns));
            }
        }
    }

    public bool ShowsNoRuns => !_runsLoading && Runs.Count == 0;

    public RelayCommand PauseResumeCommand { get; }
    public RelayCommand TestCommand { get; }
    public RelayCommand RunsCommand { get; }
    public RelayCommand DeleteCommand { get; }

    /// <summary>服务器说了算——名字可能被改，定时可能变，记录在跑也作数。</summary>
    public void Apply(AgentRoutine routine)
    {
        _routine = routine;
        // The flag is reset in finally so an exception from a handler cannot leave later user
        // toggles skipping the callback.
        _syncing = true;
        try
        {
            IsEnabled = routine.Enabled;
        }
        finally
        {
            _syncing = false;
        }

        // 服务器已经报告在跑，乐观标记就可以撤了。
        if (routine.Running)
        {
            // Assigned to the field directly; RaiseRunning below sends the notifications the
            // IsStarting setter would have sent.
            _isStarting = false;
        }

        Raise(nameof(Name));
        Raise(nameof(Prompt));
        Raise(nameof(PromptTip));
        Raise(nameof(Subtitle));
        Raise(nameof(NextRunText));
        Raise(nameof(HasNextRun));
        RaiseRunning();
    }

    /// <summary>启停失败时把开关拨回去，别让界面停在一个服务器从没认过的状态上。</summary>
    public void Revert(bool enabled)
    {
        _syncing = true;
        try
        {
            IsEnabled = enabled;
        }
        finally
        {
            _syncing = false;
        }

        // enabled is the value being restored, so restoring true means a pause failed and
        // restoring false means a resume failed.
        ToggleError = enabled ? "暂停失败" : "恢复失败";
    }

    /// <summary>用服务器给的运行记录替换列表。</summary>
    public void ApplyRuns(IReadOnlyList<RoutineRun> runs)
    {
        // Every run is formatted against one shared now so the relative times in the list agree; a
        // Status of "error" marks the row as failed.
        Runs.Clear();
        var now = ChatTime.Now();
        foreach (var run in runs)
        {
            Runs.Add(new RoutineRunRow(
                RoutineText.RunLine(run, now),
                run.Status == "error",
                RoutineText.ErrorText(run.Error)));
        }

        RunsLoading = false;
        // Raised here because changes to Runs do not notify ShowsNoRuns, and RunsLoading may
        // already have been false.
        Raise(nameof(ShowsNoRuns));
    }

    private void RaiseRunning()
    {
        // TestCommand's predicate reads IsRunning, so it must re-query each time the running state
        // changes.
        Raise(nameof(IsRunning));
        Raise(nameof(TestLabel));
        Raise(nameof(RunNowLabel));
        TestCommand.Refresh();
    }
}
