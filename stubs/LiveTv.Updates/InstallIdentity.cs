// Stand-in for the outside LiveTv.Updates library: the anonymous install id, a GUID kept in a file.
namespace LiveTv.Updates;

public static class InstallIdentity
{
    public static string LoadOrCreate(string path)
    {
        try
        {
            if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out var existing))
                return existing.ToString("N");
        }
        catch (IOException)
        {
        }
        var id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, id);
        return id;
    }
}
