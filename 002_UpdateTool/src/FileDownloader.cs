using System.IO;
using System.Net.Http;

namespace UpdateTool;

/// <summary>
/// Downloads one file over HTTP. It reports the bytes received so far and, at the end, whether the file came
/// complete; a failure or a cancellation is reported through DownloadFileCompleted, not thrown.
/// </summary>
public class FileDownloader
{
    private static readonly HttpClient m_client = new();

    public event Action<long>? DownloadProgressChanged;
    public event Action<bool, Exception?>? DownloadFileCompleted;

    /// <summary>
    /// The length of the remote file from the Content-Length of a HEAD request, -1 when the server gives none.
    /// </summary>
    public static long GetRemoteFileLength(string url)
    {
        using var request = new HttpRequestMessage(HttpMethod.Head, url);
        using var response = m_client.Send(request);
        response.EnsureSuccessStatusCode();
        return response.Content.Headers.ContentLength ?? -1;
    }

    public async Task DownloadFileAsync(string url, string destination, CancellationToken ct)
    {
        try
        {
            using var response = await m_client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            await using var source = await response.Content.ReadAsStreamAsync(ct);
            await using var target = File.Create(destination);
            var buffer = new byte[81920];
            long downloadedBytes = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct);
                downloadedBytes += read;
                DownloadProgressChanged?.Invoke(downloadedBytes);
            }
        }
        catch (Exception ex)
        {
            DownloadFileCompleted?.Invoke(false, ex);
            return;
        }

        DownloadFileCompleted?.Invoke(true, null);
    }
}
