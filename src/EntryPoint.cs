/*
 * Initializes the media runtime, then starts the program through a non-inlined method, so
 * Program's code is compiled only after that setup.
 */
using System;
using System.Runtime.CompilerServices;

namespace Snout {
    static class EntryPoint {
        [STAThread]
        static void Main(string[] args) {
            MediaRuntime.Initialize();
            Run(args);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Run(string[] args) {
            Program.Run(args);
        }
    }
}
