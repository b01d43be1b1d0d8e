// Stand-in for the shell's shortcut object (src/ElriVan/Setup/Native/ShellLink.cs, a COM object that
// Linux doesn't have), compiled in the test build in its place: a shortcut is a text file at its path
// holding the target, arguments, working folder, description and icon, a line each.
namespace ElriVan.Setup.Native;

static class ShellLink
{
    public static void Create(string path, string target, string? arguments, string workingDirectory,
        string description, string iconPath, bool createFolder)
    {
        if (createFolder)
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        File.WriteAllLines(path, [target, arguments ?? "", workingDirectory, description, iconPath]);
    }

    public static void Delete(string path)
    {
        if (File.Exists(path))
            File.Delete(path);
    }
}
