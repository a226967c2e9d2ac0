/*
 * Uploads a local file on a thread-pool task, one upload at a time per instance. Each call to
 * upload builds a Parameters object with the error and progress handlers subscribed at that
 * moment, validates it, then reports acceptance or rejection through the caller's callback(bool,
 * message). An accepted upload is run by S3ChunkedUploader, which POSTs the file in chunks of
 * maxBytesPerSecond bytes and pauses after each chunk so that each chunk takes at least about a
 * second. onComplete then receives the server's reply. The _uploading flag, guarded by
 * _uploadingLock, makes a second upload started during a running one get a rejection.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace ixnevia.plugins
{
  // Uploads a local file to the upload server at a limited rate
  public class ChunckedUpload
  {
    private Action<object> _onError;
    private Action<object> _onProgress;
    private Action<object> _onComplete;
    private bool _uploading = false;
    private object _uploadingLock = new object();

    public event Action<object> onError
    {
      add { _onError += value; }
      remove { _onError -= value; }
    }

    public event Action<object> onProgress
    {
      add { _onProgress += value; }
      remove { _onProgress -= value; }
    }

    public event Action<object> onComplete
    {
      add { _onComplete += value; }
      remove { _onComplete -= value; }
    }

    public ChunckedUpload()
    { }

    public void upload(string appId, string origin, string localFile, int bytesPerSecond, Action<object, object> callback)
    {
      // Without a callback the call does nothing, not even report an error.
      if (callback == null) return;

      // The task is not awaited, so upload returns at once and every callback and event fires on a
      // worker thread.
      Task.Run(() =>
      {
        // Delegates are immutable, so handlers added or removed after this point do not affect
        // this upload.
        var p = new S3ChunkedUploader.Parameters
        {
          appId = appId,
          origin = origin,
          localFile = string.IsNullOrEmpty(localFile) ? null : new FileInfo(localFile),
          maxBytesPerSecond = bytesPerSecond,
          onError = _onError,
          onProgress = _onProgress
        };
        AsyncUpload(p, callback);
      });
    }

    private void AsyncUpload(S3ChunkedUploader.Parameters parameters, Action<object, object> callback)
    {
      // Invalid input is reported before the busy check, so it is rejected even while another
      // upload runs.
      if (!ValidateParams(parameters, callback))
      {
        return;
      }

      lock (_uploadingLock)
      {
        if (_uploading)
        {
          callback(false, "can only upload 1 file at a time");
          return;
        }
        _uploading = true;
      }

      // inform caller of the result
      callback(true, "");

      var uploader = new S3ChunkedUploader(parameters);
      
      // Blocks this worker until the whole file is sent and the reply is read.
      bool success = uploader.Run();
      // onComplete is read from the field here, at completion time, and fires only when Run
      // reports success.
      if (success && _onComplete != null)
      {
        _onComplete(uploader.Response);
      }

      lock (_uploadingLock)
      {
        _uploading = false;
      }
    }

    /// <summary>
    /// Checks run in order and stop at the first failure, so the callback gets exactly one message.
    /// </summary>
    private bool ValidateParams(S3ChunkedUploader.Parameters parameters, Action<object, object> callback)
    {
      if (string.IsNullOrEmpty(parameters.appId))
      {
        callback(false, "missing appId");
        return false;
      }
      if (parameters.localFile == null)
      {
        callback(false, "missing localFile");
        return false;
      }
      if (!parameters.localFile.Exists)
      {
        callback(false, "the file doesn't exist");
        return false;
      }
      return true;
    }
  }

  // Posts a file to the upload server, pacing the chunks
  class S3ChunkedUploader
  {
    // upload parameters
    public class Parameters
    {
      public string appId;
      public string origin;
      public FileInfo localFile;
      public int maxBytesPerSecond;
      public Action<object> onProgress;
      public Action<object> onError;
    }

    // server url
    const string kServerUrlFormat = "http://file-upload.example?type={0}&appId={1}&origin={2}";

    // helper constants
    const string kPost = "POST";
    const string kAppFormUrlEncodedContentType = "application/x-www-form-urlencoded";
    const long kSecondInMilliseconds = 1 * 1000;
    const long kMinWaitIntervalInMilliseconds = 100;
    /// <summary>
    /// Used as the request timeout for the request stream and the response.
    /// </summary>
    const long kRequestTimeoutInMilliseconds = 10 * 60 * 1000; // 10 minutes

    // upload parameters
    Parameters _parameters;

    // optional: server reponse
    public string Response { get; set; }

    public S3ChunkedUploader(Parameters parameters)
    {
      _parameters = parameters;
    }

    #region public methods
    /// <summary>
    /// Returns false when the request cannot be created, when sending throws, or when the status is
    /// not 200. Each failure passes its message to onError first.
    /// </summary>
    public bool Run()
    {
      WebRequest request = CreateWebRequest();
      if (request == null)
      {
        return false;
      }

      try
      {
        // FileShare.ReadWrite lets other processes keep the file open for writing while it is read.
        using (FileStream fileStream = new FileStream(_parameters.localFile.FullName,FileMode.Open,FileAccess.Read,FileShare.ReadWrite))
        {
          UploadFile(request, fileStream);
        }
      }
      catch (Exception e)
      {
        // Closes the request stream and its connection when a write failed.
        request.Abort();
        SafeOnError(e.Message);
        return false;
      }

      HttpStatusCode httpStatus;
      Response = GetResponse(request, out httpStatus);
      // Only 200 counts as success; any other status, including other 2xx codes, is reported as an
      // error.
      if (httpStatus != HttpStatusCode.OK)
      {
        SafeOnError("http status: " + httpStatus.ToString());
        return false;
      }
      else
      {
        return true;
      }
    }
    #endregion

    #region private methods
    private  WebRequest CreateWebRequest()
    {
      // For a file named photo.jpg the type value is jpg; a null or empty appId or origin becomes
      // an empty query value.
      string serverUrl = string.Format(kServerUrlFormat, EscapeQueryValue(_parameters.localFile.Extension.TrimStart('.')), EscapeQueryValue(_parameters.appId), EscapeQueryValue(_parameters.origin));
      try
      {
        WebRequest request = HttpWebRequest.Create(serverUrl);
        request.Method = kPost;
        request.ContentType = kAppFormUrlEncodedContentType;
        request.Timeout = (int)kRequestTimeoutInMilliseconds;
        // Each chunk leaves when it is written instead of the whole body at GetResponse.
        ((HttpWebRequest)request).AllowWriteStreamBuffering = false;
        return request;
      }
      catch (Exception e)
      {
        SafeOnError(e.Message);
        return null;
      }
    }

    /// <summary>
    /// The number of bytes written must equal the ContentLength set from the file length.
    /// </summary>
    private bool UploadFile(WebRequest request, FileStream fileStream)
    {
      // setup upload
      request.ContentLength = fileStream.Length;
      Stream requestStream = request.GetRequestStream();
      byte[] bytesBuffer = new byte[_parameters.maxBytesPerSecond];
      long bytesThisTime = 0;
      long bytesUploadedSoFar = 0;
      var sw = new System.Diagnostics.Stopwatch();

      // loop of data transfer
      while (0 < (bytesThisTime = fileStream.Read(bytesBuffer, 0, bytesBuffer.Length)))
      {
        bytesUploadedSoFar += bytesThisTime;
        // Restarted after the read, so file reading time is not counted in the pacing.
        sw.Restart();

        // upload single chunk
        requestStream.Write(bytesBuffer, 0, (int)bytesThisTime);
        requestStream.Flush();

        // calculate progress %
        float progress = (float)bytesUploadedSoFar / fileStream.Length;
        // For 300000 of 1000000 bytes this gives 30. The int cast truncates, so 100 is reported
        // only after the last chunk.
        progress = progress * 100;
        SafeOnProgress((int)progress);

        sw.Stop();

        // don't spam the server - wait a bit
        long waitInterval = kMinWaitIntervalInMilliseconds;
        // With a write taking 300 ms the wait is 700 ms; at 950 ms the wait is max(50, 100) = 100
        // ms; at 1200 ms it stays 100 ms.
        if (sw.ElapsedMilliseconds < kSecondInMilliseconds)
        {
          waitInterval = Math.Max(kSecondInMilliseconds - sw.ElapsedMilliseconds, waitInterval);
        }

        System.Threading.Thread.Sleep((int)waitInterval);
      }

      requestStream.Close();
      return true;
    }

    private string GetResponse(WebRequest request, out HttpStatusCode code)
    {
      // A thrown exception, including a failing HTTP status, leaves this value. Run then also
      // reports it as an error, so onError is called twice.
      code = HttpStatusCode.InternalServerError;
      WebResponse response = null;
      try
      {
        response = request.GetResponse();
        code = ((HttpWebResponse)response).StatusCode;
        Stream dataStream = response.GetResponseStream();
        StreamReader reader = new StreamReader(dataStream);
        string responseFromServer = reader.ReadToEnd();
        reader.Close();
        dataStream.Close();
        response.Close();
        return responseFromServer;
      }
      catch (Exception e)
      {
        // An error status gives its response with the exception; closing it frees the connection.
        (response ?? (e as WebException)?.Response)?.Close();
        SafeOnError(e.Message);
        return string.Empty;
      }
    }

    /// <summary>
    /// Null or empty values give an empty string instead of escaping.
    /// </summary>
    private static string EscapeQueryValue(string value)
    {
      return string.IsNullOrEmpty(value) ? string.Empty : Uri.EscapeDataString(value);
    }

    private void SafeOnError(string err)
    {
      if (_parameters.onError != null)
      {
        _parameters.onError(err);
      }
    }

    /// <summary>
    /// The percentage reaches handlers as a boxed int.
    /// </summary>
    private void SafeOnProgress(int percentage)
    {
      if (_parameters.onProgress != null)
      {
        _parameters.onProgress(percentage);
      }
    }
    #endregion
  }
}
