/*
 * Starts the Avalonia desktop app with HubApp.App and returns its exit code.
 */
using System;
using Avalonia;

static class Start
{
    [STAThread]
    static int Main(string[] args) =>
        AppBuilder.Configure<HubApp.App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
}
