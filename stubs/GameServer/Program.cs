// Stand-in for the app's game server (not in the repo): see StubServer. Usage:
// dotnet GameServer.dll [--proxy-port 8888] [--cert gameserver.crt] [--seed seed.json] [--app-version 1.0.0]
using System;
using GameServer;

var server = StubServer.Start(args);
Console.WriteLine($"Game server: proxy on 127.0.0.1:{server.ProxyPort}, certificate in {server.CertificatePath}");
server.WaitForShutdown();
