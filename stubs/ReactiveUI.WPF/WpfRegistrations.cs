// Replacement for the ReactiveUI.WPF package (not served by the registry): registers activation
// on Loaded/Unloaded, change notification for dependency properties, and the dispatcher as the
// main thread scheduler.
using System;
using System.ComponentModel;
using Expression = System.Linq.Expressions.Expression;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows;
using Splat;

namespace ReactiveUI
{
    internal static class WpfRegistrations
    {
        private static bool _isRegistered;

        /// <summary>
        /// ReactiveUI.WPF registers these services through ReactiveUI's platform registration when
        /// RxApp initializes. Here they happen only when the first ReactiveWindow or
        /// ReactiveUserControl is constructed, and the dispatcher of that moment becomes the main
        /// thread scheduler.
        /// </summary>
        public static void Ensure()
        {
            if (_isRegistered)
            {
                return;
            }

            _isRegistered = true;
            RxApp.EnsureInitialized();
            Locator.CurrentMutable.Register(() => new ActivationForViewFetcher(), typeof(IActivationForViewFetcher));
            Locator.CurrentMutable.Register(() => new DependencyObjectObservableForProperty(), typeof(ICreatesObservableForProperty));
            RxApp.MainThreadScheduler = new DispatcherScheduler(Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher);
        }
    }

    internal class ActivationForViewFetcher : IActivationForViewFetcher
    {
        public int GetAffinityForView(Type view) => typeof(FrameworkElement).IsAssignableFrom(view) ? 10 : 0;

        public IObservable<bool> GetActivationForView(IActivatableView view)
        {
            if (!(view is FrameworkElement element))
            {
                return Observable.Empty<bool>();
            }

            var loaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(
                h => element.Loaded += h, h => element.Loaded -= h).Select(_ => true);
            var unloaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(
                h => element.Unloaded += h, h => element.Unloaded -= h).Select(_ => false);
            // Activation here follows Loaded and Unloaded only, while the ReactiveUI.WPF fetcher
            // also reacts to IsHitTestVisible changes.
            return loaded.Merge(unloaded).StartWith(element.IsLoaded).DistinctUntilChanged();
        }
    }

    internal class DependencyObjectObservableForProperty : ICreatesObservableForProperty
    {
        public int GetAffinityForObject(Type type, string propertyName, bool beforeChanged = false)
        {
            return typeof(DependencyObject).IsAssignableFrom(type) && GetDependencyProperty(type, propertyName) != null ? 6 : 0;
        }

        public IObservable<IObservedChange<object, object>> GetNotificationForProperty(object sender, Expression expression,
            string propertyName, bool beforeChanged = false, bool suppressWarnings = false)
        {
            var type = sender.GetType();
            var descriptor = DependencyPropertyDescriptor.FromProperty(GetDependencyProperty(type, propertyName), type);
            return Observable.Create<IObservedChange<object, object>>(observer =>
            {
                EventHandler handler = (o, e) => observer.OnNext(new ObservedChange<object, object>(sender, expression, default));
                descriptor.AddValueChanged(sender, handler);
                return () => descriptor.RemoveValueChanged(sender, handler);
            });
        }

        private static DependencyProperty GetDependencyProperty(Type type, string propertyName)
        {
            var field = type.GetField(propertyName + "Property",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy);
            return field?.GetValue(null) as DependencyProperty;
        }
    }
}
