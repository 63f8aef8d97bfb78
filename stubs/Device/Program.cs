// The device's part of Android (stand-in): boots the app (BelraVelDroid) on the device host with the
// device's storage in --data DIR, then delivers the user's input, one console command a line, until
// "quit" or the end of input. The commands are DeviceHost.Run's; the app prints tagged lines.
using System;
using System.IO;
using System.Reflection;
using Android.Host;

var data = Array.IndexOf(args, "--data") is var i && i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
if (data == null)
{
	Console.Error.WriteLine("usage: dotnet run --project stubs/Device -- --data DIR");
	return 2;
}
var device = DeviceHost.Boot(Assembly.Load("BelraVelDroid"), Path.GetFullPath(data));
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
	device.Run(line);
}
return 0;
