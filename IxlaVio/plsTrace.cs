using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace IxlaVio
{
    /// <summary>
    /// A disposable scope that logs FUNCTION ENTER when created and FUNCTION EXIT when disposed. It
    /// has no finalizer, so a scope that is never disposed never logs its exit.
    /// </summary>
    public sealed class plsTrace : IDisposable
    {
        /// <summary>suppressEnterExit value for scopes that log their entry and exit</summary>
        public const bool LOG_ENTER_EXIT = false;
        /// <summary>suppressEnterExit value for very frequent scopes, which don't</summary>
        public const bool SKIP_ENTER_EXIT = true;

        string _memberName;
        string _sourceFilePath;
        int _sourceLineNumber;
        bool _suppressEnterExit;
        bool _disposed = false;



        // CTOR
        public plsTrace(bool suppressEnterExit = false,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "", 
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            // The caller-info parameters are filled in by the compiler at the construction site.
            // Callers should not pass them.
            _suppressEnterExit = suppressEnterExit;
            _memberName = memberName;
            _sourceFilePath = sourceFilePath;
            _sourceLineNumber = sourceLineNumber;

            // Trigger a "starting function XYZ" trace message
            Enter();
        }


        /// <summary>
        /// Write a category=default level=debug trace message
        /// </summary>
        /// <param name="msg"></param>
        [DebuggerStepThrough]
        public void WriteLine(string msg, PL_LOG_LEVEL level = PL_LOG_LEVEL.Debug,
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
        {
            // The member name and file come from where the scope was created. Only the line number
            // comes from this call.
            plsDebug.WriteLine(msg, level, _memberName, _sourceFilePath, sourceLineNumber);
        }


        /// <summary>
        /// Write a category=trace level=debug trace message
        /// </summary>
        /// <param name="msg"></param>
        [DebuggerStepThrough]
        public void Trace(string msg,
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
        {
            plsDebug.Trace(msg, _memberName, _sourceFilePath, sourceLineNumber);
        }


        /// <summary>
        /// Write a category=debug level=debug trace message
        /// </summary>
        /// <param name="msg"></param>
        [DebuggerStepThrough]
        public void Debug(string msg,
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
        {
            plsDebug.Debug(msg, _memberName, _sourceFilePath, sourceLineNumber);
        }


        /// <summary>
        /// Write a category=info level=info trace message
        /// </summary>
        /// <param name="msg"></param>
        [DebuggerStepThrough]
        public void Info(string msg,
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
        {
            plsDebug.Info(msg, _memberName, _sourceFilePath, sourceLineNumber);
        }


        /// <summary>
        /// Write a category=warning level=warning trace message
        /// </summary>
        /// <param name="msg"></param>
        [DebuggerStepThrough]
        public void Warning(string msg,
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
        {
            plsDebug.Warning(msg, _memberName, _sourceFilePath, sourceLineNumber);
        }


        /// <summary>
        /// Write a category=error level=error trace message
        /// </summary>
        /// <param name="msg"></param>
        [DebuggerStepThrough]
        public void Error(string msg,
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
        {
            plsDebug.Error(msg, _memberName, _sourceFilePath, sourceLineNumber);
        }



        void Enter()
        {
            if (!_suppressEnterExit)
            {
                // Enter and exit both use the line where the scope was constructed, not where it
                // is disposed.
                plsDebug.Trace("FUNCTION ENTER", _memberName, _sourceFilePath, _sourceLineNumber);
            }
        }

        void Exit()
        {
            if (!_suppressEnterExit)
            {
                plsDebug.Trace("FUNCTION EXIT", _memberName, _sourceFilePath, _sourceLineNumber);
            }
        }



        //////////////////////////////////////////////////////////////////////////////////////////////
        // cleanup
        void Dispose(bool disposing)
        {
            // The flag makes a second Dispose a no-op, so the exit message is logged at most once.
            if (!_disposed)
            {
                if (disposing)
                {
                    Exit();
                }
                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
