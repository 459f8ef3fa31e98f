// Replacement for the ReactiveUI.Fody package (not served by the registry): marks an
// auto-property whose setter the weaver in ReactiveUI.Fody.Weaver turns into RaiseAndSetIfChanged.
using System;

namespace ReactiveUI.Fody.Helpers
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReactiveAttribute : Attribute
    {
    }
}
