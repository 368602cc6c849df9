// Stand-in for the programmer's framework (DataIO.Logger): a logger that writes to standard output.
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace DataIO.Logger
{
    public class DAIOLogger
    {
        private readonly string _name;

        public DAIOLogger(string name)
        {
            _name = name;
        }

        public void Info(string message)
        {
            Console.WriteLine("{0}: {1}", _name, message);
        }

        public void Info(string format, params object[] args)
        {
            Info(string.Format(format, args));
        }
    }

    public static class DAIOLogManager
    {
        /// <summary>
        /// Named after the class whose static initializer asks for it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DAIOLogger GetCurrentClassLogger()
        {
            return new DAIOLogger(new StackFrame(1).GetMethod()?.DeclaringType?.Name);
        }
    }
}
