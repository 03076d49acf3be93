// Stand-in API server: a course-content release for CourseContentUpdater, built from the app's
// bundled library with one lesson changed, served as latest.json, manifests/<sha256>.json and
// files/<sha256>.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QualeRen.Api.Stub;

public sealed class ContentRelease
{
    public const string ChangedLesson = "/vis/animal_cell";

    public byte[] Descriptor { get; private init; } = [];
    public string ManifestSha256 { get; private init; } = "";
    public byte[] Manifest { get; private init; } = [];
    public Dictionary<string, byte[]> Files { get; } = [];

    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    public static ContentRelease Build(string bundledFolder)
    {
        var manifest = JsonNode.Parse(File.ReadAllBytes(Path.Combine(bundledFolder, "manifest.json")))!.AsObject();
        var files = new Dictionary<string, byte[]>();
        foreach (var (path, node) in manifest["entries"]!.AsObject())
        {
            var entry = node!.AsObject();
            var bytes = File.ReadAllBytes(Path.Combine(bundledFolder, entry["file"]!.GetValue<string>()));
            if (path == ChangedLesson)
            {
                bytes = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(bytes).Replace("</html>", "<p>Revised: the cytoskeleton gives the cell its shape.</p>\n</html>"));
                entry["sha256"] = Sha256(bytes);
                entry["file"] = "files/" + Sha256(bytes);
                entry["bytes"] = bytes.Length;
            }
            files[entry["sha256"]!.GetValue<string>()] = bytes;
        }
        var revision = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(string.Join(",", files.Keys.Order())))).ToLowerInvariant();
        manifest["revision"] = revision;
        var raw = JsonSerializer.SerializeToUtf8Bytes(manifest);
        var courses = new JsonObject();
        foreach (var course in manifest["courses"]!.AsArray()) courses[course!.GetValue<string>()] = manifest["entries"]!["/vis/" + course]!["sha256"]!.GetValue<string>();
        var descriptor = new JsonObject
        {
            ["schema"] = 1, ["kind"] = "qualeren-public-lessons", ["runtime"] = 1, ["revision"] = revision,
            ["manifestSha256"] = Sha256(raw), ["manifestBytes"] = raw.Length, ["uniqueBytes"] = files.Values.Sum(file => (long)file.Length), ["courses"] = courses
        };
        var release = new ContentRelease { Descriptor = JsonSerializer.SerializeToUtf8Bytes(descriptor), ManifestSha256 = Sha256(raw), Manifest = raw };
        foreach (var (hash, bytes) in files) release.Files[hash] = bytes;
        return release;
    }
}
