// Stand-in for the Windows Runtime's Windows.Foundation (an OS API that does not exist here): only the
// members that src/ calls.
using System;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>
    /// Keeps a request open until Complete is called.
    /// </summary>
    public sealed class Deferral
    {
        private readonly Action _completed;

        public Deferral(Action completed)
        {
            this._completed = completed;
        }

        public void Complete()
        {
            this._completed();
        }
    }
}
