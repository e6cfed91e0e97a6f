// Stand-in for MelonLoader's folders and coroutines; the start program sets the folders and steps the coroutines each frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string GameRootDirectory { get; set; } = AppContext.BaseDirectory;
        public static string UserDataDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "UserData");
        public static string ModsDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "Mods");
        public static string MelonLoaderDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "MelonLoader");
    }
}

namespace MelonLoader
{
    public static class MelonCoroutines
    {
        private static readonly List<Stack<IEnumerator>> Running = new();

        public static object Start(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine ?? throw new ArgumentNullException(nameof(routine)));
            Running.Add(stack);
            return stack;
        }

        public static void Stop(object coroutine) => Running.Remove(coroutine as Stack<IEnumerator>);

        // One frame: each coroutine runs to its next yield; a yielded IEnumerator runs nested, anything else waits a frame.
        public static void Step()
        {
            foreach (var stack in Running.ToArray())
            {
                while (stack.Count > 0)
                {
                    var top = stack.Peek();
                    if (!top.MoveNext()) { stack.Pop(); continue; }
                    if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                    break;
                }
                if (stack.Count == 0) Running.Remove(stack);
            }
        }
    }
}
