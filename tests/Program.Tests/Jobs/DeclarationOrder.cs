using System.Collections.Generic;
using System.Linq;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Program.Tests.Jobs
{
    /// <summary>
    /// Runs a class's tests in the order they are written: the job tests share one game, and each
    /// job goes on from where the one above it left the player.
    /// </summary>
    public class DeclarationOrder : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase =>
            testCases.OrderBy(t => ((IReflectionMethodInfo)t.TestMethod.Method).MethodInfo.MetadataToken);
    }
}
