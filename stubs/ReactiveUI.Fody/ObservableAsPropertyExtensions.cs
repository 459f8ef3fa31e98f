// Replacement for the ReactiveUI.Fody package (not served by the registry): ToPropertyEx for
// [ObservableAsProperty] get-only auto-properties. Each value the observable gives is written to
// the property's compiler-generated backing field, with PropertyChanging/PropertyChanged raised
// around it, so the property reads the latest value.
using System;
using System.Linq.Expressions;
using System.Reactive.Concurrency;
using System.Reflection;

namespace ReactiveUI.Fody.Helpers
{
    public static class ObservableAsPropertyExtensions
    {
        public static ObservableAsPropertyHelper<TRet> ToPropertyEx<TObj, TRet>(this IObservable<TRet> item,
            TObj source, Expression<Func<TObj, TRet>> property, TRet initialValue = default,
            bool deferSubscription = false, IScheduler scheduler = null)
            where TObj : ReactiveObject
        {
            var propertyName = ((MemberExpression)property.Body).Member.Name;
            var backingField = FindBackingField(typeof(TObj), propertyName)
                               ?? FindBackingField(source.GetType(), propertyName);
            if (backingField == null)
            {
                throw new ArgumentException(
                    $"{propertyName} of {source.GetType().FullName} is not an auto-property with a backing field.",
                    nameof(property));
            }

            // ReactiveUI.Fody's ToPropertyEx stores the helper in a field its weaver adds, and the
            // woven getter reads from that helper. This stub instead writes the initial value and
            // each later value straight into the compiler's backing field by reflection.
            backingField.SetValue(source, initialValue);
            return new ObservableAsPropertyHelper<TRet>(item,
                value =>
                {
                    backingField.SetValue(source, value);
                    source.RaisePropertyChanged(propertyName);
                },
                value => source.RaisePropertyChanging(propertyName),
                initialValue, deferSubscription, scheduler);
        }

        private static FieldInfo FindBackingField(Type type, string propertyName)
        {
            for (; type != null; type = type.BaseType)
            {
                var field = type.GetField("<" + propertyName + ">k__BackingField",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    return field;
                }
            }
            return null;
        }
    }
}
