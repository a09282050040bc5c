using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Forms share one display and the environment variables below, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Creates the Manager form as Main does, beside the stand-ins of stubs/, and answers its modal
/// dialogs as a user would.
/// </summary>
static class Ui
{
    public static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string Stubs = FindStubs();
    public static string Data, DockerHome;

    static string FindStubs()
    {
        string folder = Output;
        while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
        return Path.Combine(folder, "stubs");
    }

    static Ui()
    {
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Assert.Equal(0, Exec(Path.Combine(Stubs, "payload"), "\"" + Output + "\""));
    }

    public static int Exec(string file, string arguments)
    {
        using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
        {
            Assert.True(process.WaitForExit(60000), file + " did not end");
            return process.ExitCode;
        }
    }

    public static string Fresh()
    {
        string folder = Path.Combine(Path.GetTempPath(), "renrarex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>A new Manager, shown, over a fresh installation folder and a fresh stand-in state.</summary>
    public static Form Manager(params string[] args)
    {
        Data = Fresh(); DockerHome = Fresh();
        Environment.SetEnvironmentVariable("RENRAREX_INSTALL_DATA", Data);
        Environment.SetEnvironmentVariable("DOCKER_STUB_HOME", DockerHome);
        return Reopen(args);
    }

    /// <summary>A new Manager over the current installation folder, as a later start would open it.</summary>
    public static Form Reopen(params string[] args)
    {
        var form = (Form)Activator.CreateInstance(typeof(DockerPreparation).Assembly.GetType("Manager"), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { args }, null);
        form.Show();
        Application.DoEvents();
        return form;
    }

    public static T Get<T>(object target, string name)
    {
        return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
    }

    public static object Call(object target, string name, params object[] args)
    {
        try { return target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(target, args); }
        catch (TargetInvocationException error) { throw error.InnerException; }
    }

    public static IEnumerable<Control> All(Control parent)
    {
        foreach (Control child in parent.Controls) { yield return child; foreach (Control inner in All(child)) yield return inner; }
    }

    /// <summary>What a dialog says: its title, its controls' texts and the strings it holds.</summary>
    public static string Text(Form dialog)
    {
        var parts = new List<string> { dialog.Text };
        parts.AddRange(All(dialog).Select(c => c.Text));
        for (Type type = dialog.GetType(); type != typeof(Form); type = type.BaseType)
            parts.AddRange(type.GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly).Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(dialog)));
        return string.Join("\n", parts);
    }

    /// <summary>Clicks the dialog's button that reads text (Mono's buttons may carry an access key).</summary>
    public static Action<Form> Press(string text)
    {
        return dialog => All(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == text).PerformClick();
    }

    /// <summary>Types a file's path into a file dialog (its file-name ComboBox) and confirms it.</summary>
    public static Action<Form> Choose(string path)
    {
        return dialog =>
        {
            All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            All(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == "Save" || b.Text.Replace("&", "") == "Open").PerformClick();
        };
    }

    /// <summary>
    /// Clicks the form's button field, answers each dialog in turn with the given steps, then waits
    /// until the work has ended. Returns the text of each dialog answered. A dialog that never
    /// comes, one that nobody expected, or work that never ends fails the test.
    /// </summary>
    public static List<string> Click(Form form, string button, params Action<Form>[] steps)
    {
        var seen = new List<string>(); var queue = new Queue<Action<Form>>(steps); string failure = null; bool pending = false;
        var timer = new System.Windows.Forms.Timer { Interval = 150 };
        timer.Tick += delegate
        {
            Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != form && f.Visible && f.DialogResult == DialogResult.None);
            if (dialog == null || pending) return;
            seen.Add(Text(dialog));
            if (queue.Count == 0 || failure != null) { failure = failure ?? "unexpected dialog: " + Text(dialog); dialog.Close(); return; }
            Action<Form> step = queue.Dequeue();
            // Posted, so a dialog that this click opens is answered by the next ticks.
            pending = true;
            dialog.BeginInvoke((Action)delegate
            {
                pending = false;
                try { step(dialog); } catch (Exception error) { failure = "cannot answer " + Text(dialog) + ": " + error.Message; dialog.Close(); }
            });
        };
        timer.Start();
        try
        {
            Get<Button>(form, button).PerformClick();
            Wait(() => (queue.Count == 0 || failure != null) && !pending && !Get<bool>(form, "busy"), "a dialog never came or the work never ended");
        }
        finally { timer.Stop(); timer.Dispose(); }
        Assert.True(failure == null, failure);
        return seen;
    }

    public static void Wait(Func<bool> done, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed.TotalSeconds < 60, "timed out, " + what);
            Application.DoEvents(); Thread.Sleep(10);
        }
        Application.DoEvents();
    }

    public static void Set(Form form, string field, string text) { Get<Control>(form, field).Text = text; }
}
