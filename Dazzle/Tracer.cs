using System;

namespace Dazzle
{
    public enum TraceKind
    {
        Detail
    }

    /// <summary>
    /// A named trace that writes its lines to the console. The format arguments are applied only
    /// when there are some, so text holding braces may be passed as it is.
    /// </summary>
    public class Tracer
    {
        public static readonly Tracer CleanUp = new Tracer("CleanUp");
        public static readonly Tracer Launch = new Tracer("Launch");

        private readonly string name;

        private Tracer(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Marks the beginning of a block now and its end when the result is disposed.
        /// </summary>
        public IDisposable Block(string fmt, params object[] args)
        {
            var text = Format(fmt, args);
            Write("begin " + text);
            return new BlockEnd(this, text);
        }

        public void Trace(string fmt, params object[] args)
        {
            Write(Format(fmt, args));
        }

        public void Trace(TraceKind kind, string fmt, params object[] args)
        {
            Write(kind + ": " + Format(fmt, args));
        }

        public void Error(string msg)
        {
            Write("ERROR " + msg);
        }

        public void Error(Exception ex, string fmt, params object[] args)
        {
            Write("ERROR " + Format(fmt, args) + ": " + ex.Message);
        }

        public void CallCompletedWithError(string msg)
        {
            Write("call completed with error: " + msg);
        }

        private static string Format(string fmt, object[] args)
        {
            return args.Length == 0 ? fmt : string.Format(fmt, args);
        }

        private void Write(string line)
        {
            Console.Out.WriteLine("[" + name + "] " + line);
        }

        private class BlockEnd : IDisposable
        {
            private readonly Tracer tracer;
            private readonly string text;

            public BlockEnd(Tracer tracer, string text)
            {
                this.tracer = tracer;
                this.text = text;
            }

            public void Dispose()
            {
                tracer.Write("end " + text);
            }
        }
    }
}
