using System.Windows.Input;

namespace MelvaLia.Viewer;

// Runs one execution at a time; a failure goes to the owner's error handler.
public sealed class AsyncCommand(Func<Task> execute, Action<Exception> fail) : ICommand
{
    private bool running;

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !running;

    public async void Execute(object? parameter)
    {
        // Re-entry guard for callers that ignore CanExecute; a second call while one runs is
        // dropped, not queued.
        if (running) return;
        running = true;
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        try { await execute(); }
        catch (Exception exception) { fail(exception); }
        finally
        {
            running = false;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
