// Usage: dotnet run --project example -- APPID ORIGIN FILE BYTES_PER_SECOND
using System;
using System.Threading;
using ixnevia.plugins;

var ended = new ManualResetEventSlim();
int exitCode = 0;
var uploader = new ChunckedUpload();
uploader.onError += error => { Console.WriteLine("error: " + error); exitCode = 1; ended.Set(); };
uploader.onProgress += percent => Console.WriteLine("progress: " + percent + "%");
uploader.onComplete += reply => { Console.WriteLine("reply: " + reply); ended.Set(); };
uploader.upload(args[0], args[1], args[2], int.Parse(args[3]), (ok, message) =>
{
  Console.WriteLine("accepted: " + ok + " " + message);
  if (!(bool)ok) { exitCode = 2; ended.Set(); }
});
ended.Wait();
// A failed upload may report a second error right after the first.
Thread.Sleep(200);
return exitCode;
