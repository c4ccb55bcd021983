// Stand-in for Stylet's PropertyChangedBase, BindableCollection and Execute: property and
// collection notifications, and running work on the WPF dispatcher.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("https://github.com/canton7/Stylet", "Stylet")]

namespace Stylet
{
    public class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Runs each notification; by default on the calling thread.
        /// </summary>
        public Action<Action> PropertyChangedDispatcher { get; set; } = a => a();

        public void NotifyOfPropertyChange([CallerMemberName] string propertyName = "")
        {
            OnPropertyChanged(propertyName);
        }

        public void NotifyOfPropertyChange<TProperty>(Expression<Func<TProperty>> property)
        {
            OnPropertyChanged(((MemberExpression)property.Body).Member.Name);
        }

        public virtual void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChangedDispatcher(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)));
        }
    }

    /// <summary>
    /// A collection whose changes are made on the UI thread, so bound views may be fed from
    /// background work.
    /// </summary>
    public class BindableCollection<T> : ObservableCollection<T>
    {
        public BindableCollection() { }

        public BindableCollection(IEnumerable<T> items) : base(items) { }

        public void AddRange(IEnumerable<T> items)
        {
            Execute.OnUIThreadSync(() =>
            {
                foreach (var item in items)
                    base.InsertItem(Count, item);
            });
        }

        protected override void InsertItem(int index, T item) => Execute.OnUIThreadSync(() => base.InsertItem(index, item));

        protected override void SetItem(int index, T item) => Execute.OnUIThreadSync(() => base.SetItem(index, item));

        protected override void RemoveItem(int index) => Execute.OnUIThreadSync(() => base.RemoveItem(index));

        protected override void MoveItem(int oldIndex, int newIndex) => Execute.OnUIThreadSync(() => base.MoveItem(oldIndex, newIndex));

        protected override void ClearItems() => Execute.OnUIThreadSync(() => base.ClearItems());
    }

    public static class Execute
    {
        private static System.Windows.Threading.Dispatcher Dispatcher => Application.Current?.Dispatcher;

        private static bool OnUIThreadNow => Dispatcher == null || Dispatcher.CheckAccess();

        /// <summary>
        /// Queues the action on the UI thread, even when called from it.
        /// </summary>
        public static void PostToUIThread(Action action)
        {
            if (Dispatcher == null)
                action();
            else
                Dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// Runs the action on the UI thread and waits for it; its exception reaches the caller.
        /// </summary>
        public static void OnUIThread(Action action) => OnUIThreadSync(action);

        public static void OnUIThreadSync(Action action)
        {
            if (OnUIThreadNow)
                action();
            else
                Dispatcher.Invoke(action);
        }

        public static Task OnUIThreadAsync(Action action)
        {
            if (OnUIThreadNow)
            {
                action();
                return Task.CompletedTask;
            }
            return Dispatcher.InvokeAsync(action).Task;
        }
    }
}
