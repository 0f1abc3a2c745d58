using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Mankala
{
    // The game window: the page in a WebView2, with the keyboard held by a KeySink.
    // No field may be of a WebView2 type: Mono loads the types of GameForm's fields when Main
    // first touches GameForm, before Program installs its resolver.
    class GameForm : Form
    {
        readonly KeySink sink = new KeySink();

        public GameForm()
        {
            Text = Program.Title;
            ClientSize = new Size(900, 600);
            var web = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(web);
            Controls.Add(sink);
            ActiveControl = sink;
            Activated += delegate { sink.Focus(); };
            Load += async delegate
            {
                var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.Root, "WebView2"));
                await web.EnsureCoreWebView2Async(env);
                var core = web.CoreWebView2;
                core.WebMessageReceived += (s, e) => OnMessage(e.TryGetWebMessageAsString());
                sink.KeyDown += (s, e) => core.PostWebMessageAsString(e.KeyCode.ToString());
                await core.AddScriptToExecuteOnDocumentCreatedAsync(
                    "window.saved=" + Settings.ToJs() + ";window.deviceId=\"" + Settings.DeviceId() + "\";");
                core.Navigate(new Uri(Path.Combine(Program.Bin, "index.html")).AbsoluteUri);
            };
            Shown += delegate { Updater.Check(this); };
            FormClosing += delegate { Settings.Flush(); };
        }

        // Messages from the page: set<TAB>KEY<TAB>VALUE, say<TAB>TEXT, say!<TAB>TEXT, update.
        void OnMessage(string message)
        {
            string[] m = message.Split(new[] { '\t' }, 2);
            if (m[0] == "update") Updater.Check(this, true);
            else if (m.Length < 2) return;
            else if (m[0] == "say" || m[0] == "say!")
            {
                // Mono's Windows Forms has no UI Automation notifications.
                try { sink.Notify(m[1], m[0] == "say!"); }
                catch (TypeLoadException) { }
            }
            else if (m[0] == "set")
            {
                string[] kv = m[1].Split(new[] { '\t' }, 2);
                if (kv.Length == 2) Settings.Set(kv[0], kv[1]);
            }
        }

        // The text in the chosen language: the saved one, else the UI culture's, else English.
        public static string Tx(string uk, string en, string tr)
        {
            string lang = Settings.Get("lang") ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return lang == "uk" ? uk : lang == "tr" ? tr : en;
        }

        public void UpdateInfo(string uk, string en, string tr)
        {
            MessageBox.Show(this, Tx(uk, en, tr), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public bool AskUpdate(string version)
        {
            return MessageBox.Show(this, Tx("Вийшла нова версія Манкали: " + version + ". Оновити зараз?",
                                            "A new version of Mancala is out: " + version + ". Update now?",
                                            "Mangala’nın yeni sürümü çıktı: " + version + ". Şimdi güncellensin mi?"),
                                   Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        public void UpdateFailed(string message)
        {
            MessageBox.Show(this, Tx("Не вдалося оновити гру.\n\n", "The update failed.\n\n", "Güncelleme başarısız oldu.\n\n") + message,
                            Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
