// Stand-in for the host SDK's remoting helpers: callbacks handed across the host boundary.
using System;

namespace Brarovo.Front.Api.RemotingHelpers
{
    public abstract class DisconnectableMarshalByRefObject : MarshalByRefObject, IDisposable
    {
        /// <summary>Disconnects the object from remoting; in one process there is nothing to disconnect.</summary>
        public void Dispose()
        {
        }
    }

    public sealed class RemotableFunc<T, TResult> : DisconnectableMarshalByRefObject
    {
        private readonly Func<T, TResult> func;

        public RemotableFunc(Func<T, TResult> func) => this.func = func ?? throw new ArgumentNullException(nameof(func));

        public TResult Invoke(T arg) => func(arg);
    }
}
