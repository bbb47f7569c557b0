// Stand-in for the host's execution events and waiter (PrisaDex.MCSPlatform.Events, PrisaDex.MLInfrastructure.*).
namespace PrisaDex.MCSPlatform.Events
{
    using Prism.Events;

    public enum ExecState
    {
        Stop,
        Run,
        Pause,
    }

    public class ExecStateChangedEventArgs
    {
        public ExecStateChangedEventArgs(ExecState execState) => this.ExecState = execState;

        public ExecState ExecState { get; }
    }

    /// <summary>A payload published inside this program.</summary>
    public class LocalPayload<T>
    {
        public LocalPayload(T payload) => this.Payload = payload;

        public T Payload { get; }
    }

    /// <summary>Published when a sequence starts, pauses or stops.</summary>
    public class ExecutionStateChangedEvent : PubSubEvent<LocalPayload<ExecStateChangedEventArgs>>
    {
    }
}

namespace PrisaDex.MLInfrastructure.Interfaces
{
    using System.Threading;

    public interface IWaiter
    {
        void WaitUntilWaitTimeElapsed(double waitTimeInSeconds, CancellationToken cancellationToken);
    }
}

namespace PrisaDex.MLInfrastructure.Exceptions
{
    using System;

    public class OperationFailedException : Exception
    {
        public OperationFailedException(string message)
            : base(message)
        {
        }
    }
}
