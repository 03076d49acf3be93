/*
 * Stores cookies between runs in session.dat under the user's local application data folder,
 * encrypted with Windows DPAPI for the current user. Save keeps only named cookies whose domain
 * contains the host of ApiClient.Origin, maps them to CookieRecord, serializes them to JSON,
 * encrypts the result and writes it through a temp file. Load reverses these steps and drops
 * unnamed or expired records. Load, Save and Clear swallow every exception, so a failed Load
 * returns no cookies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace QualeRen.Windows.Services;

public sealed class CookieStore
{
    private readonly string _path;

    public CookieStore()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QualeRen");
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, "session.dat");
    }

    public IEnumerable<Cookie> Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return Array.Empty<Cookie>();
            }
            // Unprotect throws if the file is corrupt or was encrypted under a different Windows
            // user; the catch then returns an empty set.
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser);
            var records = JsonSerializer.Deserialize<List<CookieRecord>>(bytes) ?? new List<CookieRecord>();
            return records
                .Where(record => record.Name.Length > 0 && record.Expires > DateTime.UtcNow)
                .Select(record => new Cookie(record.Name, record.Value, record.Path, record.Domain)
                {
                    Expires = record.Expires,
                    Secure = record.Secure,
                    HttpOnly = record.HttpOnly
                })
                .ToArray();
        }
        catch
        {
            return Array.Empty<Cookie>();
        }
    }

    public void Save(IEnumerable<Cookie> cookies)
    {
        try
        {
            // A session cookie has Expires equal to DateTime.MinValue, so it is stored with an
            // expiry seven days from now and Load keeps it until then.
            var records = cookies
                .Where(cookie => !string.IsNullOrEmpty(cookie.Name) && cookie.Domain.Contains(new Uri(ApiClient.Origin).Host, StringComparison.OrdinalIgnoreCase))
                .Select(cookie => new CookieRecord
                {
                    Name = cookie.Name,
                    Value = cookie.Value,
                    Domain = cookie.Domain,
                    Path = string.IsNullOrEmpty(cookie.Path) ? "/" : cookie.Path,
                    Expires = cookie.Expires == DateTime.MinValue ? DateTime.UtcNow.AddDays(7) : cookie.Expires,
                    Secure = cookie.Secure,
                    HttpOnly = cookie.HttpOnly
                })
                .ToList();
            var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(records), null, DataProtectionScope.CurrentUser);
            // Writing to a temp file and then moving it over the target means a failed write
            // leaves the previous session file in place.
            var temp = _path + ".tmp";
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, _path, true);
        }
        catch
        {
        }
    }

    public void Clear()
    {
        try
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The property defaults apply when a field is absent from the JSON.
    /// </summary>
    private sealed class CookieRecord
    {
        public string Name { get; set; } = "";
        public string Value { get; set; } = "";
        public string Domain { get; set; } = "";
        public string Path { get; set; } = "/";
        public DateTime Expires { get; set; }
        public bool Secure { get; set; }
        public bool HttpOnly { get; set; }
    }
}
