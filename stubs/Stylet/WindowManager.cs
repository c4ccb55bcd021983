// Stand-in for Stylet's view and window managers: a view model's view is the class of the same
// name with "View" for "ViewModel"; it gets the view model as DataContext, and a screen is told
// when its view loads, its window opens and closes. A dialog is owned by the active window; a
// window opened with ShowWindow has no owner.
using System;
using System.Linq;
using System.Windows;

namespace Stylet
{
    public interface IViewManager
    {
        UIElement CreateAndBindViewForModelIfNecessary(object model);
    }

    public interface IWindowManager
    {
        void ShowWindow(object viewModel);

        bool? ShowDialog(object viewModel);
    }

    public class ViewManager : IViewManager
    {
        public UIElement CreateAndBindViewForModelIfNecessary(object model)
        {
            if (model is Screen { View: not null } bound)
                return bound.View;
            var name = model.GetType().FullName;
            name = name.Substring(0, name.Length - "Model".Length);
            var viewType = model.GetType().Assembly.GetType(name) ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null)
                ?? throw new InvalidOperationException($"No view {name} for {model.GetType().FullName}.");
            var view = (FrameworkElement)Activator.CreateInstance(viewType);
            (model as Screen)?.AttachView(view);
            view.DataContext = model;
            return view;
        }
    }

    public class WindowManager : IWindowManager
    {
        private readonly IViewManager _viewManager;

        public WindowManager(IViewManager viewManager)
        {
            _viewManager = viewManager;
        }

        public void ShowWindow(object viewModel) => CreateWindow(viewModel, false).Show();

        public bool? ShowDialog(object viewModel) => CreateWindow(viewModel, true).ShowDialog();

        private Window CreateWindow(object viewModel, bool isDialog)
        {
            var window = (Window)_viewManager.CreateAndBindViewForModelIfNecessary(viewModel);
            var owner = isDialog ? Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) : null;
            if (owner != null && owner != window)
                window.Owner = owner;
            if (viewModel is Screen screen)
            {
                screen.CloseCallback = result =>
                {
                    if (isDialog)
                        window.DialogResult = result;
                    else
                        window.Close();
                };
                window.Closed += (s, e) => screen.Close();
                screen.Activate();
            }
            return window;
        }
    }
}
