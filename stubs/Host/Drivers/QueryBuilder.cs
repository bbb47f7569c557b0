// Stand-in for the host's periodic query builder (MCSPlatformCommon.Communicators): queries registered with what to
// do with each reply, sent together as one compound query, or run against a simulator.
namespace MCSPlatformCommon.Communicators
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public interface IScpiQueryBuilder
    {
        void RegisterQuery(string query, Action<string> onReply, Action onSimulate);

        void ExecuteQuery(IScpiCommunicator communicator);

        void ExecuteSimulator();
    }

    public sealed class ScpiQueryBuilder : IScpiQueryBuilder
    {
        private readonly List<(string Query, Action<string> OnReply, Action OnSimulate)> queries = new List<(string Query, Action<string> OnReply, Action OnSimulate)>();

        public void RegisterQuery(string query, Action<string> onReply, Action onSimulate) => this.queries.Add((query, onReply, onSimulate));

        /// <summary>Sends the queries as one compound query and hands each part of the reply to its query.</summary>
        public void ExecuteQuery(IScpiCommunicator communicator)
        {
            if (this.queries.Count == 0)
            {
                return;
            }

            string[] replies = communicator.Query(string.Join(";:", this.queries.Select(q => q.Query.TrimStart(':')))).Split(';');
            for (int i = 0; i < this.queries.Count && i < replies.Length; i++)
            {
                this.queries[i].OnReply(replies[i]);
            }
        }

        public void ExecuteSimulator()
        {
            foreach (var query in this.queries)
            {
                query.OnSimulate?.Invoke();
            }
        }
    }
}
