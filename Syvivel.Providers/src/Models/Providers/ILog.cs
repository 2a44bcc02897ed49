/*
 * The log a provider writes to, with Serilog message templates such as {Mode:l}. SerilogLog hands
 * each call on to a Serilog logger.
 */
namespace Syvivel.Models.Providers
{
    public interface ILog
    {
        void Debug(string template, params object[] propertyValues);

        void Information(string template, params object[] propertyValues);

        void Warning(string template, params object[] propertyValues);
    }

    public class SerilogLog(Serilog.ILogger logger) : ILog
    {
        public void Debug(string template, params object[] propertyValues) => logger.Debug(template, propertyValues);

        public void Information(string template, params object[] propertyValues) => logger.Information(template, propertyValues);

        public void Warning(string template, params object[] propertyValues) => logger.Warning(template, propertyValues);
    }
}
