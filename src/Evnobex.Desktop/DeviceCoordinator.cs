/*
 * Reads the device coordinator origin from web/cloud-runtime.json beside the app, or uses a fixed
 * default, and accepts only a bare https origin.
 */
namespace Evnobex.Desktop;

static class DeviceCoordinator
{
    static Uri Load()
    {
        var file=Path.Combine(AppContext.BaseDirectory,"web","cloud-runtime.json");
        string? value=File.Exists(file)?System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(file))
            ?["deviceCoordinatorOrigin"]?.GetValue<string>():null;
        value??="https://my.portal.example/";
        var origin=new Uri(value);
        if(origin.Scheme!="https" || origin.UserInfo.Length!=0 ||
            origin.AbsolutePath!="/" || origin.Query.Length!=0 ||
            origin.Fragment.Length!=0)
            throw new InvalidOperationException("نشانی هماهنگ‌کنندهٔ دستگاه معتبر نیست.");
        return origin;
    }
    /// <summary>
    /// Set once on first access, and a rejected origin surfaces as a TypeInitializationException.
    /// </summary>
    public static Uri Origin{get;}=Load();
}
