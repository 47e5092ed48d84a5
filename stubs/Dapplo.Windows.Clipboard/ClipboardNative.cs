// Stand-in for the Windows clipboard (Dapplo.Windows.Clipboard, not served for this machine): each
// format is written to a file named after it in the folder "clipboard" under the temp path, where
// any process can read what was copied; a lock file there stands for the clipboard being open.
namespace Dapplo.Windows.Clipboard;

public static class ClipboardNative
{
    public static string Folder => Path.Combine(Path.GetTempPath(), "clipboard");

    /// <summary>Opens the clipboard; the token holds it until disposed.</summary>
    public static ClipboardAccessToken Access() => new();
}

public sealed class ClipboardAccessToken : IDisposable
{
    readonly FileStream? lockFile;

    internal ClipboardAccessToken()
    {
        Directory.CreateDirectory(ClipboardNative.Folder);
        try
        {
            lockFile = new FileStream(Path.Combine(ClipboardNative.Folder, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            lockFile = null;
        }
    }

    public void ThrowWhenNoAccess()
    {
        if (lockFile == null) throw new InvalidOperationException("The clipboard is held by another process.");
    }

    public void SetAsBytes(byte[] bytes, string format) => File.WriteAllBytes(Path.Combine(ClipboardNative.Folder, format), bytes);

    public void SetAsUnicodeString(string text) => File.WriteAllText(Path.Combine(ClipboardNative.Folder, "CF_UNICODETEXT"), text);

    public void Dispose() => lockFile?.Dispose();
}
