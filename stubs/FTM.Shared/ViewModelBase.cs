// Stands in for Family Tree Maker's shared library FTM.Shared, which can't be had:
// the base view model over a property bag, and its commands.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace FTM.Shared.ViewModels
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public event PropertyChangedEventHandler PropertyChanged;

        protected T Get<T>([CallerMemberName] string name = null)
        {
            return this.values.TryGetValue(name, out object value) ? (T)value : default(T);
        }

        protected void Set<T>(T value, [CallerMemberName] string name = null)
        {
            this.values[name] = value;
            this.RaisePropertyChanged(name);
        }

        protected void RaisePropertyChanged([CallerMemberName] string name = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        protected RelayCommand CreateCommand(Action execute, Func<bool> canExecute = null, [CallerMemberName] string name = null)
        {
            var command = new RelayCommand(execute, canExecute);
            this.values[name] = command;
            return command;
        }

        protected RelayCommand<T> CreateCommand<T>(Action<T> execute, [CallerMemberName] string name = null)
        {
            var command = new RelayCommand<T>(execute);
            this.values[name] = command;
            return command;
        }
    }

    public class RelayCommand : ICommand
    {
        private readonly Action execute;
        private readonly Func<bool> canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return this.canExecute == null || this.canExecute();
        }

        public void Execute(object parameter)
        {
            this.execute();
        }

        public void RaiseCanExecuteChanged()
        {
            this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> execute;

        public RelayCommand(Action<T> execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            this.execute((T)parameter);
        }

        public void RaiseCanExecuteChanged()
        {
            this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
