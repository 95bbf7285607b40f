// Stand-in for Microsoft.Bcl.Async's TaskEx (not served by the registry): hands on to Task.
using System.Collections.Generic;
using System.Threading;

namespace System.Threading.Tasks
{
    public static class TaskEx
    {
        public static Task Run(Action action) => Task.Run(action);

        public static Task<T> Run<T>(Func<T> function) => Task.Run(function);

        public static Task Delay(int millisecondsDelay) => Task.Delay(millisecondsDelay);

        public static Task Delay(int millisecondsDelay, CancellationToken cancellationToken) => Task.Delay(millisecondsDelay, cancellationToken);

        public static Task WhenAll(IEnumerable<Task> tasks) => Task.WhenAll(tasks);
    }
}
