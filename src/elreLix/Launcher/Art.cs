/*
 * Loads the launcher's pictures. The PNGs under Art/ are embedded in Launcher.exe with their file
 * name as the resource name, so the art cannot go missing from the install folder.
 */
namespace elreLix.Launcher;

internal static class Art
{
    // The resource stream is left open: GDI+ reads an image from its stream for the image's whole
    // lifetime, and a stream over the loaded assembly holds no file handle.
    public static Image Load(string name) => Image.FromStream(typeof(Art).Assembly.GetManifestResourceStream(name)
        ?? throw new InvalidOperationException("Launcher is missing its art " + name + "."));
}
