/*
 * Implements ICommand for CUI buttons in two forms. CuiCommand runs a parameterless action and
 * ignores the parameter, while CuiCommand<T> passes the parameter on only when it fits T. Both
 * check the optional predicate again in Execute, so a disabled command never runs. Neither raises
 * CanExecuteChanged by itself; callers call RaiseCanExecuteChanged when the predicate's inputs
 * change.
 */
using System;
using System.Windows.Input;

namespace CradleLoader.UI
{
    /// <summary>
    /// A typeless command with an executable check and change notification.
    /// CUI buttons bind to it.
    /// </summary>
    public sealed class CuiCommand : System.Windows.Input.ICommand
    {
        private readonly Action execute;
        private readonly Func<bool>? canExecute;

        public CuiCommand(Action execute, Func<bool>? canExecute = null)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter)
        {
            return canExecute == null || canExecute();
        }

        public void Execute(object? parameter)
        {
            if (CanExecute(parameter))
            {
                execute();
            }
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Typed counterpart of <see cref="CuiCommand"/>.</summary>
    public sealed class CuiCommand<T> : System.Windows.Input.ICommand
    {
        private readonly Action<T> execute;
        private readonly Func<T, bool>? canExecute;

        public CuiCommand(Action<T> execute, Func<T, bool>? canExecute = null)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter)
        {
            // A parameter that does not fit T makes the command not executable, whatever the
            // predicate says.
            return TryCast(parameter, out T? value) && (canExecute == null || canExecute(value));
        }

        public void Execute(object? parameter)
        {
            if (TryCast(parameter, out T? value) && (canExecute == null || canExecute(value)))
            {
                execute(value);
            }
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        private static bool TryCast(object? parameter, out T? value)
        {
            if (parameter is T typed)
            {
                value = typed;
                return true;
            }

            value = default;
            // null fits only when T can hold null. For CuiCommand<string> a null parameter passes
            // with value null; for CuiCommand<int> it fails.
            return parameter == null && default(T) == null;
        }
    }
}
