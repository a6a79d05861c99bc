/*
 * Wraps a delegate as an ICommand that can always execute and passes the command parameter
 * straight through.
 */
using System;
using System.Windows.Input;

namespace Pelbedex.TM1.AI.UI
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _exec;
        public RelayCommand(Action<object> exec) { _exec = exec; }
        public bool CanExecute(object parameter) { return true; }
        public void Execute(object parameter) { _exec(parameter); }
        public event EventHandler CanExecuteChanged;
    }
}
