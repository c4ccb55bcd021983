// Stand-in for Stylet's s:Action: used as an event handler or as a Command, it calls the named
// method of the nearest DataContext that has it (with the sender and event args, or the command
// parameter, when the method takes them); as a Command it is enabled by the CanName property.
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace Stylet
{
    public class ActionExtension : MarkupExtension
    {
        public ActionExtension() { }

        public ActionExtension(string method)
        {
            Method = method;
        }

        public string Method { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var target = (IProvideValueTarget)serviceProvider.GetService(typeof(IProvideValueTarget));
            if (target?.TargetObject is not DependencyObject element)
                return this;
            var handlerType = target.TargetProperty switch
            {
                EventInfo e => e.EventHandlerType,
                MethodInfo m => m.GetParameters()[1].ParameterType,
                _ => null,
            };
            if (handlerType != null)
                return Delegate.CreateDelegate(handlerType, new Invoker(Method, element), typeof(Invoker).GetMethod(nameof(Invoker.OnEvent)));
            return new Invoker(Method, element);
        }

        private class Invoker : ICommand
        {
            private readonly string _method;
            private readonly DependencyObject _element;
            private INotifyPropertyChanged _watched;

            public Invoker(string method, DependencyObject element)
            {
                _method = method;
                _element = element;
                if (element is FrameworkElement fe)
                    fe.DataContextChanged += (s, e) => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }

            public event EventHandler CanExecuteChanged;

            public void OnEvent(object sender, EventArgs e) => Invoke(new[] { sender, e });

            public bool CanExecute(object parameter)
            {
                var target = FindTarget();
                if (target == null) return false;
                if (target is INotifyPropertyChanged npc && npc != _watched)
                {
                    if (_watched != null) _watched.PropertyChanged -= Watched_PropertyChanged;
                    _watched = npc;
                    npc.PropertyChanged += Watched_PropertyChanged;
                }
                var guard = target.GetType().GetProperty("Can" + _method);
                return guard == null || (bool)guard.GetValue(target);
            }

            public void Execute(object parameter) => Invoke(new[] { parameter });

            private void Watched_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (e.PropertyName == "Can" + _method || string.IsNullOrEmpty(e.PropertyName))
                    CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }

            private void Invoke(object[] available)
            {
                var target = FindTarget() ?? throw new InvalidOperationException($"No DataContext has a method {_method}.");
                var method = target.GetType().GetMethods().First(m => m.Name == _method);
                // Stylet throws ActionSignatureInvalidException for a method with more parameters
                // than it can fill. Here, an event method with three parameters gives offset -1,
                // so the first gets its default and the others get the sender and args.
                var parameters = method.GetParameters();
                // The last of what is at hand goes to the last parameter (sender and event args, or
                // the command parameter); a parameter that cannot take it gets its default.
                var offset = available.Length - parameters.Length;
                var args = parameters.Select((p, i) => i + offset >= 0 && (available[i + offset] == null || p.ParameterType.IsInstanceOfType(available[i + offset]))
                    ? available[i + offset] : p.HasDefaultValue ? p.DefaultValue : null).ToArray();
                var result = method.Invoke(target, args);
                if (result is Task task)
                    task.ContinueWith(t => System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => throw t.Exception.InnerException)), TaskContinuationOptions.OnlyOnFaulted);
            }

            /// <summary>
            /// Unlike Stylet, which calls View.ActionTarget and throws when that target lacks the
            /// method, this stub climbs the tree (visual parent first, else logical; a ContextMenu
            /// goes to its PlacementTarget) to the first DataContext with that method.
            /// </summary>
            private object FindTarget()
            {
                for (var node = _element; node != null; node = Parent(node))
                {
                    var context = (node as FrameworkElement)?.DataContext ?? (node as FrameworkContentElement)?.DataContext;
                    if (context != null && context.GetType().GetMethods().Any(m => m.Name == _method))
                        return context;
                }
                return null;
            }

            private static DependencyObject Parent(DependencyObject node) => node is System.Windows.Controls.ContextMenu menu
                ? menu.PlacementTarget
                : (node is Visual ? VisualTreeHelper.GetParent(node) : null) ?? LogicalTreeHelper.GetParent(node);
        }
    }
}
