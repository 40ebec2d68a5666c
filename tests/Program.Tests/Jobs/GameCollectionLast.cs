using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("Program.Tests.Jobs.GameCollectionLast", "Program.Tests")]

namespace Program.Tests.Jobs
{
    /// <summary>
    /// Runs the "Game" collection after the others: its game keeps the engine's main thread for
    /// the rest of the process.
    /// </summary>
    public class GameCollectionLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(c => c.DisplayName == "Game" ? 1 : 0);
        }
    }
}
