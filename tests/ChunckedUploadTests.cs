/*
 * Tests ChunckedUpload against the local upload server, which each test starts on a free loopback
 * port with its own temporary folder. The constructor makes that server the process-wide default
 * web proxy so the uploader's requests reach it, and Dispose stops the server and deletes the
 * folder. Upload turns the callback-based upload into a task, while onProgress, onError and
 * onComplete record into fields and set ended. The tests cover pacing and progress, input
 * rejection, one upload at a time, and failures reaching onError without a reply.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using ixnevia.plugins;
using Microsoft.AspNetCore.Builder;
using Xunit;

// WebRequest.DefaultWebProxy is process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ChunckedUploadTests : IDisposable
{
  static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
  readonly string folder = Directory.CreateTempSubdirectory().FullName;
  readonly WebApplication server;
  readonly ChunckedUpload uploader = new ChunckedUpload();
  readonly List<object> progress = new List<object>();
  readonly List<object> errors = new List<object>();
  object? reply;
  // Set by the reply or by the first error.
  readonly ManualResetEventSlim ended = new ManualResetEventSlim();

  public ChunckedUploadTests()
  {
    // Port 0 lets the system choose a free port, and server.Urls then gives the address actually
    // bound, which becomes the proxy.
    server = UploadServer.Start("--urls", "http://127.0.0.1:0", "--uploads", Path.Combine(folder, "uploads"));
    WebRequest.DefaultWebProxy = new WebProxy(server.Urls.First());
    uploader.onProgress += percent => progress.Add(percent);
    uploader.onError += error => { lock (errors) errors.Add(error); ended.Set(); };
    uploader.onComplete += response => { reply = response; ended.Set(); };
  }

  public void Dispose()
  {
    server.DisposeAsync().AsTask().Wait();
    Directory.Delete(folder, true);
  }

  string WriteFile(string name, int length)
  {
    var bytes = new byte[length];
    // Seeding with the length makes the content depend only on the length, so each run writes the
    // same bytes.
    new Random(length).NextBytes(bytes);
    string path = Path.Combine(folder, name);
    File.WriteAllBytes(path, bytes);
    return path;
  }

  Task<(object, object)> Upload(string? appId, string localFile, int bytesPerSecond)
  {
    var answer = new TaskCompletionSource<(object, object)>();
    // Like a caller that prints the answer, the callback takes a moment.
    uploader.upload(appId, "tests", localFile, bytesPerSecond, (ok, message) => { Thread.Sleep(50); answer.TrySetResult((ok, message)); });
    // If the callback never runs, the task faults with a timeout after 20 seconds, so .Result
    // throws instead of hanging.
    return answer.Task.WaitAsync(Wait);
  }

  [Fact]
  public void PacedUploadReportsProgressAndReply()
  {
    string file = WriteFile("three.bin", 3000);
    Assert.Equal((true, ""), Upload("app", file, 1000).Result);
    Assert.True(ended.Wait(Wait));
    Assert.Empty(errors);
    // Three chunks of 1000 bytes give 1000*100/3000 = 33, then 2000*100/3000 = 66, then 100, as
    // boxed ints.
    Assert.Equal(new object[] { 33, 66, 100 }, progress);
    var match = Regex.Match((string)reply!, @"^stored (\S+): 3000 bytes in (\d+) ms$");
    Assert.True(match.Success, (string)reply!);
    Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(folder, "uploads", match.Groups[1].Value)));
    // Three chunks paced a second apart reach the server over at least two seconds.
    Assert.True(int.Parse(match.Groups[2].Value) >= 1500, (string)reply!);
  }

  [Fact]
  public void BadInputIsRejected()
  {
    string file = WriteFile("one.bin", 10);
    Assert.Equal((false, "missing appId"), Upload(null, file, 1000).Result);
    Assert.Equal((false, "missing localFile"), Upload("app", "", 1000).Result);
    Assert.Equal((false, "the file doesn't exist"), Upload("app", Path.Combine(folder, "none.bin"), 1000).Result);
  }

  [Fact]
  public void OnlyOneUploadAtATime()
  {
    string file = WriteFile("one.bin", 10);
    // Both uploads start while the array is built. Select only reads the stored tasks, so
    // enumerating it twice gives the same answers.
    var answers = new[] { Upload("app", file, 1000), Upload("app", file, 1000) }.Select(answer => answer.Result);
    Assert.Single(answers, a => a.Equals((true, "")));
    Assert.Single(answers, a => a.Equals((false, "can only upload 1 file at a time")));
    Assert.True(ended.Wait(Wait));
    Assert.NotNull(reply);
    // The flag is cleared right after onComplete returns.
    Thread.Sleep(200);
    Assert.Equal((true, ""), Upload("app", file, 1000).Result);
  }

  [Fact]
  public void FailuresReachOnErrorOnly()
  {
    // No extension sends an empty type, which the server answers with 400.
    Assert.Equal((true, ""), Upload("app", WriteFile("noext", 10), 1000).Result);
    Assert.True(ended.Wait(Wait));
    Thread.Sleep(200);
    // The server answers an empty type with 400, and that status must appear in the error text.
    Assert.Contains(errors, e => ((string)e).Contains("400"));
    Assert.Null(reply);

    // A port that was free a moment ago is closed.
    var listener = new TcpListener(IPAddress.Loopback, 0);
    // Starting and stopping a listener on port 0 leaves a port that is known to be closed, so
    // connecting through it is refused.
    listener.Start();
    WebRequest.DefaultWebProxy = new WebProxy("http://" + listener.LocalEndpoint);
    listener.Stop();
    // State from the earlier scenario is cleared so that each wait and check sees only the new
    // upload.
    errors.Clear();
    ended.Reset();
    Assert.Equal((true, ""), Upload("app", WriteFile("one.bin", 10), 1000).Result);
    Assert.True(ended.Wait(Wait));
    Thread.Sleep(200);
    Assert.Contains(errors, e => ((string)e).Contains("refused"));
    Assert.Null(reply);

    // A file that another handle holds open without sharing cannot be opened.
    string locked = WriteFile("locked.bin", 10);
    ended.Reset();
    using (new FileStream(locked, FileMode.Open, FileAccess.Read, FileShare.None))
    {
      // The file exists, so the upload is still accepted, and the failure to open it arrives only
      // through ended.
      Assert.Equal((true, ""), Upload("app", locked, 1000).Result);
      Assert.True(ended.Wait(Wait));
    }
    Assert.Null(reply);
    // The failed upload frees the instance for the next one.
    Thread.Sleep(200);
    // The exclusive handle is closed by now, so the same file is accepted again.
    Assert.Equal((true, ""), Upload("app", locked, 1000).Result);
  }
}
