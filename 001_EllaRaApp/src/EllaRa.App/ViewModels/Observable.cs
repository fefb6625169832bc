/*
 * Provides the property-change and command plumbing the view models build on. Observable raises
 * PropertyChanged under the caller's member name. Its Set stores and notifies only when the
 * default equality comparer sees a different value, and returns whether it changed so callers can
 * raise dependent properties. AsyncCommand disables itself while its action is awaited and signals
 * before and after. The two relay commands run synchronously and re-query CanExecute only when
 * their owner calls Refresh.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace EllaRa.App.ViewModels;

/// <summary>
///     MVVM 底座。每个 ViewModel 都是 Observable，这样重构视图就只是改 XAML——
///     后台逻辑一行都不用动。
/// </summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The name defaults to the calling member via CallerMemberName, so a setter can call Raise()
    /// bare; pass nameof(...) to announce a dependent property instead.
    /// </summary>
    protected void Raise([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values return false without notifying, which lets callers raise dependent
        // properties only on a real change.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        Raise(name);
        return true;
    }
}

/// <summary>
///     带异步动作的命令。用来给发送/连接/审批按钮防呆 ——
///     忙的时候按钮直接失效，比到处插布尔判断干净得多。
/// </summary>
public sealed class AsyncCommand : ICommand
{
    private readonly Func<Task> _action;
    private readonly Func<bool>? _canExecute;
    /// <summary>
    /// True while the action is awaited; CanExecute then reports false whatever the predicate says,
    /// so a second click during the await is ignored.
    /// </summary>
    private bool _running;

    public AsyncCommand(Func<Task> action, Func<bool>? canExecute = null)
    {
        _action = action;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        return !_running && (_canExecute?.Invoke() ?? true);
    }

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        // Flag and refresh before awaiting so bound buttons disable at once; the finally block
        // clears the flag even when the action throws, otherwise the command would stay disabled.
        _running = true;
        Refresh();
        try
        {
            await _action();
        }
        finally
        {
            _running = false;
            Refresh();
        }
    }

    public void Refresh()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
///     轻量命令。点行尾小操作（删除/测试）时一次点击对应一次动作，不被忙态挡住。
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Func<bool>? _canExecute;
    private readonly Action _action;

    public RelayCommand(Action action, Func<bool>? canExecute = null)
    {
        _action = action;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        return _canExecute?.Invoke() ?? true;
    }

    public void Execute(object? parameter)
    {
        _action();
    }

    public void Refresh()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>带一个强类型参数的轻量命令。列表行的命令靠它拿到自己的行。</summary>
public sealed class RelayCommand<T> : ICommand
{
    private readonly Func<T, bool>? _canExecute;
    private readonly Action<T> _action;

    public RelayCommand(Action<T> action, Func<T, bool>? canExecute = null)
    {
        _action = action;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        return _canExecute?.Invoke(Cast(parameter)) ?? true;
    }

    public void Execute(object? parameter)
    {
        _action(Cast(parameter));
    }

    public void Refresh()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Any parameter that is not a T, including null, reaches the delegates as default(T) instead
    /// of raising a cast exception.
    /// </summary>
    private static T Cast(object? parameter)
    {
        return parameter is T value ? value : default!;
    }
}
