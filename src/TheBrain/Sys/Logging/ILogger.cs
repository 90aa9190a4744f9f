namespace TheBrain.Sys.Logging
{
    /// <summary>
    /// A named log sink. The optional code is written beside the message so a line can be found
    /// again from the place that logged it.
    /// </summary>
    public interface ILogger
    {
        void Debug(LogMessage message, int code = 0);
        void Info(LogMessage message, int code = 0);
        void Warn(LogMessage message, int code = 0);
        void Error(LogMessage message, int code = 0);
    }
}
