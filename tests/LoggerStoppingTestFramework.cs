using System;
using RalraDor.Network.CommonLibrary;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: Xunit.TestFramework("RalraDor.Tests.LoggerStoppingTestFramework", "RalraDor.Tests")]

namespace RalraDor.Tests
{
    /// <summary>
    /// xunit's framework, which flushes and stops the Logger's foreground thread once every test has run, so that the run ends.
    /// </summary>
    public class LoggerStoppingTestFramework : XunitTestFramework, IDisposable
    {
        public LoggerStoppingTestFramework(IMessageSink messageSink) : base(messageSink)
        {
        }

        /// <summary>
        /// xunit disposes the framework once every test has run; the logger is flushed and stopped
        /// before the base framework goes.
        /// </summary>
        void IDisposable.Dispose()
        {
            Logger.FlushAndStop();
            base.Dispose();
        }
    }
}
