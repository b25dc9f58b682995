// Starts the stand-ins for what Elvitia connects to (see README.md): the relay server and a remote
// host registered on it.
//   dotnet run --project stubs/RemoteShare.Stubs -- --urls http://127.0.0.1:5080 [--id ID] [--password PW] [--downloads DIR] [--send FILE]
using RemoteShare.Protocol;
using RemoteShare.Stubs;

var app = await RelayServer.StartAsync(args);
var config = app.Configuration;
var id = config["id"] ?? PasswordCrypto.NewConnectionId();
var password = config["password"] ?? PasswordCrypto.NewPassword();

var host = new StandInHost(password, config["downloads"], config["send"]);
await host.StartAsync(app.Urls.First().Replace("http", "ws") + "/", id);
Console.WriteLine($"Host ID: {id}");
Console.WriteLine($"Password: {password}");
await app.WaitForShutdownAsync();
