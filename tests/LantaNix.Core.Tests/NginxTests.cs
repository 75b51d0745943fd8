/*
 * The first test reads an nginx configuration tree together with its includes and rewrites it for
 * a new prefix. It checks the quoting, the absolute paths, outside paths left untouched but listed
 * as reads, private directories, and the IOException refusals. The second test checks when
 * RtmpService reports RequiresRestart, depending on its working and state directories.
 */
using LantaNix.Core.Services;

namespace LantaNix.Core.Tests;

public class NginxTests
{
    /// <summary>
    /// Backslashes become forward slashes so the target path matches the rewritten form on any
    /// platform.
    /// </summary>
    private static string Slashed(string path) => path.Replace('\\', '/');

    [Fact]
    public void Settings_are_read_with_their_includes_and_rewritten_for_a_new_prefix()
    {
        using var dir = new TempDir();
        var source = Path.Combine(dir.Path, "old");
        var target = Path.Combine(dir.Path, "new");
        Directory.CreateDirectory(Path.Combine(source, "conf", "apps"));
        File.WriteAllText(Path.Combine(source, "conf", "nginx.conf"), """
            pid logs/nginx.pid;
            events {}
            rtmp { server { listen 1935; include apps/*.conf; } }
            http { include mime.types; server { listen 8080; ssl_certificate /etc/ssl/outside.pem; location / { root html; } } }
            """);
        File.WriteAllText(Path.Combine(source, "conf", "mime.types"), "types { text/html html; }");
        File.WriteAllText(Path.Combine(source, "conf", "apps", "live.conf"), "application live { live on; hls on; hls_path html/live; }");

        // The result is keyed by path relative to the source root, with the wildcard include and
        // mime.types both followed.
        var config = NginxConfigurationReader.Load(source, new NginxMigrationSnapshot(), CancellationToken.None);
        var result = NginxMigrationConfig.Rewrite(config, source, target);

        Assert.Equal(["conf/apps/live.conf", "conf/mime.types", "conf/nginx.conf"], config.Keys.Order(StringComparer.Ordinal));
        var main = result.Files["conf/nginx.conf"];
        // A relative pid path gets quoted but stays relative.
        Assert.Contains("pid \"logs/nginx.pid\"", main);
        // The wildcard include is expanded to the matching file's absolute path under the target.
        Assert.Contains($"include \"{Slashed(target)}/conf/apps/live.conf\"", main);
        Assert.Contains($"root \"{Slashed(target)}/html\"", main);
        // An absolute path outside the tree is left as written, unquoted, and is listed at 644 as
        // a file read.
        Assert.Contains("ssl_certificate /etc/ssl/outside.pem", main);
        Assert.Contains($"hls_path \"{Slashed(target)}/html/live\"", result.Files["conf/apps/live.conf"]);
        // The hls_path directory is recorded relative to the prefix as a private directory.
        Assert.Contains("html/live", result.PrivateDirectories);
        Assert.Contains(result.Reads, read => read.Path == "/etc/ssl/outside.pem" && !read.IsDirectory);

        File.WriteAllText(Path.Combine(source, "conf", "apps", "live.conf"), "application live { record_path /var/outside; }");
        var escaping = NginxConfigurationReader.Load(source, new NginxMigrationSnapshot(), CancellationToken.None);
        // A record_path that points outside the source tree makes Rewrite throw.
        Assert.Throws<IOException>(() => NginxMigrationConfig.Rewrite(escaping, source, target));
        // A target inside the source tree is refused.
        Assert.Throws<IOException>(() => NginxMigrationConfig.Rewrite(config, source, Path.Combine(source, "copy")));
        File.WriteAllText(Path.Combine(source, "conf", "nginx.conf"), "include ../../elsewhere.conf;");
        // An include that climbs out of the tree is refused while loading, before any rewrite.
        Assert.Throws<IOException>(() => NginxConfigurationReader.Load(source, new NginxMigrationSnapshot(), CancellationToken.None));
    }

    [Fact]
    public void Rtmp_asks_for_a_restart_when_its_runtime_state_is_stale_or_unreadable()
    {
        using var dir = new TempDir();
        using var logger = new LoggerService(new EventBus(), dir.File("logs"));
        RtmpService Create(string workingDirectory, string stateDirectory) =>
            new("/usr/sbin/nginx", null!, null!, logger, workingDirectory, false, stateDirectory);

        // A plain nginx folder directly under the state directory needs no restart.
        Assert.False(Create(dir.File("nginx"), dir.Path).RequiresRestart);
        // A working directory under nginx-migrations/<32-character name>/nginx counts as stale and
        // reports the status "restart-required".
        var stale = Create(Path.Combine(dir.Path, "nginx-migrations", new string('a', 32), "nginx"), dir.Path);
        Assert.True(stale.RequiresRestart);
        Assert.Equal("restart-required", stale.Status);

        var linked = dir.File("linked");
        Directory.CreateSymbolicLink(linked, dir.Path);
        // The same layout reached through a symbolic link to the state directory asks for a
        // restart.
        Assert.True(Create(Path.Combine(linked, "nginx"), linked).RequiresRestart);

        File.WriteAllText(dir.File("nginx-runtime-selection.json"), "{ not json");
        // An unparseable nginx-runtime-selection.json turns the layout that passed at 662 into a
        // restart.
        Assert.True(Create(dir.File("nginx"), dir.Path).RequiresRestart);
    }
}
