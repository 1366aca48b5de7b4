using System;
using System.IO;
using Common;
using Common.Shared;
using Xunit;

namespace GalroLin.Tests
{
    /// <summary>
    /// Points the app-data folder at a fresh temporary folder (an absolute AppDataFolder replaces
    /// the profile folder) and starts the logs there, as App.InitializeApplication does.
    /// </summary>
    public class CommonFixture
    {
        public CommonFixture()
        {
            SharedObjects.Initialize();
            SharedObjects.AppDataFolder = Path.Combine(Path.GetTempPath(), "GalroLin.Tests", Guid.NewGuid().ToString("N"));
            SharedObjects.ApiUrlPath = "api/sims_apis/v2/sims_app";
            Log.Initialize();
        }
    }

    [CollectionDefinition("Common", DisableParallelization = true)]
    public class CommonCollection : ICollectionFixture<CommonFixture>
    {
    }
}
