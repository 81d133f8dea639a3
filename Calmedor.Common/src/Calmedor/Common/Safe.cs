/*
 * Runs an action and swallows any exception it throws, so the caller always continues afterwards.
 */
namespace Calmedor.Common
{
    using System;

    // https://en.wikipedia.org/wiki/Fault_tolerance
    public static class Safe
    {
        public static void Execute(Action act)
        {
            try
            {
                act();
            }
            catch
            {
            }
        }
    }
}
