using System.Reflection;
using System.Windows.Forms;

namespace CookieCleaner.Tests;

public sealed class WindowTests
{
    [Fact]
    public void WindowScansOnItsOwnAndListsSitesAndCookies()
    {
        using var home = new Profiles()
            .WithChrome((".github.com", "_gh_sess", Profiles.Future), ("example.com", "pref", 0))
            .WithFirefox((".mozilla.org", "sid", 4102444800));
        // Private fields are read by name, so these strings must match MainForm's fields.
        T Field<T>(MainForm form, string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
        string[] sites = [], hosts = [];
        int hostWidth = 0;
        bool oldBannerButtonDisposed = false;
        // A process named chrome stands for a running browser, so the banner shows a Close button.
        File.Copy("/bin/sleep", Path.Combine(home.Home, "chrome"));
        using var chrome = System.Diagnostics.Process.Start(Path.Combine(home.Home, "chrome"), "60")!;
        Exception? failure = null;

        var ui = new Thread(() =>
        {
            // An exception on this thread would not fail the test, so it is kept and asserted
            // after Join.
            try
            {
                ApplicationConfiguration.Initialize();
                var form = new MainForm();
                var poll = new System.Windows.Forms.Timer { Interval = 200 };
                var deadline = DateTime.UtcNow.AddSeconds(30);
                poll.Tick += (_, _) =>
                {
                    var grid = Field<DataGridView>(form, "_grid");
                    // Waits for all three rows or 30 s, then checks whatever has loaded.
                    if (grid.Rows.Count < 3 && DateTime.UtcNow < deadline) return;
                    poll.Stop();
                    sites = Field<ListView>(form, "_domains").Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
                    hosts = grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[3].FormattedValue?.ToString() ?? "").ToArray();
                    hostWidth = grid.Columns[3].Width;
                    var refreshBanner = typeof(MainForm).GetMethod("RefreshBanner", BindingFlags.NonPublic | BindingFlags.Instance)!;
                    // The old button is captured before the refresh so the test can see that the
                    // refresh disposed it.
                    var oldButton = Field<FlowLayoutPanel>(form, "_bannerButtons").Controls[0];
                    refreshBanner.Invoke(form, null);
                    oldBannerButtonDisposed = oldButton.IsDisposed;
                    // Closing the form ends Application.Run, which lets the thread finish.
                    form.Close();
                };
                form.Shown += (_, _) => poll.Start();
                Application.Run(form);
            }
            catch (Exception ex) { failure = ex; }
        });
        // Windows Forms needs a single-threaded apartment with its own message loop.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        var finished = ui.Join(60_000);
        chrome.Kill();
        Assert.True(finished);
        Assert.Null(failure);
        Assert.Equal(["example.com", "github.com", "mozilla.org"], sites.OrderBy(s => s));
        // Column 3 shows the raw host, leading dot included.
        Assert.Equal([".github.com", ".mozilla.org", "example.com"], hosts.OrderBy(s => s));
        Assert.True(hostWidth > 60, "the Host column was autosized to " + hostWidth + " px");
        Assert.True(oldBannerButtonDisposed, "a banner refresh left the old Close button undisposed");
    }
}
