// Stand-in for the maker's logger library WELVAVEX.Common.Logger: the file log goes to Serilog.
using Serilog;
using Serilog.Events;
using WELVAVEX.Common.Logger.Enums;

namespace WELVAVEX.Common.Logger.Enums
{
    public enum LogTo { File, Screen, Both }

    public enum MessageLevel { Error, Warning, Information, Debug }
}

namespace WELVAVEX.Common.Logger
{
    public interface ILogger
    {
        event EventHandler<LoggerEventArgs> ScreenMessages;
        void LogMessage(LogTo logTo, MessageLevel level, string source, string message);
        void LogStatistic(string name, string value);
    }

    public class LoggerEventArgs : EventArgs
    {
        public MessageLevel Level { get; set; }
        public DateTime Time { get; set; }
        public string Message { get; set; }
    }
}

namespace WELVAVEX.Common.Logger.Serilog
{
    public class Serilogger : ILogger
    {
        private readonly global::Serilog.ILogger _file = new LoggerConfiguration().MinimumLevel.Debug()
            .WriteTo.File(Path.Combine(AppContext.BaseDirectory, "Logs", "AIT.log")).CreateLogger();

        public static Serilogger Instance { get; } = new Serilogger();

        public event EventHandler<LoggerEventArgs> ScreenMessages;

        public void LogMessage(LogTo logTo, MessageLevel level, string source, string message)
        {
            if (logTo != LogTo.File)
                ScreenMessages?.Invoke(this, new LoggerEventArgs { Level = level, Time = DateTime.Now, Message = message });
            if (logTo != LogTo.Screen)
                _file.Write(LogEventLevel.Error - (int)level, "{Source}: {Message}", source, message);
        }

        public void LogStatistic(string name, string value) => _file.Information("{Name}: {Value}", name, value);
    }
}
