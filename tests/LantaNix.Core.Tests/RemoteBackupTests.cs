/*
 * Starts real FTP and SFTP servers on loopback, points BackupService at them through saved
 * settings, and checks what arrives in a local folder that the servers write into for the test
 * account. Each test writes a server config into a TempDir, starts the server with Serve, and
 * waits until its port accepts connections. It then calls Backup, which builds a store with one
 * module and its .ffc file, runs a backup and returns the first listed backup's name. The FTP test
 * also runs once with the remote backup feature denied by the fake licence.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Configuration;
using LantaNix.Core.Services;

namespace LantaNix.Core.Tests;

/// <summary>
/// Remote backups to Debian's vsftpd and OpenSSH started here on loopback, as root, for the local
/// account that .ci/run makes (README: lantanix-backup, password backup-test).
/// </summary>
public class RemoteBackupTests
{
    /// <summary>
    /// Must name an account that exists on the machine; RemoteFolder asserts that it is in
    /// /etc/passwd.
    /// </summary>
    private const string User = "lantanix-backup";
    private const string Password = "backup-test";

    [Fact]
    public async Task A_backup_is_uploaded_over_FTP_only_where_the_licence_allows_remote_backups()
    {
        using var dir = new TempDir();
        var port = Loopback.FreePort();
        File.WriteAllText(dir.File("vsftpd.conf"), $"""
            listen=YES
            listen_ipv6=NO
            listen_address=127.0.0.1
            listen_port={port}
            background=NO
            anonymous_enable=NO
            local_enable=YES
            write_enable=YES
            seccomp_sandbox=NO
            pam_service_name=vsftpd
            secure_chroot_dir=/var/run/vsftpd/empty

            """);
        // Serve returns only once a TCP connection to the port succeeds, so Backup never runs
        // before the server is listening.
        using var server = await Serve(port, "/usr/sbin/vsftpd", dir.File("vsftpd.conf"));
        var remote = RemoteFolder(dir);

        // RemoteEnabled is set and the host is reachable, yet the denied feature must stop the
        // upload.
        await Backup(dir, "FTP", port, remote, remoteBackupAllowed: false);
        // No snapshot directory may appear in the remote folder.
        Assert.Empty(Directory.GetDirectories(remote));

        // Lower-case "ftp" still uploads, while the SFTP test passes "SFTP" in upper case.
        var snapshot = await Backup(dir, "ftp", port, remote, remoteBackupAllowed: true);
        // Each snapshot is a directory named after the backup, holding every module's .ffc file
        // with its content and the config.json.
        Assert.Equal("-i input", File.ReadAllText(Path.Combine(remote, snapshot, "m1.ffc")));
        Assert.True(File.Exists(Path.Combine(remote, snapshot, "config.json")));
    }

    [Fact]
    public async Task A_backup_is_uploaded_over_SFTP()
    {
        using var dir = new TempDir();
        var port = Loopback.FreePort();
        // sshd refuses to start without this directory.
        Directory.CreateDirectory("/run/sshd");
        // Makes a new host key without a passphrase for this run; waiting for ssh-keygen to exit
        // ensures that the file exists before sshd reads its config.
        using (var keygen = Process.Start("ssh-keygen", ["-q", "-t", "ed25519", "-N", "", "-f", dir.File("host_key")]))
            keygen.WaitForExit();
        // Password login only, only for the backup account and without PAM, with SFTP served by
        // sshd itself through internal-sftp.
        File.WriteAllText(dir.File("sshd_config"), $"""
            Port {port}
            ListenAddress 127.0.0.1
            HostKey {dir.File("host_key")}
            PidFile {dir.File("sshd.pid")}
            UsePAM no
            PasswordAuthentication yes
            KbdInteractiveAuthentication no
            AllowUsers {User}
            Subsystem sftp internal-sftp

            """);
        // -D keeps sshd in the foreground and -e sends its log to standard error, which Serve
        // quotes if the port never opens.
        using var server = await Serve(port, "/usr/sbin/sshd", "-D", "-e", "-f", dir.File("sshd_config"));
        var remote = RemoteFolder(dir);

        var snapshot = await Backup(dir, "SFTP", port, remote, remoteBackupAllowed: true);

        Assert.Equal("-i input", File.ReadAllText(Path.Combine(remote, snapshot, "m1.ffc")));
        Assert.True(File.Exists(Path.Combine(remote, snapshot, "config.json")));
    }

    /// <summary>Runs one backup with remote upload to 127.0.0.1 and returns the snapshot's name.</summary>
    private static async Task<string> Backup(TempDir dir, string remoteType, int port, string remotePath, bool remoteBackupAllowed)
    {
        // The module list, its .ffc file and the settings all live under data, the folder that
        // BackupService is given to back up.
        var store = new JsonConfigurationStore(dir.File("data"));
        store.SaveModules([new ModuleSnapshot { Id = "m1" }]);
        File.WriteAllText(dir.File("data/m1.ffc"), "-i input");
        var settings = store.LoadSettings();
        settings.Backups.RemoteEnabled = true;
        settings.Backups.RemoteType = remoteType;
        settings.Backups.Host = "127.0.0.1";
        settings.Backups.Port = port;
        settings.Backups.User = User;
        settings.Backups.Password = Password;
        settings.Backups.RemotePath = remotePath;
        // The remote settings reach BackupService only through this saved store, since the
        // settings object itself is not passed on.
        store.SaveSettings(settings);
        using var logger = new LoggerService(new EventBus(), dir.File("logs"));
        // The Licence fake alone decides the remote_backup feature, and WebhookService shares the
        // same store.
        var backups = new BackupService(dir.File("data"), store, logger, new WebhookService(store), new Licence(remoteBackupAllowed));

        await backups.PerformBackupAsync();

        return backups.ListBackups()[0].Name;
    }

    /// <summary>A folder the backup account may write to.</summary>
    private static string RemoteFolder(TempDir dir)
    {
        // Fails early with a clear message when the account is absent, instead of a login error
        // from the server.
        Assert.True(File.ReadLines("/etc/passwd").Any(line => line.StartsWith(User + ":")), $"The account {User} is missing: .ci/run makes it.");
        var remote = Directory.CreateDirectory(dir.File("remote")).FullName;
        // Grants read, write and execute to everyone, so a server acting as the backup account can
        // create snapshot folders in a directory owned by the user running the test.
        File.SetUnixFileMode(remote, (UnixFileMode)0b111_111_111);
        return remote;
    }

    /// <summary>Starts a server and waits until it accepts connections on the port; disposing kills it.</summary>
    private static async Task<IDisposable> Serve(int port, string program, params string[] arguments)
    {
        // Standard error is redirected so that the failure message can quote it.
        var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardError = true, UseShellExecute = false })!;
        var server = new Server(process);
        // Up to 50 tries, 100 ms apart (about five seconds), and the first successful connection
        // returns the running server.
        for (var i = 0; i < 50; i++)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, port);
                return server;
            }
            catch (SocketException) when (!process.HasExited)
            {
                // The filter catches the error only while the process is alive; once it has
                // exited, the SocketException leaves Serve at once.
                await Task.Delay(100);
            }
        }
        // After 50 failed tries the server is killed before its standard error is read into the
        // exception.
        server.Dispose();
        throw new InvalidOperationException($"{program} did not start: {process.StandardError.ReadToEnd()}");
    }

    private sealed class Server(Process process) : IDisposable
    {
        public void Dispose()
        {
            // An InvalidOperationException from Kill is ignored, so the wait and the release of
            // the handle still run.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            // Waits at most five seconds for the killed process tree to exit.
            process.WaitForExit(5000);
            process.Dispose();
        }
    }

    /// <summary>The licence as the test sets it: only the remote backup feature is asked about.</summary>
    private sealed class Licence(bool remoteBackupAllowed) : IAuthService
    {
        /// <summary>
        /// IsAuthenticated follows the same flag; the members below return fixed values or throw.
        /// </summary>
        public bool IsAuthenticated => remoteBackupAllowed;
        public LicenseTier Tier => LicenseTier.Free;
        public string MachineId => "";
        public event Action? IsAuthenticatedChanged { add { } remove { } }
        public bool Authenticate(string code) => false;
        public void Deactivate() { }
        public void Reload() { }
        public bool IsModuleTypeAllowed(string moduleType) => false;
        public int GetModuleLimit() => 0;
        /// <summary>
        /// remote_backup is the only feature that can be allowed, and only when the test passes
        /// true.
        /// </summary>
        public bool IsFeatureAllowed(string feature) => feature == "remote_backup" && remoteBackupAllowed;
        public PlayoutAccess GetPlayoutAccess() => throw new NotSupportedException();
    }
}
