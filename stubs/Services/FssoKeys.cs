// Stand-in for the FSSO token issuer's key endpoint (an FSSO tenant's fetchKeyUrl): answers every GET with the
// public key of the given PEM file (a public or private RSA key, or a certificate) as a JWKS document
// {"keys":[{"kty":"RSA","use":"sig","alg":"RS256","kid","n","e"}]}; kid is the key's RFC 7638 thumbprint.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Services
{
    public static class FssoKeys
    {
        public static void Run(int port, string keyFile)
        {
            string pem = File.ReadAllText(keyFile);
            RSAParameters p;
            if (pem.Contains("BEGIN CERTIFICATE"))
            {
                using var cert = X509Certificate2.CreateFromPem(pem);
                p = cert.GetRSAPublicKey().ExportParameters(false);
            }
            else
            {
                using var rsa = RSA.Create();
                rsa.ImportFromPem(pem);
                p = rsa.ExportParameters(false);
            }
            string n = Base64Url(p.Modulus), e = Base64Url(p.Exponent);
            string kid = Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes($"{{\"e\":\"{e}\",\"kty\":\"RSA\",\"n\":\"{n}\"}}")));
            byte[] jwks = JsonSerializer.SerializeToUtf8Bytes(new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid, n, e } } });

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"FSSO key endpoint on 127.0.0.1:{port}, key {keyFile}, kid {kid}");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = jwks.Length;
                ctx.Response.OutputStream.Write(jwks, 0, jwks.Length);
                ctx.Response.Close();
            }
        }

        private static string Base64Url(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
