/*
 * Public-field records for JSON deserialization. The launcher receives DeltaInfo from
 * Delta.Verify, and each FileRow pairs a path with its size and digest.
 */
using System.IO.Compression;
using System.Security.Cryptography;

internal sealed class DeltaInfo { public string schema, product, channel, fromVersion, version, fullSha256, sha256; public long size; }
internal sealed class FileRow { public string path, sha256; public long size; }
internal sealed class Plan { public string schema, product, channel, fromVersion, version; public FileRow[] source, target; }
