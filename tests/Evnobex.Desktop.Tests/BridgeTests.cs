namespace Evnobex.Desktop.Tests;

public class BridgeTests
{
    [Fact]
    public void PageMessagesAreAnsweredUnderTheirIdAndLinksOutAreRefused()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName);
        using var page = new Page();
        string id = Guid.NewGuid().ToString();
        page.Send("{\"id\":\"not-a-guid\",\"method\":\"restore\",\"payload\":{}}");
        page.Send("{\"id\":\"" + id + "\",\"method\":\"restore\",\"payload\":{}}");
        JsonNode? reply;
        do reply = page.Next(TimeSpan.FromSeconds(20)); while (reply is not null && reply["id"] is null);
        Assert.Equal(id, reply?["id"]?.GetValue<string>());
        Assert.Equal("{}", reply?["result"]?.ToJsonString());

        page.Send("navigate https://example.com/");
        var status = page.Window.Controls.OfType<Label>().Single(label => label.Dock == DockStyle.Bottom);
        for (int i = 0; i < 100 && !page.On(() => status.Visible); i++) Thread.Sleep(100);
        Assert.Equal("لینک بیرونی در این نمونه باز نمی‌شود؛ از نسخهٔ وب استفاده کن.", page.On(() => status.Text));
    }
}
