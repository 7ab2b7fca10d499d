using System;
using System.Linq;
using log4net.Appender;
using log4net.Repository.Hierarchy;

namespace DorriVio.Tests
{
    // Reads back what the code logged through the SimHub stand-in's log4net logger while it is
    // open. Tests in other classes run at the same time, so callers filter by message.
    internal sealed class LogCapture : IDisposable
    {
        private readonly MemoryAppender _appender = new MemoryAppender();

        public LogCapture() => Root.AddAppender(_appender);

        private static Logger Root => ((Hierarchy)global::Logging.Current.Logger.Repository).Root;

        public string[] Messages(string prefix) =>
            _appender.GetEvents().Select(e => e.RenderedMessage).Where(m => m.StartsWith(prefix, StringComparison.Ordinal)).ToArray();

        public void Clear() => _appender.Clear();

        public void Dispose() => Root.RemoveAppender(_appender);
    }
}
