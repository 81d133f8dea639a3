/*
 * Declares an empty marker attribute for classes; usages compile only under JETBRAINS_ANNOTATIONS.
 */
namespace JetBrains.Annotations
{
    using System;
    using System.Diagnostics;

    [AttributeUsage(AttributeTargets.Class)]
    [Conditional("JETBRAINS_ANNOTATIONS")]
    public sealed class XamlItemsControlAttribute : Attribute
    {
    }
}
