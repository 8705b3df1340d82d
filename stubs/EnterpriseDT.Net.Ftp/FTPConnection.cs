// Stand-in for the EnterpriseDT FTP client (EnterpriseDT.Net.Ftp), which no package registry
// serves. It holds only the members that the service's FTP executor calls and hands the FTP work
// on to FluentFTP.
using System;
using FluentFTP;
using FluentFTP.Exceptions;

namespace EnterpriseDT.Net.Ftp
{
    public enum FTPConnectMode { PASV, ACTIVE }

    public enum FTPTransferType { BINARY }

    public delegate void BytesTransferredHandler(object sender, BytesTransferredEventArgs e);

    public class BytesTransferredEventArgs : EventArgs
    {
        public BytesTransferredEventArgs(long byteCount)
        {
            ByteCount = byteCount;
        }

        public long ByteCount { get; }
    }

    public class FTPFile
    {
        public long Size { get; set; }
    }

    /// <summary>Thrown when the server refuses the login; the message carries code=&lt;reply code&gt;.</summary>
    public class FTPAuthenticationException : Exception
    {
        public FTPAuthenticationException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    public class FTPConnection : IDisposable
    {
        private FtpClient client;
        private volatile bool cancel;
        private FTPConnectMode connectMode = FTPConnectMode.PASV;

        /// <summary>FluentFTP always logs in as part of Connect.</summary>
        public bool AutoLogin { get; set; } = true;
        public string ServerAddress { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public int ServerPort { get; set; } = 21;
        /// <summary>Milliseconds, for the control and the data connections.</summary>
        public int Timeout { get; set; } = 120000;
        /// <summary>
        /// In this stub the value is ignored and transfers use FluentFTP's default binary mode. The
        /// EnterpriseDT client also offers ASCII.
        /// </summary>
        public FTPTransferType TransferType { get; set; } = FTPTransferType.BINARY;

        public event BytesTransferredHandler BytesTransferred;

        public FTPConnectMode ConnectMode
        {
            get { return connectMode; }
            set
            {
                connectMode = value;
                if (client != null)
                    client.Config.DataConnectionType = value == FTPConnectMode.PASV ? FtpDataConnectionType.PASV : FtpDataConnectionType.PORT;
            }
        }

        public void Connect()
        {
            client = new FtpClient(ServerAddress, UserName, Password, ServerPort);
            client.Config.ConnectTimeout = Timeout;
            client.Config.ReadTimeout = Timeout;
            client.Config.DataConnectionConnectTimeout = Timeout;
            client.Config.DataConnectionReadTimeout = Timeout;
            ConnectMode = connectMode;
            try
            {
                client.Connect();
            }
            catch (FtpAuthenticationException ex)
            {
                throw new FTPAuthenticationException(ex.Message + " (code=" + ex.CompletionCode + ")", ex);
            }
        }

        public bool DirectoryExists(string path) => client.DirectoryExists(path);

        public void CreateDirectory(string path) => client.CreateDirectory(path, true);

        public void ChangeWorkingDirectory(string path) => client.SetWorkingDirectory(path);

        public bool Exists(string remoteFile) => client.FileExists(remoteFile);

        /// <summary>
        /// The EnterpriseDT method lists a directory, but this stub treats the argument as one file
        /// and returns a single entry with only Size set.
        /// </summary>
        public FTPFile[] GetFileInfos(string remoteFile)
        {
            return new[] { new FTPFile { Size = client.GetFileSize(remoteFile) } };
        }

        public void UploadFile(string localPath, string remoteFile)
        {
            cancel = false;
            if (client.UploadFile(localPath, remoteFile, FtpRemoteExists.Overwrite, false, FtpVerify.None, Progress) != FtpStatus.Success)
                throw new FtpException("Upload of " + localPath + " failed");
        }

        public void DownloadFile(string localPath, string remoteFile)
        {
            cancel = false;
            if (client.DownloadFile(localPath, remoteFile, FtpLocalExists.Overwrite, FtpVerify.None, Progress) != FtpStatus.Success)
                throw new FtpException("Download of " + remoteFile + " failed");
        }

        /// <summary>Stops the running transfer at its next progress report.</summary>
        public void CancelTransfer()
        {
            cancel = true;
        }

        private void Progress(FtpProgress progress)
        {
            if (cancel)
                throw new OperationCanceledException("Transfer cancelled");
            BytesTransferred?.Invoke(this, new BytesTransferredEventArgs(progress.TransferredBytes));
        }

        public void Close()
        {
            if (client != null && client.IsConnected)
                client.Disconnect();
        }

        public void Dispose()
        {
            client?.Dispose();
            client = null;
        }
    }
}
