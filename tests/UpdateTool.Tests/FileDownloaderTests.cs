using System.Net;
using System.Net.Sockets;
using UpdateTool;
using Xunit;

namespace UpdateTool.Tests;

// FileDownloader against an HTTP server on 127.0.0.1 that serves one file, setup.msi.
public class FileDownloaderTests : IDisposable
{
    private readonly byte[] m_content = Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray();
    private readonly HttpListener m_listener = new();
    private readonly string m_destination = Path.GetTempFileName();
    private readonly string m_url;

    public FileDownloaderTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        m_url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        m_listener.Prefixes.Add(m_url);
        m_listener.Start();
        _ = Serve();
    }

    private async Task Serve()
    {
        try
        {
            while (true)
            {
                var context = await m_listener.GetContextAsync();
                if (context.Request.Url!.AbsolutePath != "/setup.msi")
                    context.Response.StatusCode = 404;
                else
                {
                    context.Response.ContentLength64 = m_content.Length;
                    if (context.Request.HttpMethod == "GET") await context.Response.OutputStream.WriteAsync(m_content);
                }
                context.Response.Close();
            }
        }
        catch (Exception) when (!m_listener.IsListening)
        {
        }
    }

    public void Dispose()
    {
        m_listener.Stop();
        File.Delete(m_destination);
    }

    private async Task<(bool Result, Exception? Error, List<long> Progress)> Download(string url, CancellationToken ct)
    {
        var downloader = new FileDownloader();
        var progress = new List<long>();
        (bool, Exception?)? completed = null;
        downloader.DownloadProgressChanged += progress.Add;
        downloader.DownloadFileCompleted += (result, ex) => completed = (result, ex);
        await downloader.DownloadFileAsync(url, m_destination, ct);
        Assert.NotNull(completed);
        return (completed.Value.Item1, completed.Value.Item2, progress);
    }

    [Fact]
    public async Task GetsTheLengthByHeadAndDownloadsTheFileWithCumulativeProgress()
    {
        Assert.Equal(m_content.Length, FileDownloader.GetRemoteFileLength(m_url + "setup.msi"));

        var (result, error, progress) = await Download(m_url + "setup.msi", CancellationToken.None);

        Assert.True(result);
        Assert.Null(error);
        Assert.Equal(m_content, File.ReadAllBytes(m_destination));
        Assert.Equal(progress.Order(), progress);
        Assert.Equal(m_content.Length, progress.Last());
    }

    // ChangesViewModel.DownloadFiles waits for DownloadFileCompleted, so a failed or cancelled download must end
    // there instead of throwing; a missing file already fails at the length.
    [Fact]
    public async Task MissingFileAndCancellationEndInCompletedWithFalse()
    {
        Assert.Throws<HttpRequestException>(() => FileDownloader.GetRemoteFileLength(m_url + "missing.msi"));

        var missing = await Download(m_url + "missing.msi", CancellationToken.None);
        Assert.False(missing.Result);
        Assert.IsType<HttpRequestException>(missing.Error);

        var cancelled = await Download(m_url + "setup.msi", new CancellationToken(true));
        Assert.False(cancelled.Result);
        Assert.IsAssignableFrom<OperationCanceledException>(cancelled.Error);
    }
}
