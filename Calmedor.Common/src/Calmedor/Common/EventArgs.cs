using System;

namespace Calmedor.Common
{
    /// <summary>
    /// Event handler whose arguments carry one value of type T.
    /// </summary>
    public delegate void EventHandlerT<T>(object sender, EventArgs<T> e);

    /// <summary>
    /// Event arguments carrying one value.
    /// </summary>
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T arg)
        {
            Arg = arg;
        }

        public T Arg { get; private set; }
    }
}
