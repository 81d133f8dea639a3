/*
 * Declares an empty marker attribute for properties; usages are dropped unless
 * JETBRAINS_ANNOTATIONS is defined.
 */
namespace JetBrains.Annotations
{
    using System;
    using System.Diagnostics;

    [AttributeUsage(AttributeTargets.Property)]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    public sealed class XamlItemBindingOfItemsControlAttribute : Attribute
    {
    }
}
