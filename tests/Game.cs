using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Mankala;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One GameForm for the in-process tests, run as Program.Run runs it, with a scratch home, the
// stand-in's standard input and output hooked up, and each message box read and answered.
static class Game
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "mankala-" + Guid.NewGuid().ToString("N"));
    public static readonly int Port = FreePort();
    public static readonly BlockingCollection<string> Input = new BlockingCollection<string>();
    static readonly StringWriter output = new StringWriter();
    static readonly List<string> boxes = new List<string>();
    public static DialogResult Answer;
    public static GameForm Form;

    // Called by each test class's constructor: the first call opens the window.
    public static void Start()
    {
        lock (Input) if (Form == null) Open();
    }

    static void Open()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        Environment.SetEnvironmentVariable("MANKALA_UPDATE_URL", "http://127.0.0.1:" + Port + "/update/");
        Console.SetIn(new Queue());
        Console.SetOut(output);
        var shown = new ManualResetEventSlim();
        var seen = new HashSet<Form>();
        var text = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic)
                                     .GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
        var ui = new Thread(() =>
        {
            var form = new GameForm();
            form.Shown += delegate { Form = form; shown.Set(); };
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.GetType().Name == "MessageBoxForm").ToList())
                    if (seen.Add(box))
                    {
                        lock (boxes) boxes.Add((string)text.GetValue(box));
                        box.DialogResult = Answer;
                    }
            };
            timer.Start();
            Application.Run(form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.IsBackground = true;
        ui.Start();
        shown.Wait();
        WaitForCheck(); // the quiet check the window starts when shown
        Ui(() => Settings.Set("lang", "en"));
    }

    public static void Ui(Action a) { Form.Invoke(a); }

    public static string Output() { lock (Console.Out) return output.ToString(); }

    public static void Until(Func<bool> done)
    {
        for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
        Assert.True(done());
    }

    static void WaitForCheck()
    {
        var checking = typeof(Updater).GetField("checking", BindingFlags.NonPublic | BindingFlags.Static);
        Until(() => !(bool)checking.GetValue(null));
    }

    // A manual check, as the page's "update" asks for; returns the texts of the message boxes it showed.
    public static List<string> Check(DialogResult answer)
    {
        Answer = answer;
        lock (boxes) boxes.Clear();
        Ui(() => Updater.Check(Form, true));
        WaitForCheck();
        lock (boxes) return boxes.ToList();
    }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Standard input for the stand-in: the lines a test adds, as the page would post them.
    class Queue : TextReader
    {
        public override string ReadLine() { return Input.Take(); }
    }
}
