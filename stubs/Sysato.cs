// Stand-in for the Sysato daemon host: only the types that the daemon calls; no runner.
using Sysato.BackgroundMessage;
using Sysato.BackgroundTimer;

namespace Sysato.BackgroundTimer
{
    public interface ITimerJob
    {
        Task<TimerJobExecuteResult> Execute(TimerJobExecuteContext context, CancellationToken cancellationToken);
        TimeSpan GetFailSleep();
    }

    public class TimerJobExecuteContext
    {
    }

    public class TimerJobExecuteResult(TimeSpan sleep)
    {
        public TimeSpan Sleep { get; } = sleep;

        public static TimerJobExecuteResult Next(TimeSpan sleep)
        {
            return new TimerJobExecuteResult(sleep);
        }
    }
}

namespace Sysato.BackgroundMessage
{
    public interface IMessageHandler<T>
    {
        Task<bool> Handle(HandleContext<T> args, CancellationToken cancellationToken);
    }

    public class HandleContext<T>(T message)
    {
        public T Message { get; } = message;
    }
}

namespace Sysato.Daemon
{
    public interface ISysatoDaemonBuilder
    {
        void AddTimerJob<TJob>() where TJob : class, ITimerJob;
        void AddMessageHandler<THandler, TMessage>() where THandler : class, IMessageHandler<TMessage>;
    }
}
