// Stand-in for SimHub's logging: SimHub can't be had here. The plugin logs as
// Logging.Current.X, SimHub.Logging.Current.X and Current.X (under using SimHub.Logging);
// all three reach one log4net logger that writes to the console.
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

public static class Logging
{
    public static ILog Current { get; } = Create();

    private static ILog Create()
    {
        var repository = LogManager.GetRepository(typeof(Logging).Assembly);
        var layout = new PatternLayout("%date %-5level %message%newline");
        layout.ActivateOptions();
        var console = new ConsoleAppender { Layout = layout };
        console.ActivateOptions();
        BasicConfigurator.Configure(repository, console);
        return LogManager.GetLogger(typeof(Logging).Assembly, "SimHub");
    }
}

namespace SimHub.Logging
{
    public static class Current
    {
        public static void Info(object message) => global::Logging.Current.Info(message);
        public static void Warn(object message) => global::Logging.Current.Warn(message);
        public static void Error(object message) => global::Logging.Current.Error(message);
    }
}
