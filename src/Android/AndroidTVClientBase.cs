/*
 * Opens and caches a TLS connection to a TV at a fixed address and port, authenticating with a
 * client certificate loaded from PEM. A second certificate in that PEM becomes the only server
 * certificate accepted, compared by hash; without one, any server certificate passes. The client
 * certificate must be set exactly once, through the constructor or SetClientCertificate, before
 * GetNetworkStream is first called. The first successful GetNetworkStream keeps the TCP client and
 * stream, later calls return that stream, and Dispose releases both.
 */
using System;
using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace RokuRemoteApp.Services.Android
{
    /// <summary>
    /// Base class for clients that talk to an Android TV over a TLS connection.
    /// </summary>
    public abstract class AndroidTVClientBase : IDisposable
    {
        private readonly string _ip;
        private readonly int _port;
        protected SslProtocols _tls = SslProtocols.Tls12;
        private SslStream? _networkStream;
        protected X509Certificate2? _clientCertificate;
        private X509Certificate2? _serverCertificate;
        private TcpClient? _client;

        /// <summary>
        /// Creates a new AndroidTVClient.
        /// </summary>
        /// <param name="ip">The IP address of the Android TV.</param>
        /// <param name="port">The port number.</param>
        /// <param name="tls">The TLS protocol to use.</param>
        public AndroidTVClientBase(string ip, int port, SslProtocols tls)
            : this(ip, port, tls, null)
        {
        }

  

        /// <summary>
        /// Creates a new AndroidTVClient with a specified client certificate.
        /// </summary>
        /// <param name="ip">The IP address of the Android TV.</param>
        /// <param name="port">The port number.</param>
        /// <param name="tls">The TLS protocol to use.</param>
        /// <param name="clientCertificate">The client certificate in PEM format.</param>
        public AndroidTVClientBase(string ip, int port, SslProtocols tls, string? clientCertificate)
        {
            // Whitespace-only addresses are also rejected, with ArgumentNullException in every
            // case.
            if (string.IsNullOrWhiteSpace(ip))
                throw new ArgumentNullException(nameof(ip));

            _ip = ip;
            _port = port;
            _tls = tls;

            // With a null certificate the client starts unauthenticated, and a subclass must call
            // SetClientCertificate before requesting the stream.
            if (clientCertificate != null)
            {
                SetClientCertificate(clientCertificate);
            }
        }

        protected string GetIP()
        {
            return _ip;
        }

        protected void SetClientCertificate(string clientCertificate)
        {
            // The certificate can be set only once per instance; a second call throws even if no
            // connection was ever opened.
            if (_clientCertificate != null)
                throw new InvalidOperationException("Client certificate already set!");
            _clientCertificate = CertificateUtils.LoadCertificateFromPEM(clientCertificate);
            var certificates = new X509Certificate2Collection();
            certificates.ImportFromPem(clientCertificate);
            // ImportFromPem reads every certificate block in order, so index 0 is the client
            // certificate and index 1, if present, is pinned as the server. For example, a PEM
            // with two certificate blocks gives Count 2 and pins the second; with one block, Count
            // is 1 and nothing is pinned.
            _serverCertificate = certificates.Count > 1 ? certificates[1] : null;
        }

        protected SslStream GetNetworkStream()
        {
            // Once a connection succeeds, every later call returns this same stream until Dispose
            // clears it.
            if (_networkStream != null)
            {
                return _networkStream;
            }

            if (_clientCertificate == null)
            {
                throw new Exception("Client certificate not set! Call SetClientCertificate to set it before getting the stream.");
            }

            var connectionConfig = new { Protocol = SslProtocols.Tls12, TargetHost = GetIP() };
            
            // The TV's certificate is self-signed: pairing proves it by the code the TV shows, and the
            // credential that pairing returns holds it after the client certificate, so that only this
            // TV is trusted later.
            RemoteCertificateValidationCallback validationCallback = (sender, certificate, chain, sslPolicyErrors) =>
            {
                // Chain and policy errors are ignored; the decision rests only on whether a pin
                // exists and whether the presented certificate's hash matches it byte for byte.
                return _serverCertificate == null ||
                    (certificate != null && certificate.GetCertHash().AsSpan().SequenceEqual(_serverCertificate.GetCertHash()));
            };

            TcpClient? client = null;
            SslStream? networkStream = null;

            try
            {
                client = new TcpClient();
                var connectTask = client.ConnectAsync(GetIP(), _port);
                // Wait blocks the caller for up to 10 seconds; a faulted connect makes Wait throw,
                // which the catch below disposes and rewraps.
                if (!connectTask.Wait(TimeSpan.FromSeconds(10)))
                {
                    throw new TimeoutException($"Connection to {GetIP()}:{_port} timed out");
                }
                
                if (!client.Connected)
                {
                    throw new Exception($"Failed to connect to {GetIP()}:{_port}");
                }

                // Passing false for leaveInnerStreamOpen means disposing the SslStream also closes
                // the underlying TCP stream.
                networkStream = new SslStream(client.GetStream(), false, validationCallback);
                
                // The final false argument turns off certificate revocation checking during the
                // handshake.
                var authTask = networkStream.AuthenticateAsClientAsync(
                    connectionConfig.TargetHost,
                    new X509CertificateCollection { _clientCertificate! },
                    connectionConfig.Protocol,
                    false);
                    
                if (!authTask.Wait(TimeSpan.FromSeconds(10)))
                {
                    throw new TimeoutException($"SSL authentication timed out");
                }
                
                // The fields are assigned only after authentication succeeds, so a failed attempt
                // leaves the cache empty and the next call starts a fresh connection.
                _client = client;
                _networkStream = networkStream;
                
                return _networkStream;
            }
            catch (Exception ex)
            {
                // Clean up on failure
                if (networkStream != null)
                {
                    try
                    {
                        networkStream.Dispose();
                    }
                    catch
                    {
                    }
                }
                if (client != null)
                {
                    try
                    {
                        client.Dispose();
                    }
                    catch
                    {
                    }
                }
                
                // Every failure inside the try, timeouts included, reaches callers as a plain
                // Exception with the original as InnerException.
                throw new Exception($"SSL authentication failed with all configurations. Last error: {ex?.Message}", ex);
            }
        }

        /// <summary>
        /// Repeated calls are no-ops because of _disposedValue; with disposing false only the flag
        /// is set. The stream is disposed before the TCP client.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Dispose managed resources
                    if (_networkStream != null)
                    {
                        _networkStream.Dispose();
                        _networkStream = null;
                    }
                    if (_client != null)
                    {
                        _client.Dispose();
                        _client = null;
                    }
                }

                _disposedValue = true;
            }
        }

        #region IDisposable Support
        private bool _disposedValue = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
