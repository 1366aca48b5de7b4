using Common.Helpers;
using Common.Shared;
using Xunit;

namespace GalroLin.Tests
{
    /// <summary>Progress reporting: processes write the loading state that the overlay reads, and a change of mode starts it afresh.</summary>
    public class LoadingTests
    {
        [Fact]
        public void SwitchingModeClearsTheLoadingDataOnlyWhenTheModeChanges()
        {
            LoadingHelpers.SwitchMode(SharedEnums.LoadingMode.Detail);
            LoadingHelpers.UpdateTitle("Import Applications");
            LoadingHelpers.UpdateStep("3/10");
            LoadingHelpers.UpdatePercentage(0.3);
            LoadingHelpers.UpdateEstimatedTime(2, 10);

            LoadingHelpers.SwitchMode(SharedEnums.LoadingMode.Detail);
            Assert.Equal("Import Applications", SharedObjects.LoadingTitle);
            Assert.Equal(2, SharedObjects.EstimatedTime.CurrentIndex);

            LoadingHelpers.SwitchMode(SharedEnums.LoadingMode.Information);
            Assert.Equal(SharedEnums.LoadingMode.Information, SharedObjects.LoadingMode);
            Assert.Equal(string.Empty, SharedObjects.LoadingTitle);
            Assert.Equal(string.Empty, SharedObjects.LoadingStep);
            Assert.Equal(0, SharedObjects.LoadingPercentage);
            Assert.Null(SharedObjects.EstimatedTime);
        }
    }
}
