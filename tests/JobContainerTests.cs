/*
 * Checks that JobContainer compares by value. Two containers built separately for the same job id
 * and state id are equal and hash alike. A different job id or state id makes them unequal. A
 * container without a state equals only another container without one.
 */
using Autodesk.Map.IM.Data.Jobs3;
using Xunit;

namespace Autodesk.Map.IM.RibbonItems.Tests
{
    public class JobContainerTests
    {
        [Fact]
        public void SameJobInTheSameStateIsEqualAcrossContainersAndHashesAlike()
        {
            Assert.Equal(Listed(7, 1), Listed(7, 1));
            Assert.Equal(Listed(7, 1).GetHashCode(), Listed(7, 1).GetHashCode());
            Assert.NotEqual(Listed(7, 1), Listed(7, 2));
            Assert.NotEqual(Listed(7, 1), Listed(8, 1));
        }

        [Fact]
        public void ContainerWithoutStateNeverEqualsOneWithAState()
        {
            Assert.False(Listed(7, null).Equals(Listed(7, 1)));
            Assert.False(Listed(7, 1).Equals(Listed(7, null)));
            Assert.Equal(Listed(7, null), Listed(7, null));
        }

        /// <summary>
        /// A container built anew, as the job list builds it on each refresh.
        /// </summary>
        private static JobContainer Listed(long jobId, long? stateId)
        {
            // A null state id leaves both the job and the container without a state, and otherwise
            // they share one JobState instance.
            var state = stateId == null ? null : new JobState(stateId.Value, "Open", false, false);
            return new JobContainer(new Job(jobId, "Main street", state, true, true), state);
        }
    }
}
