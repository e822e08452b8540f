/*
 * Fetches the TLS certificate a server presents and returns it as PEM text. Each overload starts a
 * request on the thread pool and returns a TaskCompletionSource task. The certificate validation
 * callback completes that task with the PEM string as soon as the handshake reaches it, then
 * rejects the certificate. The request then fails, but its HttpRequestException arrives after the
 * result is set and changes nothing. A timer token faults the task with OperationCanceledException
 * if nothing has completed it within millisecondsDelay.
 */
using System.Net.Http;

public static class Certificate
{
    public static Task<string> GetCertificateString(string url, int millisecondsDelay = 30000)
    {
        // RunContinuationsAsynchronously keeps awaiting code from running inline on the handshake
        // or timer thread that completes the task.
        var task = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        Task.Run(async () =>
        {
            try
            {

                using var cts = new System.Threading.CancellationTokenSource(millisecondsDelay);
                // Fires after millisecondsDelay, 30 seconds by default; the IsCompleted check
                // leaves an already returned certificate untouched.
                cts.Token.Register(() =>
                {
                    if (!task.Task.IsCompleted)
                    {
                        task.TrySetException(new OperationCanceledException($"[{url}] 取得Crt超時 [{millisecondsDelay}]"));
                    }
                });
                var handler = new HttpClientHandler();

                handler.ServerCertificateCustomValidationCallback = (sender, cert, chain, sslPolicyErrors) =>
                {
                    try
                    {
                        // InsertLineBreaks wraps the Base64 text every 76 characters, the line
                        // length PEM uses.
                        var certStr = Convert.ToBase64String(cert!.RawData, Base64FormattingOptions.InsertLineBreaks);
                        task.TrySetResult($"-----BEGIN CERTIFICATE-----{Environment.NewLine}{certStr}{Environment.NewLine}-----END CERTIFICATE-----");
                        // Rejecting ends the handshake here, since the certificate has already
                        // been captured.
                        return false;
                    }
                    catch (Exception ex)
                    {
                        if (task.TrySetException(ex))
                        {
                            ex.LogException();
                        }
                        return false;
                    }
                };

                var httpClient = new HttpClient(handler);
                await httpClient.GetAsync(url);
                // Reached only if the request succeeds without the callback ever running, for
                // example over plain HTTP, and then the result is an empty string.
                task.TrySetResult("");
            }
            catch (HttpRequestException ex)
            {
                // Usually has no effect, because the rejected handshake raises this after the
                // certificate result is set; it does surface connection failures that happen
                // before any certificate arrives.
                task.TrySetException(ex);
            }
            catch (Exception ex)
            {
                if (task.TrySetException(ex))
                {
                    ex.LogException();
                }
            }
        });
        return task.Task;
    }

    public static Task<string> GetCertificateString(string host, string domain, int millisecondsDelay = 30000)
    {
        var task = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        Task.Run(async () =>
        {
            try
            {

                using var cts = new System.Threading.CancellationTokenSource(millisecondsDelay);
                cts.Token.Register(() =>
                {
                    if (!task.Task.IsCompleted)
                    {
                        task.TrySetException(new OperationCanceledException($"[{host}/{domain}] 取得Crt超時 [{millisecondsDelay}]"));
                    }
                });
                var handler = new HttpClientHandler();

                handler.ServerCertificateCustomValidationCallback = (sender, cert, chain, sslPolicyErrors) =>
                {
                    try
                    {
                        var certStr = Convert.ToBase64String(cert!.RawData, Base64FormattingOptions.InsertLineBreaks);
                        task.TrySetResult($"-----BEGIN CERTIFICATE-----{Environment.NewLine}{certStr}{Environment.NewLine}-----END CERTIFICATE-----");
                        return false;
                    }
                    catch (Exception ex)
                    {
                        if (task.TrySetException(ex))
                        {
                            ex.LogException();
                        }
                        return false;
                    }
                };

                var httpClient = new HttpClient(handler);

                // domain must be an absolute URI, or the Uri constructor throws. Its Host becomes
                // the request's Host header while the connection itself goes to host.
                var uri = new Uri(domain);
                var msg = new HttpRequestMessage(HttpMethod.Get, host);
                msg.Headers.Host = uri.Host;
                // Unlike the first overload, this call gets the timer token, so a timeout also
                // cancels the pending request.
                await httpClient.SendAsync(msg, cts.Token);
                task.TrySetResult("");
            }
            catch (HttpRequestException ex)
            {
                task.TrySetException(ex);
            }
            catch (Exception ex)
            {
                if (task.TrySetException(ex))
                {
                    ex.LogException();
                }
            }
        });
        return task.Task;
    }

}
