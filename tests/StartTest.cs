using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Mankala;
using Xunit;

// The built Mankala.exe, run alone under Mono as a player starts it, with a scratch home.
public class StartTest
{
    readonly string home = Path.Combine(Path.GetTempPath(), "mankala-" + Guid.NewGuid().ToString("N"));

    Process Start()
    {
        var start = new ProcessStartInfo("mono", Path.Combine(home, "Mankala.exe")) {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.EnvironmentVariables["HOME"] = home;
        // Without the XDG variables, the game's folders fall back to .config and .local/share
        // under HOME, which the test's paths assume.
        start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
        start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        start.EnvironmentVariables["MANKALA_UPDATE_URL"] = "http://127.0.0.1:1/update/";
        return Process.Start(start);
    }

    static string Line(Process game)
    {
        var line = game.StandardOutput.ReadLineAsync();
        // Wait returns false after 30 seconds, so a silent game fails the test instead of hanging
        // it.
        Assert.True(line.Wait(30000), "the game printed nothing");
        return line.Result;
    }

    [Fact]
    public void TheGameUnpacksShowsThePageAndKeepsWhatThePageSets()
    {
        string bin = Path.Combine(home, ".local/share/Mankala/app-" + Program.Version);
        string old = Path.Combine(home, ".local/share/Mankala/app-1.0.0");
        string config = Path.Combine(home, ".config/Mankala");
        Directory.CreateDirectory(old);
        Directory.CreateDirectory(config);
        File.Copy(typeof(Program).Assembly.Location, Path.Combine(home, "Mankala.exe"));
        File.WriteAllText(Path.Combine(config, "settings.dat"), "name\tT2xlbmE=\nbroken\t!!\n");
        File.WriteAllText(Path.Combine(config, "device.id"), "edited");

        var game = Start();
        // The script line comes first because GameForm awaits the added script before it
        // navigates.
        string script = Line(game);
        Assert.Equal("navigate " + new Uri(Path.Combine(bin, "index.html")).AbsoluteUri, Line(game));
        foreach (string f in new[] { "index.html", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" })
            Assert.True(File.Exists(Path.Combine(bin, f)), f);
        Assert.False(Directory.Exists(old));
        // The id must be 32 lowercase hex characters even though device.id held other text, and
        // the broken settings line must not reach window.saved.
        var id = Regex.Match(script, "^script window.saved=\\{\"name\":\"Olena\"\\};window.deviceId=\"([a-f0-9]{32})\";$").Groups[1].Value;
        Assert.NotEqual("", id);

        game.StandardInput.WriteLine("set\tlang\ttr");
        string dat = Path.Combine(config, "settings.dat");
        // Polls for about five seconds until the setting is on disk, since Kill gives the game no
        // FormClosing flush.
        for (int i = 0; i < 100 && !File.ReadAllText(dat).Contains("lang\tdHI=\n"); i++) Thread.Sleep(50);
        game.Kill();
        game.WaitForExit();

        game = Start();
        // The second run must show the written setting and the id from the first run.
        Assert.Equal("script window.saved={\"name\":\"Olena\",\"lang\":\"tr\"};window.deviceId=\"" + id + "\";", Line(game));
        game.Kill();
    }
}
