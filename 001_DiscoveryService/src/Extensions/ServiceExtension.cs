/*
 * Sets up the web host. It registers the discovery worker as a hosted Windows service, along with
 * controllers, Swagger and two singleton services, and then configures Kestrel. Kestrel always
 * listens over HTTP on the configured IP and port. When both a PEM certificate file and a key file
 * exist, LoadCertificate turns them into an X509Certificate2 and a second, HTTPS listener is added
 * on a derived port. GlobalSet.PollerURL is first set to the HTTP address and is replaced by the
 * HTTPS one when that listener is configured. One body-size limit covers both Kestrel requests and
 * multipart forms, and WriteLog appends progress lines to ServerLogs.txt.
 */
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.FileProviders.Physical;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System.Security.Cryptography.X509Certificates;

namespace DiscoveryService.Extensions
{
    internal static class ServiceExtension
    {
        /// <summary>
        /// Returns the same builder so this call can be chained with ConfigureHttps.
        /// </summary>
        internal static WebApplicationBuilder ConfigureServices(this WebApplicationBuilder builder)
        {
            builder.Services.AddHostedService<DiscoveryWorker>();
            builder.Services.AddWindowsService();
            builder.Services.AddControllers();
            builder.Services.AddEndpointsApiExplorer();
            builder.Services.AddSwaggerGen();
            builder.Services.AddSingleton<Services.AgentRestService>();
            builder.Services.AddSingleton<Services.LocalFileStoreService>();


            return builder;
        }

        internal static WebApplicationBuilder ConfigureHttps(this WebApplicationBuilder builder)
        {
            // Get configuration
            string serverIp = builder.Configuration["ServerIp"] ?? "127.0.0.1";
            // Convert.ToInt32 throws a FormatException if Port is present but not a number; only a
            // missing key falls back to 8001.
            var port = Convert.ToInt32(builder.Configuration["Port"] ?? "8001");
            WriteLog($"Base URL : {serverIp}:{port}");
            // The poller advertises its plain HTTP address until an HTTPS listener is configured;
            // that listener's setup below overwrites this value.
            GlobalSet.PollerURL = $"http://{serverIp}:{port}";
            GlobalSet.Port = port;

            // When not configured, both paths default to Cert/Star.crt and Cert/Star.key under the
            // application directory.
            string certificatePath = builder.Configuration["CertificateFilePath"] ?? Path.Combine(AppContext.BaseDirectory, "Cert", "Star.crt");
            string keyFilePath = builder.Configuration["KeyFilePath"] ?? Path.Combine(AppContext.BaseDirectory, "Cert", "Star.key");
            // This one byte limit is shared by Kestrel's request body size and the multipart form
            // limit below; a non-numeric value throws here.
            long kestrelRequestBodySize = Convert.ToInt64(builder.Configuration["MaxRequestBodySize"] ?? "616448000");

            builder.WebHost.UseKestrel(serverOptions =>
            {
                serverOptions.Limits.MaxRequestBodySize = kestrelRequestBodySize;

                // The HTTP listener is added unconditionally. ServerIp must parse as an IP
                // literal, so a host name there throws.
                serverOptions.Listen(System.Net.IPAddress.Parse(serverIp), port);

                // HTTPS is added only when both files exist; otherwise only the HTTP listener runs
                // and a log line records the missing certificates.
                if (File.Exists(certificatePath) && File.Exists(keyFilePath))
                {
                    // Port 80 maps to 443 and any other port uses the next number, so the default
                    // 8001 gives HTTPS on 8002.
                    int httpsport = port == 80 ? 443 : port + 1;
                    // A key file in an unsupported format makes LoadCertificate throw rather than
                    // return null.
                    var certificate = LoadCertificate(certificatePath, keyFilePath);
                    if (certificate != null)
                    {
                        serverOptions.Listen(System.Net.IPAddress.Parse(serverIp), httpsport, listenOption =>
                        {
                            listenOption.UseHttps(new HttpsConnectionAdapterOptions
                            {
                                ServerCertificate = certificate
                            });

                            WriteLog($"Server listening in https://{serverIp}:{httpsport}");
                            // Runs when Kestrel configures the HTTPS endpoint and replaces the
                            // HTTP URL set earlier, so clients are pointed at HTTPS.
                            GlobalSet.PollerURL = $"https://{serverIp}:{httpsport}";
                            Console.WriteLine($"Server listening in https://{serverIp}:{httpsport}");

                        });
                    }
                }
                else
                {
                    WriteLog($"SSL certificates not found.");
                }
            });


            builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(options =>
            {
                // Without this line, multipart uploads would be capped by the framework's default
                // form limit instead of the configured size.
                options.MultipartBodyLengthLimit = kestrelRequestBodySize;
            });

            return builder;
        }

