/*
 * Starts logging and culture settings at startup, then hands control to the main application
 * executable in this process's folder and shuts this app down; on an exception it logs and skips
 * the shutdown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Common;
using Common.Extensions;
using Common.Helpers;

namespace Theme;

public partial class App
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        Log.Initialize();
        Log.All("Theme app started");
        Log.All("Redirecting to the main application...");

        Current.ConfigCulture();
        OpenMainApp();
    }

    private void OpenMainApp()
    {
        try
        {
            var currentProcess = Process.GetCurrentProcess();
            // Without a main module or directory the path cannot be built, so it returns quietly
            // without logging or shutting down.
            if (currentProcess.MainModule is null) { return; }
            var appFile = new FileInfo(currentProcess.MainModule.FileName);
            if (appFile.Directory is null) { return; }
            WindowHelpers.SwitchApp("A+ SIMS Application", Path.Combine(appFile.Directory.FullName, "A+ SIMS Application.exe"), true);
            // Reached only if SwitchApp returns without throwing.
            Current.Shutdown();
        }
        catch (Exception e)
        {
            Log.All("Cannot open main application", e);
        }
    }
}
