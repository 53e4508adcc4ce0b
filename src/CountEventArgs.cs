using System;

namespace T4MVCGen.Core
{
    /// <summary>
    /// Carries a count that is fixed at construction and is read-only to handlers.
    /// </summary>
    public sealed class CountEventArgs : EventArgs
    {
        private int _count;

        // constructor
        public CountEventArgs(int count)
        {
            Count = count;
        }

        public int Count
        {
            // get accessor is public.
            get { return _count; }
            // set accessor is private.
            private set { _count = value; }
        }
    }
}
