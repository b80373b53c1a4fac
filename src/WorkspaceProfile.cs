/*
 * Stores the workspace connection choice, either local or a remote HTTPS origin, as a small
 * versioned JSON file. Load reads the file and validates it strictly, returning the local profile
 * when the file is absent. Load and Save both pass remote origins through Remote, so the same
 * origin rules apply on read and write. SettingsPath gives the file location to both.
 */
using System.IO;
using System.Linq;
using System.Text.Json;

namespace MOWrite.Desktop;

internal sealed record WorkspaceProfile(string Mode, string Origin)
{
    private const int SchemaVersion = 1;

    public static WorkspaceProfile Local => new("local", "");

    public static string SettingsPath
    {
        get
        {
            var override_ = Environment.GetEnvironmentVariable("WENSHU_DATA");
            // The override applies only when MOWRITE_VERIFY_NAV is exactly "1" and WENSHU_DATA is
            // a rooted path, and it uses a different file name from the default location.
            if (Environment.GetEnvironmentVariable("MOWRITE_VERIFY_NAV") == "1"
                && !string.IsNullOrWhiteSpace(override_) && Path.IsPathRooted(override_))
                return Path.Combine(Path.GetFullPath(override_), "workspace-profile.json");
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MOWrite", "workspace.json");
        }
    }

    public static WorkspaceProfile Load()
    {
        var path = SettingsPath;
        if (!File.Exists(path)) return Local;
        using var document = JsonDocument.Parse(File.ReadAllBytes(path));
        var root = document.RootElement;
        // Any extra property, a different schema version, or a non-string mode or origin rejects
        // the file. A non-integer schema_version makes GetInt32 throw instead.
        if (root.ValueKind != JsonValueKind.Object
            || root.EnumerateObject().Any(p => p.Name is not ("schema_version" or "mode" or "origin"))
            || !root.TryGetProperty("schema_version", out var schema)
            || schema.GetInt32() != SchemaVersion
            || !root.TryGetProperty("mode", out var modeValue)
            || !root.TryGetProperty("origin", out var originValue)
            || modeValue.ValueKind != JsonValueKind.String
            || originValue.ValueKind != JsonValueKind.String)
            throw new InvalidDataException("工作区连接配置无效，原文件已保留。请在连接设置中检查后重试。");
        var mode = modeValue.GetString()!;
        var origin = originValue.GetString()!;
        // A "local" mode with a non-empty origin does not match here and falls through to the
        // invalid-mode exception.
        if (mode == "local" && origin.Length == 0) return Local;
        if (mode == "remote") return Remote(origin);
        throw new InvalidDataException("工作区模式无效，原文件已保留。请在连接设置中检查后重试。");
    }

    /// <summary>公开访问只接受干净的 HTTPS 根 origin；拒绝路径、查询、片段和内嵌账户。</summary>
    public static WorkspaceProfile Remote(string value)
    {
        if (value.Length > 2048 || value != value.Trim()
            || !Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || string.IsNullOrWhiteSpace(uri.Host)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || uri.AbsolutePath != "/"
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment))
            throw new ArgumentException("请输入 HTTPS 工作区根地址，不要填写账号密码、子路径、查询参数或片段。");
        return new WorkspaceProfile("remote", uri.GetLeftPart(UriPartial.Authority));
    }

    public void Save()
    {
        // Re-validates the record, because a record built with arbitrary Mode or Origin values
        // would otherwise be written unchecked.
        var profile = Mode == "local" && Origin.Length == 0 ? Local
            : Mode == "remote" ? Remote(Origin)
            : throw new InvalidDataException("工作区模式无效。");
        var path = SettingsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // 随机临时文件 + 创建新文件：不覆盖旁路同名 symlink 的目标。
        var temp = path + "." + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8)) + ".tmp";
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new { schema_version = SchemaVersion, mode = profile.Mode, origin = profile.Origin });
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes); stream.Flush(true);
            }
            // Replaces any existing settings file; if writing or moving fails, the finally block
            // removes the leftover temp file.
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
