/*
 * Owns one TCP connection to an SMTP server and the stream used on it: first the plain network
 * stream, then, after a TLS handshake, an SslStream layered on it. Connect, ReadData, WriteData
 * and AuthenticateSsl block but wait in 50 ms slices, raising Waiting each time so a handler can
 * abort. The Begin/End pairs offer the same steps without that loop. Connect or
 * BeginConnect/EndConnect must run first, since every read, write and handshake goes through
 * dataStream. Connected, Secured and SslPolicyValidating handlers can stop an operation by setting
 * IsTerminateOperation, which becomes a thrown exception, and Close and Dispose release the stream
 * and the client.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using JalvaRia.Net.Client.Smtp;

/// <summary>
/// Provides the network transport to a SMTP server, implements <see cref="System.IDisposable" /> interface.
/// </summary>
internal class SmtpTransport : IDisposable
{
    #region events

    /// <summary>
    /// Occurs repeatedly while a blocking operation waits to complete.
    /// </summary>
    public event EventHandler<SmtpCommonEventArgs> Waiting;

    /// <summary>
    /// Occurs when the connection to the server is established.
    /// </summary>
    public event EventHandler<SmtpCommonEventArgs> Connected;

    /// <summary>
    /// Represents the event method what is called when the connection socket is SSL enabled.
    /// </summary>
    public event EventHandler<SmtpCommonEventArgs> Secured;

    /// <summary>
    /// Occurs during smtp client user validates remote certificate.
    /// </summary>
    public event EventHandler<ValidateSslPolicyEventArgs> SslPolicyValidating;

    #endregion // end of Events

    /// <summary>
    /// Releases all resources used by this <see cref="SmtpTransport" />.
    /// </summary>
    public void Dispose()
    {
        this.Dispose(true);
        System.GC.SuppressFinalize(this);
    }

    #region methods

    /// <summary>
    /// Releases all resources used by this <see cref="SmtpTransport" />.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        // Repeat calls return early, so Close runs at most once through Dispose; with disposing
        // false the connection is not touched.
        if (this.isDisposed == true)
        {
            return;
        }
        if (disposing)
        {
            this.Close();
        }
        this.isDisposed = true;
    }

    #endregion

    #region fields

    private bool isDisposed;

    private TcpClient tcpClient;
    private Stream dataStream;

    /// <summary>
    /// Timeout in seconds. Every use multiplies it by 1000 before passing it to sockets, streams
    /// and IdleTimeout, so the default 60 gives stream timeouts of 60000 ms.
    /// </summary>
    private int ioTimeout = 60;
    private SmtpServer smtpServer;

    private IPEndPoint localEndPoint;

    private bool isSslEstablished;
    #endregion

    /// <summary>
    /// Initializes a new instance of the <see cref="SmtpTransport" /> class.
    /// </summary>
    public SmtpTransport(SmtpServer smtpServer)
    {
        // Leaves ioTimeout at 60 and localEndPoint null, so the socket is not bound to a chosen
        // local address.
        this.SetServer(smtpServer);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SmtpTransport" /> class.
    /// </summary>
    public SmtpTransport(
        SmtpServer smtpServer, int ioTimeout, IPEndPoint localEndPoint)
    {
        this.Initialize(smtpServer, ioTimeout, localEndPoint);
    }

    public void Initialize(
        SmtpServer smtpServer, int ioTimeout, IPEndPoint localEndPoint)
    {
        // Zero or negative values fall back to 60 seconds; for example, 0 gives 60 and socket
        // timeouts of 60000 ms.
        this.ioTimeout = ioTimeout <= 0 ? 60 : ioTimeout;
        this.localEndPoint = localEndPoint;
        this.smtpServer = smtpServer;
    }

    public void SetServer(SmtpServer smtpServer)
    {
        this.smtpServer = smtpServer;
    }

    public void Connect()
    {
        // Dropping any earlier connection first makes Connect usable for reconnects; a non-null
        // localEndPoint binds the socket's local side.
        this.Close();
        this.tcpClient = localEndPoint == null ? new TcpClient() : new TcpClient(localEndPoint);
        this.tcpClient.ReceiveTimeout = ioTimeout * 1000;
        this.tcpClient.SendTimeout = ioTimeout * 1000;
        IdleTimeout idleTimeout = new IdleTimeout(ioTimeout * 1000);
        // The idle clock starts here, so the connect attempt may run about ioTimeout seconds
        // before TimedOut is thrown.
        idleTimeout.RecordActivity();
        System.IAsyncResult asyncResult = this.tcpClient.BeginConnect(
            smtpServer.Host, smtpServer.Port, null, null);
        // Each 50 ms slice without completion checks the limit and raises Waiting, whose handler
        // can abort by setting IsTerminateOperation.
        while (asyncResult.AsyncWaitHandle.WaitOne(50, false) == false)
        {
            if (idleTimeout.IsTimedOut() == true)
            {
                throw new SocketException((int)SocketError.TimedOut);
            }
            this.OnWaiting();
        }
        // EndConnect rethrows any connection failure. Connected fires before dataStream exists, so
        // a handler cannot yet read or write through this transport.
        this.tcpClient.EndConnect(asyncResult);
        this.OnConnected();
        this.dataStream = this.tcpClient.GetStream();
        this.dataStream.ReadTimeout = ioTimeout * 1000;
        this.dataStream.WriteTimeout = ioTimeout * 1000;
    }

    /// <summary>
    /// Blocking read that polls in 50 ms steps so Waiting handlers can cancel. It returns the byte
    /// count from EndRead, which can be 0 when the peer closes. Stream timeouts do not apply to
    /// BeginRead, so the loop throws TimedOut after ioTimeout seconds, as Connect does.
    /// </summary>
    public int ReadData(byte[] buffer, int offset, int count)
    {
        System.IO.Stream dStream = this.dataStream;
        if (dStream == null)
        {
            throw new SocketException((int)SocketError.NotConnected);
        }
        IdleTimeout idleTimeout = new IdleTimeout(ioTimeout * 1000);
        idleTimeout.RecordActivity();
        System.IAsyncResult asyncResult = this.dataStream.BeginRead(buffer, offset, count, null, null);
        while (asyncResult.AsyncWaitHandle.WaitOne(50, false) == false)
        {
            if (idleTimeout.IsTimedOut() == true)
            {
                throw new SocketException((int)SocketError.TimedOut);
            }
            this.OnWaiting();
        }
        // The count may be smaller than requested, so callers loop for more.
        return this.dataStream.EndRead(asyncResult);
    }

    /// <summary>
    /// Blocking write with the same 50 ms polling, cancellation and idle limit as ReadData.
    /// </summary>
    public void WriteData(byte[] buffer, int offset, int count)
    {
        System.IO.Stream dStream = this.dataStream;
        if (dStream == null)
        {
            throw new SocketException((int)SocketError.NotConnected);
        }
        IdleTimeout idleTimeout = new IdleTimeout(ioTimeout * 1000);
        idleTimeout.RecordActivity();
        System.IAsyncResult asyncResult = this.dataStream.BeginWrite(buffer, offset, count, null, null);
        while (asyncResult.AsyncWaitHandle.WaitOne(50, false) == false)
        {
            if (idleTimeout.IsTimedOut() == true)
            {
                throw new SocketException((int)SocketError.TimedOut);
            }
            this.OnWaiting();
        }
        // EndWrite rethrows any error the asynchronous write hit.
        this.dataStream.EndWrite(asyncResult);
    }

    public void AuthenticateSsl()
    {
        if (this.isSslEstablished == true)
        {
            return;
        }
        Stream d = dataStream;
        if (d == null)
        {
            throw new SocketException((int)SocketError.NotConnected);
        }
        // leaveInnerStreamOpen is false, so closing the SslStream also closes the network stream
        // beneath it; certificate checks go to RemoteCertificateValidating.
        SslStream sslStream = new System.Net.Security.SslStream(dataStream, false,
                 new System.Net.Security.RemoteCertificateValidationCallback(this.RemoteCertificateValidating));
        // The server host name is the target name the certificate is checked against.
        System.IAsyncResult asyncResult = sslStream.BeginAuthenticateAsClient(smtpServer.Host, null, null);
        while (asyncResult.AsyncWaitHandle.WaitOne(50, false) == false)
        {
            this.OnWaiting();
        }
        sslStream.EndAuthenticateAsClient(asyncResult);
        // Swapping in the SslStream only after the handshake succeeds means ReadData and WriteData
        // go through TLS from now on.
        this.dataStream = sslStream;
        this.dataStream.ReadTimeout = ioTimeout * 1000;
        this.dataStream.WriteTimeout = ioTimeout * 1000;
        this.OnSecured();
    }

    public void Close()
    {
        // Closing and nulling both objects makes later ReadData or WriteData calls throw
        // NotConnected.
        Stream dStream = this.dataStream;
        if (dStream != null)
        {
            this.dataStream.Close();
            this.dataStream = (Stream)null;
        }
        if (this.tcpClient != null)
        {
            this.tcpClient.Close();
            this.tcpClient = (TcpClient)null;
        }
        this.isSslEstablished = false;
    }

    /// <summary>
    /// Same setup as Connect, but without the polling loop or idle limit; the caller must pass the
    /// result to EndConnect, which creates dataStream.
    /// </summary>
    public System.IAsyncResult BeginConnect(System.AsyncCallback callback, object state)
    {
        this.Close();
        this.tcpClient = localEndPoint == null ? new TcpClient() : new TcpClient(localEndPoint);
        this.tcpClient.ReceiveTimeout = this.ioTimeout * 1000;
        this.tcpClient.SendTimeout = this.ioTimeout * 1000;
        return this.tcpClient.BeginConnect(smtpServer.Host, smtpServer.Port, callback, state);
    }

    public void EndConnect(System.IAsyncResult asyncResult)
    {
        this.tcpClient.EndConnect(asyncResult);
        this.OnConnected();
        this.dataStream = tcpClient.GetStream();
        this.dataStream.ReadTimeout = ioTimeout * 1000;
        this.dataStream.WriteTimeout = ioTimeout * 1000;
    }

    /// <summary>
    /// dataStream is replaced before the handshake ends, which is how EndAuthenticate finds the
    /// SslStream; nothing should be read or written until EndAuthenticate returns.
    /// </summary>
    public System.IAsyncResult BeginAuthenticate(System.AsyncCallback callback, object state)
    {
        System.IO.Stream d = this.dataStream;
        if (d == null)
        {
            throw new SocketException((int)SocketError.NotConnected);
        }
        System.Net.Security.SslStream sslStream = new System.Net.Security.SslStream(this.dataStream, false,
                   new System.Net.Security.RemoteCertificateValidationCallback(this.RemoteCertificateValidating));
        sslStream.ReadTimeout = ioTimeout * 1000;
        sslStream.WriteTimeout = this.ioTimeout * 1000;
        this.dataStream = sslStream;
        return sslStream.BeginAuthenticateAsClient(smtpServer.Host, callback, state);
    }

    public void EndAuthenticate(System.IAsyncResult asyncResult)
    {
        // Relies on BeginAuthenticate having installed the SslStream as dataStream.
        // EndAuthenticateAsClient rethrows any handshake failure, and Secured fires only after
        // success.
        System.Net.Security.SslStream sslStream = this.dataStream as System.Net.Security.SslStream;
        sslStream.EndAuthenticateAsClient(asyncResult);
        this.dataStream.ReadTimeout = this.ioTimeout * 1000;
        this.dataStream.WriteTimeout = this.ioTimeout * 1000;
        this.OnSecured();
    }

    public System.IAsyncResult BeginWrite(byte[] buffer, int offset, int count, System.AsyncCallback callback, object state)
    {
        System.IO.Stream d = this.dataStream;
        if (d == null) {
            throw new SocketException((int)SocketError.NotConnected);
        }
        return this.dataStream.BeginWrite(buffer, offset, count, callback, state);
    }

    public void EndWrite(System.IAsyncResult asyncResult)
    {
        this.dataStream.EndWrite(asyncResult);
    }

    public System.IAsyncResult BeginRead(byte[] buffer, int offset, int count, System.AsyncCallback callback, object state)
    {
        return this.dataStream.BeginRead(buffer, offset, count, callback, state);
    }

    public int EndRead(System.IAsyncResult asyncResult)
    {
        return this.dataStream.EndRead(asyncResult);
    }

    /// <summary>
    /// Copying the delegate to a local keeps the null check and the call consistent if a handler
    /// unsubscribes meanwhile. A fresh args object is made on each call, so a termination request
    /// applies to this wait only, and the throw aborts whichever blocking loop called it.
    /// </summary>
    private void OnWaiting()
    {
        System.EventHandler<SmtpCommonEventArgs> waiting = this.Waiting;
        if (waiting != null)
        {
            SmtpCommonEventArgs smtpEventArgs = new SmtpCommonEventArgs();
            waiting(this, smtpEventArgs);
            if (smtpEventArgs.IsTerminateOperation)
            {
                throw new System.Exception(StringTable.bfd(557));
            }
        }
    }

    private void OnConnected()
    {
        System.EventHandler<SmtpCommonEventArgs> connected = this.Connected;
        if (connected != null)
        {
            SmtpCommonEventArgs smtpEventArgs = new SmtpCommonEventArgs();
            connected(this, smtpEventArgs);
            if (smtpEventArgs.IsTerminateOperation)
            {
                throw new System.Exception(StringTable.bfd(991));
            }
        }
    }

    private void OnSecured()
    {
        System.EventHandler<SmtpCommonEventArgs> secured = this.Secured;
        if (secured != null)
        {
            SmtpCommonEventArgs smtpEventArgs = new SmtpCommonEventArgs();
            // Secured handlers get the new stream as sender, not the transport, unlike Waiting and
            // Connected handlers.
            System.IO.Stream sender = this.dataStream;
            secured(sender, smtpEventArgs);
            if (smtpEventArgs.IsTerminateOperation)
            {
                throw new System.Exception(StringTable.bfd(930));
            }
        }
    }

    /// <summary>
    /// Without a subscriber, only a certificate with no policy errors is accepted. With a
    /// subscriber, IsTerminateOperation throws out of the handshake; otherwise IsAllowSslPolicy
    /// decides, so a handler can accept a certificate with errors.
    /// </summary>
    private bool RemoteCertificateValidating(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                                                  System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
    {
        System.EventHandler<ValidateSslPolicyEventArgs> sslPolicyValidating = this.SslPolicyValidating;
        if (sslPolicyValidating == null)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
        ValidateSslPolicyEventArgs validateSslPolicyEventArgs = new ValidateSslPolicyEventArgs(certificate, chain, sslPolicyErrors);
        this.SslPolicyValidating(this, validateSslPolicyEventArgs);
        if (validateSslPolicyEventArgs.IsTerminateOperation)
        {
            throw new System.Exception(StringTable.bfd(6321));
        }
        return validateSslPolicyEventArgs.IsAllowSslPolicy;
    }
}
