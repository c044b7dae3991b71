/*
 * Stand-in for the Cybetra Guard app, which this repo does not hold: the setup embeds this exe as
 * app.exe and installs it as "Cybetra Guard.exe". It keeps only what the setup relies on. Started
 * plain it shows a small window and holds Local\CybetraGuard.App while open; started with /watch
 * (the widget) it holds Local\CybetraGuard.Watcher and closes itself when
 * Local\CybetraGuard.Watcher.Quit is set.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

static class App
{
    [STAThread]
    static void Main(string[] args)
    {
        bool watch = args.Any(a => a.Equals("/watch", StringComparison.OrdinalIgnoreCase));
        // Only the widget owns the quit event, so a set event never outlives it in the plain app;
        // it exists before the mutex, so the setup finds it once it sees the widget.
        using (var quit = watch ? new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\CybetraGuard.Watcher.Quit") : null)
        {
            bool createdNew;
            using (var single = new Mutex(true, watch ? @"Local\CybetraGuard.Watcher" : @"Local\CybetraGuard.App", out createdNew))
            {
                if (!createdNew) return;   // one instance of each kind
                var form = new Form { Text = "Cybetra Guard", Width = 320, Height = 160, StartPosition = FormStartPosition.CenterScreen };
                form.Controls.Add(new Label { Text = watch ? "Watching flash drives." : "Cybetra Guard (stand-in)", Dock = DockStyle.Fill });
                // Waits from Load on, once the window has a handle to close through.
                if (watch) form.Load += (s, e) =>
                    ThreadPool.RegisterWaitForSingleObject(quit, (o, timedOut) => form.BeginInvoke(new Action(form.Close)), null, -1, true);
                Application.Run(form);
                single.ReleaseMutex();
            }
        }
    }
}