        /// <summary>
        /// Each call appends one timestamped line to ServerLogs.txt in the application directory,
        /// creating the file if needed, and opens and closes the file.
        /// </summary>
        private static void WriteLog(string value)
        {
            var logPath = Path.Combine(AppContext.BaseDirectory, "ServerLogs.txt");
            var data = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + value;
            File.AppendAllLines(logPath, new[] { data });
        }

        /// <summary>
        /// Does the same conversion as LoadCertificate, but casts the PEM object straight to a key
        /// pair, so a key file holding only a private key makes the cast throw.
        /// </summary>
        static X509Certificate2 LoadCertificate_V1(string certPath, string keyPath)
        {
            // Load certificate
            var certParser = new X509CertificateParser();
            var cert = certParser.ReadCertificate(File.ReadAllBytes(certPath));

            // Load key
            AsymmetricCipherKeyPair keyPair;
            using (var reader = File.OpenText(keyPath))
            {
                var pemReader = new PemReader(reader);
                keyPair = (AsymmetricCipherKeyPair)pemReader.ReadObject();
            }

            // Create PKCS#12 store
            var pkcs12Store = new Pkcs12StoreBuilder().Build();
            var certEntry = new X509CertificateEntry(cert);
            pkcs12Store.SetCertificateEntry(cert.SubjectDN.ToString(), certEntry);
            pkcs12Store.SetKeyEntry(cert.SubjectDN.ToString(), new AsymmetricKeyEntry(keyPair.Private), new[] { certEntry });

            using (var memoryStream = new MemoryStream())
            {
                pkcs12Store.Save(memoryStream, new char[0], new SecureRandom());
                return new X509Certificate2(memoryStream.ToArray(), (string)null, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            }
        }

        /// <summary>
        /// Reads the certificate and the PEM private key with BouncyCastle, puts both in an
        /// in-memory PKCS#12 store and loads that store as an X509Certificate2. This is how the
        /// private key gets attached to the certificate that Kestrel serves.
        /// </summary>
        static X509Certificate2 LoadCertificate(string certPath, string keyPath)
        {
            // Load certificate
            var certParser = new X509CertificateParser();
            var cert = certParser.ReadCertificate(File.ReadAllBytes(certPath));

            //Now load the private key:
            AsymmetricKeyParameter privateKey;
            using (var reader = File.OpenText(keyPath))
            {
                var pemReader = new PemReader(reader);
                object pemObject = pemReader.ReadObject();

                // A PEM can decode to a full key pair or to a bare private key, and both are
                // accepted; a public key or any other object is rejected.
                if (pemObject is AsymmetricCipherKeyPair keyPair)
                {
                    privateKey = keyPair.Private;
                }
                else if (pemObject is AsymmetricKeyParameter privateKeyParam && privateKeyParam.IsPrivate)
                {
                    privateKey = privateKeyParam;
                }
                else
                {
                    throw new InvalidOperationException("Unsupported private key format");
                }
            }

            // Create PKCS#12 store
            var pkcs12Store = new Pkcs12StoreBuilder().Build();
            var certEntry = new X509CertificateEntry(cert);
            // The subject DN is the alias for both entries, which links the key entry to its
            // certificate chain.
            string alias = cert.SubjectDN.ToString();
            pkcs12Store.SetCertificateEntry(alias, certEntry);
            pkcs12Store.SetKeyEntry(alias, new AsymmetricKeyEntry(privateKey), new[] { certEntry });

            // Export as PFX byte array (without password)
            using (var ms = new MemoryStream())
            {
                // The store is saved with an empty password and loaded with a null one. Exportable
                // and PersistKeySet keep the private key usable after loading.
                pkcs12Store.Save(ms, Array.Empty<char>(), new SecureRandom());
                return new X509Certificate2(ms.ToArray(), (string)null,
                    X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            }
        }
    }
}
