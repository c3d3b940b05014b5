/*
 * These tests run a real DesktopWindow on Screen's UI thread and talk to it through Page, which
 * stands in for the page's console input and output. They check that a message is answered under
 * its own id, that an outgoing link shows a refusal in the bottom status label, and that the top
 * device notice appears once the host starts and hides after the tray menu stops it.
 */
namespace Evnobex.Desktop.Tests;

public class BridgeTests
{
    [Fact]
    public void PageMessagesAreAnsweredUnderTheirIdAndLinksOutAreRefused()
    {
        // Pointing XDG_DATA_HOME at an empty folder leaves the window with no saved session, so
        // restore answers {}.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Portal.NewProfile());
        using var page = new Page();
        string id = Guid.NewGuid().ToString();
        // Reply takes the first output line that carries an id, so the test expects this message,
        // whose id is not a GUID, to produce no such line.
        page.Send("{\"id\":\"not-a-guid\",\"method\":\"restore\",\"payload\":{}}");
        page.Send("{\"id\":\"" + id + "\",\"method\":\"restore\",\"payload\":{}}");
        var reply = page.Reply();
        Assert.Equal(id, reply?["id"]?.GetValue<string>());
        Assert.Equal("{}", reply?["result"]?.ToJsonString());

        page.Send("navigate https://example.com/");
        var status = page.Window.Controls.OfType<Label>().Single(label => label.Dock == DockStyle.Bottom);
        // The label changes on the UI thread, so the test polls it there, up to 100 times 100 ms.
        for (int i = 0; i < 100 && !Screen.On(() => status.Visible); i++) Thread.Sleep(100);
        Assert.Equal("لینک بیرونی در این نمونه باز نمی‌شود؛ از نسخهٔ وب استفاده کن.", Screen.On(() => status.Text));
    }

    [Fact]
    public async Task DeviceNoticeFollowsTheHostAndTheTrayMenuStopsIt()
    {
        string data = Portal.NewProfile();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        // The window keeps its account under <data>/Evnobex/DesktopAccount, so signing in there is
        // what lets device/register succeed.
        await Portal.SignIn(Path.Combine(data, "Evnobex", "DesktopAccount"), "window " + Guid.NewGuid());
        using var page = new Page();
        Assert.NotNull(page.Call("device/register")?["result"]);
        Assert.NotNull(page.Call("device/start")?["result"]);
        var notice = page.Window.Controls.OfType<Label>().Single(label => label.Dock == DockStyle.Top);
        for (int i = 0; i < 50 && !Screen.On(() => notice.Visible); i++) Thread.Sleep(100);
        Assert.Equal("دسترسی دستگاه فعال است · توقف فوری: Ctrl+Alt+Esc", Screen.On(() => notice.Visible ? notice.Text : ""));
        var tray = (NotifyIcon)typeof(DesktopWindow).GetField("tray", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(page.Window)!;
        // The tray menu is read from the private tray field by reflection, and the test expects
        // the item at index 1 to stop device access.
        Screen.On(() => { tray.ContextMenuStrip.Items[1].PerformClick(); return 0; });
        for (int i = 0; i < 50 && Screen.On(() => notice.Visible); i++) Thread.Sleep(100);
        Assert.False(Screen.On(() => notice.Visible));
    }
}
