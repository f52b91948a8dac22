/*
 * The library's example: reads a cloud config, registers (or logs in) a user, prints the user and
 * the storage the service computed, and logs out.
 * Usage: dotnet run --project example -- [config.json] [username] [password]
 */
using BellaRia.Base;

// Runs the library end to end against one cloud. It tries to log in, and only when that fails does
// it register the user and log in once more. It then prints the session's user and storage and
// logs out. The exit code is 1 when the registration or the second login fails, and 0 otherwise.
var configPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "cloud.json");
var username = args.Length > 1 ? args[1] : "example-user";
var password = args.Length > 2 ? args[2] : "Example-Passw0rd";
var email = username + "@example.com";

var config = BellaRiaConfig.Load(configPath);
var platform = new PlatformProfile("BellaRia", "Bella", "BR");
// The same machine id goes to the cloud and to each Login call.
var secretMachineId = Guid.NewGuid().ToString();
var cloud = new BellaRiaInterface(platform, config, uid: Guid.NewGuid().ToString(), secretMachineId);

var login = await cloud.Session.Login(username, new PasswordLogin(password), secretMachineId, rememberMe: false, totp: null);
if (!login.IsOK)
{
	Console.WriteLine($"Login failed ({login.Content}), registering {username}");
	// The birth date is a fixed UTC value.
	var registration = await cloud.Users.Register(username, email, password, new DateTimeOffset(1990, 1, 1, 0, 0, 0, TimeSpan.Zero));
	if (!registration.IsOK)
	{
		Console.WriteLine($"Registration failed: {registration.Content}");
		return 1;
	}
	Console.WriteLine($"Registered {registration.Entity.Id}: {registration.Entity.State}");
	login = await cloud.Session.Login(username, new PasswordLogin(password), secretMachineId, rememberMe: false, totp: null);
	if (!login.IsOK)
	{
		Console.WriteLine($"Login failed: {login.Content}");
		return 1;
	}
}

var user = cloud.Session.CurrentUser;
Console.WriteLine($"Logged in as {user.Username} ({user.Id}), e-mail {user.Email}");
var storage = cloud.Storage.CurrentStorage;
// CurrentStorage may be null; the ?. operators then print empty values instead of throwing.
Console.WriteLine($"Storage: {storage?.UsedBytes} of {storage?.QuotaBytes} bytes used");

await cloud.Session.Logout(true);
Console.WriteLine($"Logged out: {cloud.Session.CurrentUser == null}");
return 0;
