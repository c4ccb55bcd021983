// Stand-in for Stylet's IoC container and Bootstrapper: services bound as singletons, any other
// concrete class built through its widest public constructor, and the root view model shown as
// the main window.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using Stylet;
using StyletIoC;

namespace StyletIoC
{
    public interface IContainer
    {
        T Get<T>();

        object Get(Type type);
    }

    public interface IStyletIoCBuilder
    {
        /// <summary>
        /// Binds a service, possibly an open generic like IModelValidator&lt;&gt;, to its implementation.
        /// </summary>
        void Bind(Type service, Type implementation);

        /// <summary>
        /// Binds every closed form of an open generic service to the class in the assembly that implements it.
        /// </summary>
        void BindAllImplementations(Type openService, Assembly assembly);
    }

    public class StyletContainer : IContainer, IStyletIoCBuilder
    {
        private readonly Dictionary<Type, Type> _bindings = new Dictionary<Type, Type>();
        private readonly Dictionary<Type, object> _singletons = new Dictionary<Type, object>();

        public void Bind(Type service, Type implementation) => _bindings[service] = implementation;

        public void BindAllImplementations(Type openService, Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(t => !t.IsAbstract))
                foreach (var service in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == openService))
                    _bindings[service] = type;
        }

        public void AddSingleton(Type service, object instance) => _singletons[service] = instance;

        public T Get<T>() => (T)Get(typeof(T));

        public object Get(Type type)
        {
            if (_singletons.TryGetValue(type, out var single))
                return single;
            if (!_bindings.TryGetValue(type, out var implementation))
            {
                implementation = type;
                if (type.IsGenericType && _bindings.TryGetValue(type.GetGenericTypeDefinition(), out var open))
                    implementation = open.MakeGenericType(type.GetGenericArguments());
            }
            if (implementation.IsInterface || implementation.IsAbstract)
                throw new InvalidOperationException($"Nothing is bound to {type}.");
            var constructor = implementation.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            return constructor.Invoke(constructor.GetParameters().Select(p => Get(p.ParameterType)).ToArray());
        }
    }
}

namespace Stylet
{
    public static class IoC
    {
        public static Func<Type, object> GetInstance { get; set; }

        public static T Get<T>() => (T)GetInstance(typeof(T));
    }

    public abstract class Bootstrapper<TRootViewModel> where TRootViewModel : class
    {
        protected IContainer Container { get; private set; }

        /// <summary>
        /// Builds the container, then shows the root view model's view as the main window.
        /// </summary>
        public void Start()
        {
            var container = new StyletContainer();
            var viewManager = new ViewManager();
            container.AddSingleton(typeof(IContainer), container);
            container.AddSingleton(typeof(IEventAggregator), new EventAggregator());
            container.AddSingleton(typeof(IViewManager), viewManager);
            container.AddSingleton(typeof(IWindowManager), new WindowManager(viewManager));
            ConfigureIoC(container);
            Container = container;
            IoC.GetInstance = container.Get;
            container.Get<IWindowManager>().ShowWindow(container.Get<TRootViewModel>());
        }

        protected virtual void ConfigureIoC(IStyletIoCBuilder builder) { }
    }
}
