/*
 * Runs Services.Encodings.EnsureRegistered when the application object is constructed, before any
 * window exists.
 */
using System.Windows;

namespace CopyMoveTool;

public partial class App : Application
{
    public App()
    {
        Services.Encodings.EnsureRegistered();
    }
}
