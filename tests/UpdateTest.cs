using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Mankala;
using Xunit;

// Updater.Check through the real GameForm against the stand-in update server in stubs/.
public class UpdateTest
{
    readonly string updateDir = Path.Combine(Program.Root, "update");

    public UpdateTest()
    {
        Game.Start();
        // Clears any update folder a previous test left, so the folder checks below see only this
        // test's work.
        if (Directory.Exists(updateDir)) Directory.Delete(updateDir, true);
    }

    // Serves the built exe as the given version; the returned process is the server.
    static Process Serve(string version, out string dir)
    {
        string repo = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(repo, "stubs"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'));
        var server = Process.Start(new ProcessStartInfo("bash") {
            Arguments = string.Join(" ", Path.Combine(repo, "stubs/update-server/serve"), typeof(Program).Assembly.Location, version, Game.Port),
            UseShellExecute = false, RedirectStandardOutput = true });
        // The first output line names the served folder; latest.json and Mankala.exe are edited
        // there under update/.
        dir = server.StandardOutput.ReadLine().Substring("serving ".Length) + "/update/";
        server.StandardOutput.ReadLine(); // "Serving HTTP on ...": it listens
        return server;
    }

    /// <summary>
    /// Waiting for exit frees Game.Port before the next test serves on it.
    /// </summary>
    static void Stop(Process server) { server.Kill(); server.WaitForExit(); }

    [Fact]
    public void TheSameVersionIsUpToDateAndNoServerIsSaid()
    {
        // Before any server listens on Game.Port, the check must report it unreachable.
        Assert.Contains("Could not reach the update server", Assert.Single(Game.Check(DialogResult.OK)));
        string dir;
        var server = Serve("1.0.1", out dir);
        try { Assert.Equal("You have the latest version of Mancala (1.0.1).", Assert.Single(Game.Check(DialogResult.OK))); }
        finally { Stop(server); }
    }

    [Fact]
    public void AWrongSignatureIsRefusedAndADeclinedOfferDownloadsNothing()
    {
        string dir;
        var server = Serve("1.0.2", out dir);
        try
        {
            // Answering No must end the check after the offer, with a single box.
            Assert.Equal("A new version of Mancala is out: 1.0.2. Update now?", Assert.Single(Game.Check(DialogResult.No)));
            // Changing the version in latest.json without re-signing it must make the next check
            // refuse the offer.
            File.WriteAllText(dir + "latest.json", File.ReadAllText(dir + "latest.json").Replace("1.0.2", "1.0.3"));
            Assert.Contains("failed the signature check", Assert.Single(Game.Check(DialogResult.Yes)));
            // Neither the declined offer nor the refused one may create the update folder.
            Assert.False(Directory.Exists(updateDir));
        }
        finally { Stop(server); }
    }

    [Fact]
    public void AnAcceptedFileThatDoesNotMatchIsReportedAsFailed()
    {
        string dir;
        var server = Serve("1.0.2", out dir);
        try
        {
            var exe = File.ReadAllBytes(dir + "Mankala.exe");
            // Flipping one bit keeps the size but changes the content, so the second box reports
            // damage.
            exe[100] ^= 1;
            File.WriteAllBytes(dir + "Mankala.exe", exe);
            var said = Game.Check(DialogResult.Yes);
            Assert.Equal(2, said.Count);
            Assert.Equal("The update failed.\n\nthe downloaded file is damaged", said[1]);

            // An all-zero file one byte longer must be rejected for its size.
            File.WriteAllBytes(dir + "Mankala.exe", new byte[exe.Length + 1]);
            Assert.Equal("The update failed.\n\nfile is larger than expected", Game.Check(DialogResult.Yes)[1]);
        }
        finally { Stop(server); }
    }
}
