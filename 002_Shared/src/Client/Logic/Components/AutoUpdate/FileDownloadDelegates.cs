using System;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    /// <summary>
    /// Receives the path of the downloaded file.
    /// </summary>
    public delegate void FileDownloadCompleted(string filePath);

    public delegate void FileDownloadErrored(Exception exception);
}
