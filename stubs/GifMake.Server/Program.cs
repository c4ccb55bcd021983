// Stands in for the product's web service. Starts StubServer on 127.0.0.1.
// Usage: dotnet run --project stubs/GifMake.Server -- [port] [version=2.0.0.0] [url=http://...]
using System;
using System.Threading;
using GifMake.Server;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5088;
StubServer.DownloadUrl = $"http://127.0.0.1:{port}/GifMake_setup.exe";
foreach (var arg in args)
{
    var pair = arg.Split('=', 2);
    if (pair.Length < 2)
    {
        continue;
    }

    switch (pair[0])
    {
        case "version":
            StubServer.Version = pair[1];
            break;
        case "url":
            StubServer.DownloadUrl = pair[1];
            break;
    }
}

StubServer.Start(port);
Console.WriteLine($"GIFMAKE_BASEURL=http://127.0.0.1:{port}/index.php");
Thread.Sleep(Timeout.Infinite);
