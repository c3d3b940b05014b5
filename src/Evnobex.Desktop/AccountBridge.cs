/*
 * Connects the UI to a web account service and keeps a bearer token encrypted with Windows DPAPI
 * for the current user in the profile folder. The token is restored at construction and sent with
 * JSON POSTs to a fixed set of API routes. Device methods go to DeviceProjects along with
 * callbacks that load the account and call the runtime route. Login opens the browser with a
 * pairing id and challenge, then polls until the service returns a token. Every change or clearing
 * of the token stops device projects first, and a 401 response clears the session.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Evnobex.Desktop;

internal sealed class AccountBridge : IDisposable
{
	private readonly HttpClient http;
	private readonly CancellationTokenSource closed = new();
	private readonly string sessionPath;
	private string token;
	private bool loginPending;
	private readonly DeviceProjects projects;
	private CancellationTokenSource? loginCancellation;

	public AccountBridge(string profile)
	{
		// Redirects are not followed, so a 3xx response reaches Send unchanged and goes through
		// its content-type and status checks.
		http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
		{
			BaseAddress = new Uri("https://my.portal.example"),
			Timeout = TimeSpan.FromSeconds(55)
		};
		token = "";
		projects = new DeviceProjects(Path.Combine(profile, "Projects"));
		Directory.CreateDirectory(profile);
		sessionPath = Path.Combine(profile, "account.bin");
		if(File.Exists(sessionPath))
		{
			try
			{
				// If decryption fails, for example because the file is corrupt or belongs to
				// another Windows user, the stored session is dropped.
				token = Encoding.UTF8.GetString(ProtectedData.Unprotect(
					File.ReadAllBytes(sessionPath), null, DataProtectionScope.CurrentUser));
			}
			catch
			{
				Clear();
			}
		}
	}

	public void StopDevice() => projects.Stop();
	public Task<JsonNode?> DeviceStatus() => projects.HostStatus();

	/// <summary>
	/// Stops device work before emptying the token and deleting account.bin; when no file exists,
	/// only the token is reset.
	/// </summary>
	private void Clear()
	{
		projects.Stop();
		token = "";
		if(File.Exists(sessionPath)) File.Delete(sessionPath);
	}
	private void Save(string value)
	{
		projects.Stop();
		var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null,
			DataProtectionScope.CurrentUser);
		// Writing to a .tmp file and then moving it over account.bin means a failed write leaves
		// the previous session file in place. The in-memory token changes only after the file is
		// stored.
		File.WriteAllBytes(sessionPath + ".tmp", data);
		File.Move(sessionPath + ".tmp", sessionPath, true);
		token = value;
	}
	private async Task<JsonNode?> Send(string route, JsonNode body, bool authenticated = true,
		CancellationToken cancellation = default)
	{
		// Either disposing the bridge or the caller's token aborts the request.
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(closed.Token, cancellation);
		// The route is checked before any request is built; only these three routes are accepted.
		if(route is not ("account" or "runtime" or "files"))
			throw new InvalidOperationException("مسیر مجاز نیست.");
		using var request = new HttpRequestMessage(HttpMethod.Post, "/api/" + route);
		request.Content = JsonContent.Create(body);
		if(authenticated) request.Headers.Authorization =
			new AuthenticationHeaderValue("Bearer", token);
		using var response = await http.SendAsync(request, linked.Token);
		// A missing or non-JSON content type is rejected before parsing, whatever the status code.
		if(response.Content.Headers.ContentType?.MediaType != "application/json")
			throw new InvalidOperationException("ارتباط با سرویس برقرار نشد؛ دوباره تلاش کن.");
		var value = JsonNode.Parse(await response.Content.ReadAsStringAsync(linked.Token));
		// A 401 clears the stored session and then still throws through the status check below.
		if(response.StatusCode == HttpStatusCode.Unauthorized) Clear();
		if(!response.IsSuccessStatusCode)
			throw new InvalidOperationException(value?["error"]?.GetValue<string>() ?? "ارتباط انجام نشد.");
		return value;
	}

	/// <summary>
	/// Device methods are passed to DeviceProjects with two callbacks: one loads the current
	/// account ("me"), the other posts a body to the runtime route.
	/// </summary>
	public async Task<JsonNode?> Handle(string method, JsonNode? payload)
	{
		if(method is "device/draft" or "device/start" or "device/model" or "device/draft-read"
			or "device/draft-remove" or "device/register" or "device/projects"
			or "device/confirm" or "device/stop" or "device/status")
			return await projects.Handle(method, payload, async () =>
				await Send("account", new JsonObject{["action"]="me"}), body => Send("runtime", body));

		switch(method)
		{
			case "cancel-login":
				loginCancellation?.Cancel();
				return new JsonObject();
			case "clear":
				Clear();
				return new JsonObject();
			case "restore":
				// Without a stored token, restore returns an empty object and makes no network
				// call.
				if(token.Length == 0) return new JsonObject();
				return await Send("account", new JsonObject{["action"]="me"});
			case "request":
				string route = payload?["route"]?.GetValue<string>() ?? "";
				string? action = payload?["body"]?["action"]?.GetValue<string>();
				// On the account route, only these four actions pass. Bodies for other routes are
				// limited only by Send's route check.
				if(route == "account" && action is not ("me" or "logout" or "logout-all"
					or "pair-confirm"))
					throw new InvalidOperationException("فرمان حساب مجاز نیست.");
				if(route == "account" && action is "logout" or "logout-all") projects.Stop();
				return await Send(route, payload?["body"]?.DeepClone());
			case "login":
			{
				// loginPending is checked and set before the first await, so a second login call
				// fails instead of starting a parallel pairing.
				if(loginPending) throw new InvalidOperationException("ورود قبلی هنوز در حال انجام است.");
				loginPending = true;
				using var linked = CancellationTokenSource.CreateLinkedTokenSource(closed.Token);
				try
				{
					loginCancellation = linked;
					// The secret is 32 random bytes, or 64 hex characters. Only its SHA-256 hex
					// challenge goes into the browser URL, and the secret itself is sent only in
					// the unauthenticated polls.
					string id=Guid.NewGuid().ToString(), secret=Convert.ToHexStringLower(
						RandomNumberGenerator.GetBytes(32));
					string challenge=Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));
					Process.Start(new ProcessStartInfo
					{
						FileName="https://my.portal.example/?pair="+id+"&challenge="+challenge,
						UseShellExecute=true
					});
					var end=DateTimeOffset.UtcNow.AddMinutes(4);
					int polls=0;
					// Polls are 3 seconds apart and capped at 100, but the 4-minute deadline
					// normally ends the loop first, after about 80 polls.
					while(polls++<100 && DateTimeOffset.UtcNow<end)
					{
						await Task.Delay(3000,linked.Token);
						var poll=await Send("account",new JsonObject
						{
							["action"]="pair-poll",
							["id"]=id,
							["secret"]=secret
						},false,linked.Token);
						linked.Token.ThrowIfCancellationRequested();
						var sent=poll?["token"]?.GetValue<string>();
						if(sent!=null)
						{
							Save(sent);
							return new JsonObject{["user"]=poll?["user"]?.DeepClone()};
						}
					}
					throw new InvalidOperationException("زمان ورود تمام شد؛ دوباره تلاش کن.");
				}
				catch(OperationCanceledException) when(linked.IsCancellationRequested)
				{
					return new JsonObject{["cancelled"]=true};
				}
				finally
				{
					loginPending=false;
					loginCancellation=null;
				}
			}
			default:
				throw new InvalidOperationException("فرمان پشتیبانی نمی‌شود.");
		}
	}

	public void Dispose()
	{
		// Cancels first so that pending sends and login polls abort before their HttpClient is
		// disposed.
		closed.Cancel();
		projects.Dispose();
		http.Dispose();
		closed.Dispose();
	}
}
