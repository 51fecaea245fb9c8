using System.Text;

namespace CopyMoveTool.Services;

/// <summary>Encodages additionnels requis par le programme (ex : le code page 850 utilisé par robocopy).</summary>
public static class Encodings
{
    /// <summary>
    /// Not synchronized: this relies on being called once from the start-up thread.
    /// </summary>
    private static bool _registered;

    /// <summary>
    /// Enregistre les code pages supplémentaires fournies par <see cref="CodePagesEncodingProvider"/>.
    /// À appeler une fois au démarrage, avant tout appel à <see cref="Encoding.GetEncoding(int)"/>.
    /// </summary>
    public static void EnsureRegistered()
    {
        if (_registered) return;

        // Without this provider, Encoding.GetEncoding(850) throws on .NET, so RobocopyRunner
        // depends on this running first.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        _registered = true;
    }
}
