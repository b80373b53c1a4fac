using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace MOWrite.Desktop;

public partial class App : Application
{
    /// <summary>
    /// The engine's data folder: WENSHU_DATA under the same rule as WorkspaceProfile.SettingsPath
    /// (verify flag set and a rooted path), otherwise the per-user default location.
    /// </summary>
    public static string ResolveDataRoot()
    {
        var override_ = Environment.GetEnvironmentVariable("WENSHU_DATA");
        if (Environment.GetEnvironmentVariable("MOWRITE_VERIFY_NAV") == "1"
            && !string.IsNullOrWhiteSpace(override_) && Path.IsPathRooted(override_))
            return Path.GetFullPath(override_);
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MOWrite", "data");
    }

    /// <summary>A short hash of the data folder, so each data folder gets its own browser profile.</summary>
    public static string DataIdentity =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ResolveDataRoot())))[..16].ToLowerInvariant();
}
