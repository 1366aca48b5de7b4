using System;
using System.IO;
using System.Threading;
using Common.Helpers;
using Xunit;

namespace GalroLin.Tests
{
    /// <summary>
    /// The launcher (Theme.App.OpenMainApp) hands over to the main executable beside it through
    /// WindowHelpers.SwitchApp: it starts the file when no such app is running, and refuses a file
    /// that isn't there.
    /// </summary>
    [Collection("Common")]
    public class LauncherTests
    {
        [Fact]
        public void StartsTheAppBesideTheLauncherAndRefusesAMissingOne()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string marker = Path.Combine(folder, "started");
            string app = Path.Combine(folder, "main-app");
            File.WriteAllText(app, $"#!/bin/sh\ntouch '{marker}'\n");
            File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            Assert.False(WindowHelpers.SwitchApp("galrolin-test-app", Path.Combine(folder, "missing-app"), true));
            Assert.True(WindowHelpers.SwitchApp("galrolin-test-app", app, true));

            for (int i = 0; i < 50 && !File.Exists(marker); i++) Thread.Sleep(100);
            Assert.True(File.Exists(marker));
            Directory.Delete(folder, true);
        }
    }
}
