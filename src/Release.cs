/*
 * Turns a signed manifest envelope into a Manifest. The base64 payload is first checked against
 * its RSA SHA-256 signature using the given XML public key. Only after that is it parsed, so
 * unsigned bytes never reach the manifest parser. The parsed manifest must then meet fixed
 * product, channel, version, size and digest rules.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

internal static partial class Release {
  internal static Manifest Verify(string json, string publicKey) {
    Envelope envelope = Json.Deserialize<Envelope>(json);
    byte[] payload = Convert.FromBase64String(envelope.payload);
    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24))) { // PROV_RSA_AES
      rsa.PersistKeyInCsp = false;
      rsa.FromXmlString(publicKey);
      Require(rsa.VerifyData(payload, "SHA256", Convert.FromBase64String(envelope.signature)), "清单签名无效");
    }
    Manifest manifest = Json.Deserialize<Manifest>(Encoding.UTF8.GetString(payload));
    Require(manifest.product == "county" && manifest.channel == "stable" && Number(manifest.version) > Baseline && manifest.size > 0 && manifest.size <= MaxZip && Regex.IsMatch(manifest.sha256, @"\A[a-f0-9]{64}\z"), "产品、版本或包信息无效");
    return manifest;
  }
}
