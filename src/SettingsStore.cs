/*
 * Decides where the settings JSON lives, reads and writes it with DataContractJsonSerializer, and
 * keeps a salted PBKDF2 password hash inside the settings object. The path is resolved once and
 * cached in static state. An override wins, then the executable's folder if it is usable and no
 * marker file opts out, and otherwise a per-user local application data folder. Load and Save
 * normalize the settings. The password helpers only change the object, so a Save is needed to
 * persist them.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

public static class SettingsStore
{
    private const string SettingsFileName = "settings.json";
    private const string UseAppDataMarkerFileName = "PureOff.use_appdata";
    private static string cachedSettingsPath;
    /// <summary>
    /// The value is only meaningful after GetSettingsPath has run, which is why IsPortableMode
    /// calls it before reading this field.
    /// </summary>
    private static bool isPortableMode = true;
    private static string settingsPathOverride;
    public static string SettingsPathOverride
    {
        get { return settingsPathOverride; }
        set { settingsPathOverride = value; }
    }
    public static bool IsPortableMode
    {
        get { GetSettingsPath(); return isPortableMode; }
    }
    /// <summary>
    /// Uses the directory of the entry assembly, or of the executing assembly when there is no
    /// entry assembly. Any failure or empty location falls back to the app domain base directory.
    /// </summary>
    public static string GetExecutableDirectory()
    { try { var assembly = System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly(); if (assembly != null && !string.IsNullOrEmpty(assembly.Location)) { var directory = Path.GetDirectoryName(assembly.Location); if (!string.IsNullOrEmpty(directory)) return directory; } } catch { }
      return AppDomain.CurrentDomain.BaseDirectory; }
    /// <summary>
    /// An existing settings file beside the executable is used only if it is not read-only; a
    /// read-only one sends the path to application data without probing the folder. With no such
    /// file, the folder is used only if a probe file can be created there.
    /// </summary>
    public static string ResolveSettingsPath(string directory, out bool isPortable)
    { if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory)) { var markerPath = Path.Combine(directory, UseAppDataMarkerFileName); if (!File.Exists(markerPath)) { var localPath = Path.Combine(directory, SettingsFileName); if (File.Exists(localPath)) { try { var info = new FileInfo(localPath); if (!info.IsReadOnly) { isPortable = true; return localPath; } } catch { } } else if (CanWriteToDirectory(directory)) { isPortable = true; return localPath; } } }
      isPortable = false; var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); var appFolder = Path.Combine(appData, "PureOff"); return Path.Combine(appFolder, SettingsFileName); }
    /// <summary>
    /// An override is returned without touching the cache, so clearing it later brings back the
    /// earlier cached path. ResetCachedSettingsPath forces a fresh resolution on the next call.
    /// </summary>
    public static string GetSettingsPath()
    { if (!string.IsNullOrWhiteSpace(SettingsPathOverride)) { isPortableMode = true; return SettingsPathOverride; } if (string.IsNullOrEmpty(cachedSettingsPath)) { bool isPortable; cachedSettingsPath = ResolveSettingsPath(GetExecutableDirectory(), out isPortable); isPortableMode = isPortable; } return cachedSettingsPath; }
    public static void ResetCachedSettingsPath() { cachedSettingsPath = null; }
    /// <summary>
    /// The GUID in the name keeps CreateNew from clashing with an existing file, and DeleteOnClose
    /// removes the probe on dispose. Any exception counts as not writable.
    /// </summary>
    private static bool CanWriteToDirectory(string directory) { try { var probePath = Path.Combine(directory, ".pureoff_probe_" + Guid.NewGuid().ToString("N") + ".tmp"); using (new FileStream(probePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { } return true; } catch { return false; } }
    public static AppSettings Load(string path = null)
    { var settingsPath = string.IsNullOrWhiteSpace(path) ? GetSettingsPath() : path;
      try { if (!File.Exists(settingsPath)) { var defaults = new AppSettings(); defaults.NormalizeSettings(); return defaults; }
            var data = File.ReadAllBytes(settingsPath);
            // Strips a leading UTF-8 byte order mark before the bytes reach the JSON reader.
            if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF) { var trimmed = new byte[data.Length - 3]; Buffer.BlockCopy(data, 3, trimmed, 0, trimmed.Length); data = trimmed; }
            var serializer = new DataContractJsonSerializer(typeof(AppSettings)); using (var stream = new MemoryStream(data))
            { var settings = serializer.ReadObject(stream) as AppSettings; if (settings == null) { settings = new AppSettings(); } settings.NormalizeSettings(); return settings; } }
      catch { // 읽을 수 없는 설정 파일은 다음 저장에 덮이지 않도록 .bak으로 남겨 둔다.
            try { if (File.Exists(settingsPath)) File.Copy(settingsPath, settingsPath + ".bak", true); } catch { }
            var fallback = new AppSettings(); fallback.NormalizeSettings(); return fallback; } }
    public static void Save(AppSettings settings, string path = null) {
        if (settings == null) return;
        settings.NormalizeSettings();
        var settingsPath = string.IsNullOrWhiteSpace(path) ? GetSettingsPath() : path;
        var directory = Path.GetDirectoryName(settingsPath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory)) Directory.CreateDirectory(directory);
        // Writing a side file and then replacing or moving it leaves the previous settings intact
        // if the write is interrupted. Exceptions from these steps reach the caller.
        var tempPath = settingsPath + ".tmp";
        var serializer = new DataContractJsonSerializer(typeof(AppSettings));
        using (var stream = new MemoryStream()) { serializer.WriteObject(stream, settings); var data = stream.ToArray(); File.WriteAllBytes(tempPath, data); }
        if (File.Exists(settingsPath)) File.Replace(tempPath, settingsPath, null);
        else File.Move(tempPath, settingsPath); }
    /// <summary>
    /// Each call draws a fresh 16-byte random salt, so setting the same password twice stores
    /// different hashes.
    /// </summary>
    public static void SetPassword(AppSettings settings, string password) { if (settings == null) throw new ArgumentNullException("settings"); if (string.IsNullOrEmpty(password)) throw new ArgumentException("비밀번호가 비어 있습니다."); var salt = new byte[16]; using (var rng = new RNGCryptoServiceProvider()) { rng.GetBytes(salt); } var hash = DeriveHash(password, salt); settings.PasswordSaltBase64 = Convert.ToBase64String(salt); settings.PasswordHashBase64 = Convert.ToBase64String(hash); settings.IsPasswordLocked = true; }
    /// <summary>
    /// A null or unlocked settings object always verifies. The loop ORs the XOR of every byte pair
    /// instead of returning at the first mismatch, so the work does not depend on where the hashes
    /// differ. Malformed Base64 ends in the catch and fails.
    /// </summary>
    public static bool VerifyPassword(AppSettings settings, string password) { if (settings == null || !settings.IsPasswordLocked) return true; if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(settings.PasswordSaltBase64) || string.IsNullOrEmpty(settings.PasswordHashBase64)) return false; try { var salt = Convert.FromBase64String(settings.PasswordSaltBase64); var expected = Convert.FromBase64String(settings.PasswordHashBase64); var actual = DeriveHash(password, salt); if (expected.Length != actual.Length) return false; int diff = 0; for (int i = 0; i < expected.Length; i++) { diff |= expected[i] ^ actual[i]; } return diff == 0; } catch { return false; } }
    public static void RemovePassword(AppSettings settings) { if (settings == null) return; settings.IsPasswordLocked = false; settings.PasswordSaltBase64 = string.Empty; settings.PasswordHashBase64 = string.Empty; }
    /// <summary>
    /// Set and verify share these parameters: UTF-8 bytes, 20000 iterations and a 32-byte result.
    /// Changing any of them makes every stored hash fail to verify.
    /// </summary>
    private static byte[] DeriveHash(string password, byte[] salt) { var passwordBytes = Encoding.UTF8.GetBytes(password); using (var pbkdf2 = new Rfc2898DeriveBytes(passwordBytes, salt, 20000)) { return pbkdf2.GetBytes(32); } }
}
