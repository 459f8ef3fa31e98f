// Replacement for the ReactiveUI.Fody package (not served by the registry): marks a get-only
// auto-property that ToPropertyEx keeps up to date.
using System;

namespace ReactiveUI.Fody.Helpers
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ObservableAsPropertyAttribute : Attribute
    {
    }
}
