using System;
using System.Linq;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;
using Example;
using ViperExceptions;
using Xunit;
using static DataIO.Viper.DriverInterface.Driver.DriverOperationType;

namespace Tests
{
    public class OperationQueueTests
    {
        /// <summary>
        /// Job 0 queues program and verify, and job 1 queues verify only. With no regions only the
        /// ID check is left, so Assert.All below checks nothing in that case.
        /// </summary>
        [Theory]
        [InlineData(0, new[] { 0 }, new[] { OperationPreRegion, RegionProgram, RegionVerify })]
        [InlineData(1, new[] { 0 }, new[] { OperationPreRegion, RegionVerify })]
        [InlineData(0, new int[0], new[] { OperationPreRegion })]
        public void ModifyJobQueuesTheIdCheckThenTheRegionStepsOfItsJobProcess(int jobProcess, int[] regions,
            DriverOperationType[] expected)
        {
            var algo = Host.Load(false, new VhdlMB3_V03Api(null), jobProcess);

            var queue = algo.ConstructOperationQueue(ExecutionFlowType.ModifyDevice, regions);

            Assert.Equal(expected, queue.Select(o => o.OperationType));
            Assert.Equal("ID Check", queue.Peek().Operation.Name);
            Assert.All(queue.Skip(1), o => Assert.Equal(new[] { 0 }, o.Regions));
        }

        [Fact]
        public void ReadJobQueuesTheIdCheckThenTheReadAndNeedsARegion()
        {
            var algo = Host.Load(false, new VhdlMB3_V03Api(null), 0);

            var queue = algo.ConstructOperationQueue(ExecutionFlowType.ReadDevice, new[] { 0 });

            Assert.Equal(new[] { OperationPreRegion, RegionRead }, queue.Select(o => o.OperationType));
            Assert.Equal("ID Check", queue.Peek().Operation.Name);
            Assert.Equal(new[] { 0 }, queue.Last().Regions);
            // Unlike a modify job, a read job with no region throws instead of queueing only the
            // ID check.
            var e = Assert.Throws<ViperException>(() =>
                algo.ConstructOperationQueue(ExecutionFlowType.ReadDevice, Array.Empty<int>()));
            Assert.Equal(ErrorCodes.FpgaExecutionError, e.ErrorCode);
        }
    }
}
