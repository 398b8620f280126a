using System.Windows.Input;

namespace EVRARO;

/// <summary>늘 실행할 수 있는 명령 — 받은 동작을 그대로 부른다.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action run;
    public RelayCommand(Action run) => this.run = run;
    /// <summary>
    /// CanExecute is always true, so handlers are dropped and never raised.
    /// </summary>
    public event EventHandler CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object parameter) => true;
    public void Execute(object parameter) => run();
}
