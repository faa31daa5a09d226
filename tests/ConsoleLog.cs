using System;
using System.IO;
using Xunit;

// The stand-ins log to the console and keep their scene and registry in statics, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VarkaBunny.Tests
{
    /// <summary>Collects what is printed until disposed.</summary>
    internal sealed class ConsoleLog : IDisposable
    {
        private readonly TextWriter saved = Console.Out;
        private readonly StringWriter text = new StringWriter();

        internal ConsoleLog() => Console.SetOut(text);

        public override string ToString() => text.ToString();

        public void Dispose() => Console.SetOut(saved);
    }
}
