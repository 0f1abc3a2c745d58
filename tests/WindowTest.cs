/*
 * Sends page messages and key presses through the shared window and checks how Settings stores,
 * refuses and escapes values.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Mankala;
using Xunit;

public class WindowTest
{
    /// <summary>
    /// Runs before each test; only the first call opens the window.
    /// </summary>
    public WindowTest() { Game.Start(); }

    [Fact]
    public void PageMessagesReachSettingsAndKeysReachThePage()
    {
        // The say message goes first: on Mono, Notify may throw, and the set that follows must
        // still arrive.
        Game.Input.Add("say\tHello");
        Game.Input.Add("set\tlang\ttr");
        Game.Until(() => Settings.Get("lang") == "tr");
        Assert.Equal("Mangala", GameForm.Tx("Манкала", "Mancala", "Mangala"));

        var sink = Game.Form.Controls.OfType<KeySink>().Single();
        Game.Ui(() => typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                                     .Invoke(sink, new object[] { new KeyEventArgs(Keys.Left) }));
        Game.Until(() => Game.Output().Contains("post Left\n"));

        // Restores English so the other tests' expected message texts match.
        Game.Ui(() => Settings.Set("lang", "en"));
    }

    [Fact]
    public void SettingsDropBadWritesEscapeForTheScriptAndStopAt200Keys()
    {
        Game.Ui(() =>
        {
            Settings.Set("bad key", "v");
            Settings.Set(new string('k', 41), "v");
            Settings.Set("none", null);
            Settings.Set("long", new string('v', 200001));
            Settings.Set("q", "\"\\<\n\u2028ї");
        });
        Assert.Null(Settings.Get("bad key") ?? Settings.Get(new string('k', 41)) ?? Settings.Get("none") ?? Settings.Get("long"));
        // The quote, backslash, <, newline and U+2028 must be escaped, while ї stays as it is.
        Assert.Contains("\"q\":\"\\\"\\\\\\u003c\\u000a\\u2028ї\"", Settings.ToJs());

        Game.Ui(() =>
        {
            for (int i = 0; i < 200; i++) Settings.Set("k" + i, "v");
            Settings.Set("q", "again");
        });
        var data = (IDictionary)typeof(Settings).GetField("data", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.Equal(200, data.Count);
        // Keys already held, q and lang among them, use up room, so the last new keys such as k199
        // are dropped at the 200 limit, but q can still be overwritten.
        Assert.Null(Settings.Get("k199"));
        Assert.Equal("again", Settings.Get("q"));
    }
}
