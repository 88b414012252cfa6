// Stand-in for the Cinch MVVM library (not served by NuGet here): only the members this project
// calls, doing the real work.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;

namespace Cinch
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(PropertyChangedEventArgs args)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, args);
            }
        }
    }

    public static class ObservableHelper
    {
        /// <summary>
        /// Args named after the property the lambda reads, as in x => x.Name.
        /// </summary>
        public static PropertyChangedEventArgs CreateArgs<T>(Expression<Func<T, object>> property)
        {
            Expression body = property.Body;
            UnaryExpression convert = body as UnaryExpression;
            if (convert != null)
            {
                body = convert.Operand;
            }
            return new PropertyChangedEventArgs(((MemberExpression)body).Member.Name);
        }
    }

    public class SimpleCommand<TCanExecute, TExecute> : ICommand
    {
        private readonly Func<TCanExecute, bool> canExecute;
        private readonly Action<TExecute> execute;

        public SimpleCommand(Action<TExecute> execute)
            : this(null, execute)
        {
        }

        public SimpleCommand(Func<TCanExecute, bool> canExecute, Action<TExecute> execute)
        {
            this.canExecute = canExecute;
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return this.canExecute == null || this.canExecute((TCanExecute)parameter);
        }

        public void Execute(object parameter)
        {
            this.execute((TExecute)parameter);
        }
    }

    /// <summary>
    /// What a view hands a command for an event: the event's own args.
    /// </summary>
    public class EventToCommandArgs
    {
        public EventToCommandArgs(EventArgs eventArgs)
        {
            this.EventArgs = eventArgs;
        }

        public EventArgs EventArgs { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MediatorMessageSinkAttribute : Attribute
    {
        public MediatorMessageSinkAttribute(string messageKey)
        {
            this.MessageKey = messageKey;
        }

        public string MessageKey { get; private set; }
    }

    /// <summary>
    /// Hands a message to every registered [MediatorMessageSink] method of its key whose parameter
    /// takes it. Registrations are weak, so a dropped view model stops receiving.
    /// </summary>
    public sealed class Mediator
    {
        private static readonly Mediator instance = new Mediator();
        private readonly List<KeyValuePair<WeakReference, MethodInfo>> sinks = new List<KeyValuePair<WeakReference, MethodInfo>>();

        public static Mediator Instance
        {
            get { return instance; }
        }

        public void Register(object target)
        {
            lock (this.sinks)
            {
                foreach (MethodInfo method in target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.IsDefined(typeof(MediatorMessageSinkAttribute), true))
                    {
                        this.sinks.Add(new KeyValuePair<WeakReference, MethodInfo>(new WeakReference(target), method));
                    }
                }
            }
        }

        public void NotifyColleagues<T>(string key, T message)
        {
            List<KeyValuePair<object, MethodInfo>> receivers = new List<KeyValuePair<object, MethodInfo>>();
            lock (this.sinks)
            {
                this.sinks.RemoveAll(sink => !sink.Key.IsAlive);
                foreach (KeyValuePair<WeakReference, MethodInfo> sink in this.sinks)
                {
                    ParameterInfo[] parameters = sink.Value.GetParameters();
                    object target = sink.Key.Target;
                    if (target != null && parameters.Length == 1 && parameters[0].ParameterType.IsInstanceOfType(message)
                        && sink.Value.GetCustomAttributes<MediatorMessageSinkAttribute>(true).Any(a => a.MessageKey == key))
                    {
                        receivers.Add(new KeyValuePair<object, MethodInfo>(target, sink.Value));
                    }
                }
            }
            foreach (KeyValuePair<object, MethodInfo> receiver in receivers)
            {
                receiver.Value.Invoke(receiver.Key, new object[] { message });
            }
        }

        public void NotifyColleaguesAsync<T>(string key, T message)
        {
            Task.Factory.StartNew(() => this.NotifyColleagues(key, message));
        }
    }

    /// <summary>
    /// Raises its change events on the dispatcher of the thread that made it, so items added from
    /// a worker thread reach a bound view on its own thread. One made on a thread without a
    /// dispatcher (a worker) uses the first dispatcher a collection was made on: the view's.
    /// </summary>
    public class DispatcherNotifiedObservableCollection<T> : ObservableCollection<T>
    {
        private static Dispatcher viewDispatcher;
        private readonly Dispatcher dispatcher;

        public DispatcherNotifiedObservableCollection()
        {
            this.dispatcher = Dispatcher.FromThread(Thread.CurrentThread);
            if (this.dispatcher == null)
            {
                this.dispatcher = viewDispatcher ?? Dispatcher.CurrentDispatcher;
            }
            if (viewDispatcher == null)
            {
                viewDispatcher = this.dispatcher;
            }
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (this.dispatcher.CheckAccess())
            {
                base.OnCollectionChanged(e);
                return;
            }
            this.dispatcher.Invoke(new Action(() => base.OnCollectionChanged(e)));
        }
    }
}
