using GarsaLor;
using Xunit;

namespace AlredexTools.Tests
{
    public class AgentTests
    {
        [Fact]
        public void ApiGatewayRegressionChecksAllPass()
        {
            var report = new AgentEvaluationReport();
            AgentApiGatewayRegressionTests.Append(report);
            Assert.True(report.Total > 10);
            Assert.True(report.Failures.Count == 0, string.Join("\n", report.Failures));
        }
    }
}
