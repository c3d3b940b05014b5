/*
 * Shows a Windows Forms bar that offers application updates. Every four hours, or on request, it
 * fetches a small signed JSON manifest, lets UpdateProtocol read it with a public key embedded as
 * a resource, and decides whether the release is newer and suits this Windows build. The first
 * action downloads the MSI through UpdateDownload into a uniquely named partial file, then renames
 * it into a cache named by version and hash. The second action re-verifies that file, starts
 * msiexec and exits the application. A shared busy flag keeps checks and downloads from
 * overlapping, and Publish raises Changed with a snapshot of the state after each step.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;

namespace Evnobex.Desktop;

internal sealed class DesktopUpdates : IDisposable
{
	private readonly Form owner;
	private readonly HttpClient http = new(
		new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(15) };
	private readonly CancellationTokenSource closed = new();
	/// <summary>
	/// Four hours in milliseconds: 4 × 60 × 60 × 1000 = 14,400,000.
	/// </summary>
	private readonly System.Windows.Forms.Timer timer = new() { Interval = 4 * 60 * 60 * 1000 };
	private readonly FlowLayoutPanel bar = new() { Dock=DockStyle.Top, AutoSize=true,
		WrapContents=true, Visible=false, Padding=new Padding(10),
		BackColor=Color.FromArgb(255,247,223), RightToLeft=RightToLeft.Yes };
	private readonly Label message = new() { AutoSize=true, MaximumSize=new Size(560,0),
		Margin=new Padding(8) };
	private readonly Button action = new() { AutoSize=true, Text="دریافت آپدیت" };
	private readonly Button later = new() { AutoSize=true, Text="بعداً" };
	private readonly string cache = Path.Combine(Environment.GetFolderPath(
		Environment.SpecialFolder.LocalApplicationData), "Evnobex", "Updates");
	private readonly string publicKey;
	private UpdateRelease? release;
	private string? package;
	private bool busy;
	private DateTime snoozeUntil;
	/// <summary>
	/// Takes the part before the first '+', so "1.2.3+build.45+x" gives "1.2.3" and BuildNumber
	/// gives "45". BuildNumber expects "+build." to be present.
	/// </summary>
	static string ProductVersion => Assembly.GetExecutingAssembly()
		.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!
		.InformationalVersion.Split('+')[0];
	static string BuildNumber => Assembly.GetExecutingAssembly()
		.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!
		.InformationalVersion.Split("+build.")[1].Split('+')[0];
	public event Action<object>? Changed;
	public void Publish()=>Changed?.Invoke(new { evnobexUpdate=true, version=ProductVersion,
		build=BuildNumber, availableVersion=release?.DisplayVersion, availableBuild=release?.BuildNumber,
		available=release!=null, message=message.Text, action=action.Text,
		busy, downloaded=package!=null, notes=release?.Notes });
	/// <summary>
	/// download runs only while no package is cached and install only once one is; any other
	/// command just republishes the state.
	/// </summary>
	public async Task Command(string command)
	{
		if(command=="check")await Check(true);
		else if(command=="download"&&package==null)await DownloadOrInstall();
		else if(command=="install"&&package!=null)await DownloadOrInstall();
		Publish();
	}

	public DesktopUpdates(Form owner)
	{
		this.owner = owner;
		using var stream = Assembly.GetExecutingAssembly()
			.GetManifestResourceStream("Evnobex.UpdatePublicKey")!;
		using var reader = new StreamReader(stream);
		publicKey = reader.ReadToEnd();
		message.Text = "";
		bar.Controls.AddRange(new Control[] { message, action, later });
		owner.Controls.Add(bar);
		// The same button downloads or installs, depending on whether a package is cached.
		action.Click += async (_, _) => await DownloadOrInstall();
		later.Click += (_, _) =>
		{
			bar.Visible = false;
			// The snooze affects only timer-driven checks; manual checks ignore it.
			snoozeUntil = DateTime.UtcNow.AddHours(24);
		};
		timer.Tick += async (_,_)=>await Check(false);
		timer.Start();
	}

	public async Task Check(bool manual)
	{
		if(busy || closed.IsCancellationRequested ||
			(!manual && DateTime.UtcNow < snoozeUntil)) return;
		busy = true;
		try
		{
			using var timeout = CancellationTokenSource.CreateLinkedTokenSource(closed.Token);
			timeout.CancelAfter(TimeSpan.FromSeconds(20));
			using var request = new HttpRequestMessage(HttpMethod.Get,
				"https://my.portal.example/updates/windows/stable.json");
			request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
			using var response = await http.SendAsync(request,
				HttpCompletionOption.ResponseHeadersRead, timeout.Token);
			// A 404 means no manifest is published, and the user sees a message only on a manual
			// check.
			if(response.StatusCode == HttpStatusCode.NotFound)
			{
				if(manual) ShowInfo("الان نشد بررسی کنم؛ کمی بعد دوباره امتحان کن.");
				return;
			}
			response.EnsureSuccessStatusCode();
			using var body = await response.Content.ReadAsStreamAsync(timeout.Token);
			using var buffer = new MemoryStream();
			var chunk = new byte[8192];
			int count;
			while((count=await body.ReadAsync(chunk,timeout.Token))>0)
			{
				// The body is capped at 64 KiB; a larger response throws and lands in the generic
				// catch.
				if(buffer.Length+count>64*1024) throw new InvalidDataException();
				buffer.Write(chunk,0,count);
			}
			var value = UpdateProtocol.Read(Encoding.UTF8.GetString(buffer.ToArray()),publicKey);
			var current = Assembly.GetExecutingAssembly().GetName().Version!;
			if(!UpdateProtocol.IsNewer(value, current, Environment.OSVersion.Version.Build))
			{
				// The newer-version comparison uses only the first three parts of the assembly
				// version. A higher manifest version that was still rejected is reported as
				// incompatible with this Windows.
				if(manual) ShowInfo(new Version(value.Version) >
					new Version(current.Major,current.Minor,current.Build) ?
					"این نسخه با ویندوز فعلی سازگار نیست." : "به‌روزی ✨");
				return;
			}
			// A different release version drops any cached package, so the old MSI is never
			// installed for the new release.
			if(release?.Version!=value.Version)
			{
				package = null;
				action.Text="دریافت آپدیت";
			}
			release=value;
			// Size is rounded up to whole MiB: 52,428,801 bytes gives 50.000001, shown as 51.
			message.Text=$"نسخهٔ {value.DisplayVersion} آماده است · {Math.Ceiling(value.Size/1048576.0)} مگابایت";
			bar.Visible=true;
			if(manual&&value.Notes.Length>0)ShowInfo(value.Notes);
		}
		catch(OperationCanceledException)
		{
			if(manual&&!closed.IsCancellationRequested)ShowInfo("الان نشد بررسی کنم؛ کمی بعد دوباره امتحان کن.");
		}
		catch
		{
			if(manual && !closed.IsCancellationRequested) ShowInfo("الان نشد بررسی کنم؛ کمی بعد دوباره امتحان کن.");
		}
		finally
		{
			busy = false;
			Publish();
		}
	}

	async Task DownloadOrInstall()
	{
		if(busy || release==null) return;
		busy=true;
		action.Enabled=false;
		later.Enabled=false;
		Publish();
		string? partial=null;
		try
		{
			if(package==null)
			{
				Directory.CreateDirectory(cache);
				var target=Path.Combine(cache,$"Evnobex-{release.Version}-{release.Sha256}.msi");
				// The GUID suffix gives each attempt its own partial file, separate from the final
				// target name.
				partial=target+"."+Guid.NewGuid().ToString("N")+".partial";
				await UpdateDownload.Receive(http,release,partial,percent=>
				{
					message.Text=$"دریافت نسخهٔ {release.DisplayVersion} · {percent}٪";
					Publish();
				},closed.Token);
				// partial is set to null after the move, so the finally block does not delete the
				// finished file.
				File.Move(partial,target,true);
				partial=null;
				package=target;
				message.Text="";
				action.Text="بستن برنامه و نصب";
				// Download and install are separate clicks; the button text now offers
				// installation.
				return;
			}
			// The handle allows only other readers, so the file cannot be changed or deleted
			// between verification and msiexec reading it.
			using var hold=File.Open(package,FileMode.Open,FileAccess.Read,
				FileShare.Read);
			await UpdateProtocol.VerifyFile(package,release,closed.Token);
			var start=new ProcessStartInfo
			{
				FileName=Path.Combine(Environment.SystemDirectory,"msiexec.exe"),
				UseShellExecute=true
			};
			start.ArgumentList.Add("/i");
			start.ArgumentList.Add(package);
			start.ArgumentList.Add("/norestart");
			start.ArgumentList.Add("REBOOT=ReallySuppress");
			if(Process.Start(start)==null)throw new InvalidOperationException();
			// The application closes right after the installer starts.
			if(owner is DesktopWindow desktop)desktop.ExitCompletely();
			else owner.Close();
		}
		catch(OperationCanceledException)
		{
			// If Dispose caused the cancellation, the UI is left alone; otherwise the cached
			// package is kept and a retry is offered.
			if(!closed.IsCancellationRequested)
			{
				message.Text="دریافت متوقف شد؛ دوباره تلاش کن.";
				action.Text="تلاش دوباره";
			}
		}
		catch
		{
			if(!closed.IsCancellationRequested)
			{
				package=null;
				action.Text="تلاش دوباره";
				message.Text="دریافت یا نصب امن آپدیت انجام نشد؛ نسخهٔ فعلی قابل استفاده است.";
			}
		}
		finally
		{
			// The leftover partial file is removed on failure or cancellation, and errors while
			// deleting are ignored.
			if(partial!=null)try{File.Delete(partial);}catch{}
			busy=false;
			// The controls are touched only while the owning form still exists.
			if(!owner.IsDisposed)
			{
				action.Enabled=true;
				later.Enabled=true;
				Publish();
			}
		}
	}
	private void ShowInfo(string text)
	{
		message.Text=text;
		bar.Visible=true;
		Publish();
	}
	public void Dispose()
	{
		closed.Cancel();
		timer.Dispose();
		http.Dispose();
		closed.Dispose();
	}
}
