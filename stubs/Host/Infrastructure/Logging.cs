// Stand-in for the host's logger (PrisaDex.MLInfrastructure.Interfaces, .Enums): keeps the entries in memory.
namespace PrisaDex.MLInfrastructure.Enums
{
    public enum Category
    {
        Debug,
        Info,
        Warn,
        Exception,
    }

    public enum Priority
    {
        None,
        Low,
        Medium,
        High,
    }
}

namespace PrisaDex.MLInfrastructure.Interfaces
{
    using System.Collections.Generic;
    using PrisaDex.MLInfrastructure.Enums;

    public interface ILoggerFacade
    {
        void Log(string message, Category category = Category.Info, Priority priority = Priority.None);
    }
}

namespace PrisaDex.MLInfrastructure.Services
{
    using System.Collections.Generic;
    using PrisaDex.MLInfrastructure.Enums;
    using PrisaDex.MLInfrastructure.Interfaces;

    public sealed class MemoryLogger : ILoggerFacade
    {
        public List<(string Message, Category Category)> Entries { get; } = new List<(string Message, Category Category)>();

        public void Log(string message, Category category = Category.Info, Priority priority = Priority.None)
        {
            lock (this.Entries)
            {
                this.Entries.Add((message, category));
            }
        }
    }
}
