/*
 * Downloads a URL's body as a string through HttpWebRequest and turns any failure into an empty
 * result. The request runs on a task started with Task.Factory.StartNew. The caller receives the
 * Task of a TaskCompletionSource that this worker completes, so no exception reaches the caller.
 */
using System;
using System.Net;
using System.IO;
using System.Threading.Tasks;
using System.Threading;

namespace PocketFtpServer.Classes
{
    public static class HttpHelper
    {
        /// <summary>
        /// Resolves to the decoded body, or to "" on any exception, including the one raised when
        /// cancellation aborts the request. A null token source is replaced by a new one the caller
        /// never sees, so that download cannot be cancelled.
        /// </summary>
        public static Task<string> DownloadString(string url, CancellationTokenSource cancelProcess)
        {
            var completion = new TaskCompletionSource<string>();
            if (cancelProcess == null)
            {
                cancelProcess = new CancellationTokenSource();
            }
            // StartNew with an async lambda yields a task wrapping the inner task, and it is not
            // awaited here. The result is reported only through the completion source.
            Task.Factory.StartNew(async () =>
               {
                   HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
                   // Cancelling the token aborts the request. Disposing the registration at the
                   // end of the using block detaches it, so a later cancel no longer reaches this
                   // request.
                   using (CancellationTokenRegistration reg = cancelProcess.Token.Register(() => req.Abort()))
                   {
                       try
                       {
                           HttpWebResponse res = (HttpWebResponse)await req.GetResponseAsync();
                           using (MemoryStream stream = new MemoryStream())
                           {
                               using (Stream source = res.GetResponseStream())
                               {
                                   // The body is copied in 8192-byte chunks into memory and then
                                   // rewound, so the StreamReader reads from the start.
                                   // StreamReader decodes as UTF-8 unless a byte-order mark says
                                   // otherwise.
                                   byte[] buffer = new byte[8192];
                                   int read = 0;
                                   while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) != 0)
                                   {
                                       await stream.WriteAsync(buffer, 0, read);
                                   }
                                   await stream.FlushAsync();
                                   stream.Seek(0, SeekOrigin.Begin);
                                   using (StreamReader sr = new StreamReader(stream))
                                   {
                                       completion.SetResult(sr.ReadToEnd());
                                   }
                               }
                           }
                       }
                       catch (Exception)
                       {
                           completion.SetResult("");
                       }
                   }
               });
            return completion.Task;
        }
    }
}
