/*
 * Patches a game executable that carries a resource pack after its program bytes, or restores the
 * original executable from a backup. The pack is a prefix of program bytes, an 84-byte header, an
 * entry count, an entry table, the entry bodies, and a 12-byte footer. Main passes a folder to
 * Run. Run checks the Steam manifest, takes a lock file and works out which original executable
 * the installed one came from. It then has Build rebuild the pack from resources.zip, or copies
 * the backup for disable, into a stage file. Run then rechecks state, swaps the stage file in with
 * File.Replace and verifies the result, rolling back on failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

internal static class Installer {
  [StructLayout(LayoutKind.Sequential)]
  private struct DeltaInput { public IntPtr Pointer; public UIntPtr Size; public int Editable; }
  [StructLayout(LayoutKind.Sequential)]
  private struct DeltaOutput { public IntPtr Pointer; public UIntPtr Size; }
  [DllImport("msdelta.dll", SetLastError = true)]
  private static extern bool ApplyDeltaB(long flags, DeltaInput from, DeltaInput patch, out DeltaOutput data);
  [DllImport("msdelta.dll")] private static extern bool DeltaFree(IntPtr p);

  /// <summary>
  /// UTF-8 without a BOM that throws on invalid bytes, so a malformed name or TSV text raises
  /// instead of being replaced; the BinaryWriter also uses it, so written names carry no BOM.
  /// </summary>
  private static readonly UTF8Encoding Utf = new UTF8Encoding(false, true);
  /// <summary>
  /// One table entry: Position and Size locate the body in the source file; a non-null Replacement
  /// supplies the body to write instead.
  /// </summary>
  private sealed class Asset {
    public string Name; public long Position; public int Size; public byte[] Md5;
    public byte[] Replacement;
  }
  private const string GameExe = "kingdoms_of_the_dump.exe";
  /// <summary>
  /// Lowercase SHA-256 hex values compared with Hash and Sha output; Run treats V041, Previous and
  /// Localized as patched states whose source is Original.
  /// </summary>
  private const string Original = "6fd431b99a5f030de1a76abb5f0ee379152cd398ca3f6aa84974f5691a25b3f1";
  private const string Localized = "37808226c239b21c7c8a60200277f773ce8313fe8e2ce11eb7a54822449354e9";
  private const string V041 = "f8dcbbe94152076862c8ab7afd4e67198b2b3ce3f62e1721deeb6fafdf0a013c";
  private const string Previous = "e1f5887d11783a06a2cd96007cb176c640b4ede165ebe1143f834c57d1761731";
  private const string Prefix = "35973631f47c91c0ec6199efc1ab60de3af4c5d1e8f4491bf0ed9a3dc5144bd7";
  private const uint Magic = 0x43504447;

  /// <summary>
  /// Every validation failure becomes an IOException carrying a user-facing message, which Main
  /// prints.
  /// </summary>
  private static void Require(bool ok, string message) { if (!ok) throw new IOException(message); }
  /// <summary>
  /// For example, bytes {0xAB, 0x01} give "ab01", matching the lowercase constants.
  /// </summary>
  private static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
  private static string Sha(byte[] b) { using (var h = new SHA256Cng()) return Hex(h.ComputeHash(b)); }
  private static string Hash(string path) { using (var f = File.OpenRead(path)) using (var h = new SHA256Cng()) return Hex(h.ComputeHash(f)); }
  /// <summary>
  /// ReadBytes returns a short array at end of stream instead of throwing, so a short read is
  /// turned into an error here.
  /// </summary>
  private static byte[] ReadExact(BinaryReader r, int count) {
    byte[] b = r.ReadBytes(count); Require(b.Length == count, "遊戲檔案長度不符。"); return b;
  }
  /// <summary>
  /// Resources with these extensions may be left out of resources.tsv without blocking Build.
  /// </summary>
  private static bool Opaque(string path) {
    string e = Path.GetExtension(path).ToLowerInvariant();
    return e == ".wav" || e == ".ogg" || e == ".msh" || e == ".smp";
  }
  /// <summary>
  /// Both arrays are pinned so the GC cannot move them while native code reads them; length is the
  /// expected final size, and a mismatch throws before any copy.
  /// </summary>
  private static byte[] ApplyDelta(byte[] source, byte[] patch, int length) {
    var hs = GCHandle.Alloc(source, GCHandleType.Pinned);
    var hp = GCHandle.Alloc(patch, GCHandleType.Pinned);
    try {
      var from = new DeltaInput { Pointer = hs.AddrOfPinnedObject(), Size = new UIntPtr((uint)source.Length) };
      var p = new DeltaInput { Pointer = hp.AddrOfPinnedObject(), Size = new UIntPtr((uint)patch.Length) };
      DeltaOutput output;
      Require(ApplyDeltaB(0, from, p, out output), "無法讀取資源差分。");
      try {
        Require((long)output.Size.ToUInt64() == length, "資源長度不符。");
        var result = new byte[length];
        Marshal.Copy(output.Pointer, result, 0, length);
        return result;
      } finally { DeltaFree(output.Pointer); }
    } finally { hp.Free(); hs.Free(); }
  }
  private static byte[] Member(ZipArchive z, string name) {
    using (var s = z.GetEntry(name).Open()) using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
  }
  /// <summary>
  /// Reads through the shared reader seek again every time, because table parsing, guard checks and
  /// body copying interleave their reads.
  /// </summary>
  private static byte[] Body(BinaryReader src, Asset asset) {
    src.BaseStream.Position = asset.Position;
    return ReadExact(src, asset.Size);
  }
  private static void Build(string source, string stage, ZipArchive z) {
    using (var input = File.OpenRead(source))
      using (var src = new BinaryReader(input)) {
      // The footer is an int64 table length followed by the uint32 Magic. Example: a 1000-byte
      // file with tableLength 300 puts tablePosition at 688.
      input.Position = input.Length - 12;
      long tableLength = src.ReadInt64();
      Require(src.ReadUInt32() == Magic && tableLength > 88 && tableLength < input.Length - 12,
        "無法識別遊戲資源格式。");
      long tablePosition = input.Length - 12 - tableLength;
      // The prefix is read whole into memory and cast to int, so it is capped at 64 MiB.
      Require(tablePosition <= 64 * 1024 * 1024, "遊戲引擎版本有變動。");
      input.Position = 0;
      byte[] prefix = ReadExact(src, (int)tablePosition);
      Require(Sha(prefix) == Prefix, "此版本的遊戲引擎需要新版漢化包。");
      byte[] header = ReadExact(src, 84);
      Require(header.SequenceEqual(Member(z, "header")), "資源格式不同。");
      // Header plus count take 84 + 4 = 88 bytes, the constant used when computing the output
      // offsets.
      int count = src.ReadInt32(); Require(count > 0 && count < 100000, "資源數量有誤。");
      var assets = new List<Asset>();
      var byName = new Dictionary<string, Asset>(StringComparer.Ordinal);
      for (int i = 0; i < count; i++) {
        // Each entry is an int32 name length, the name bytes (zero padding trimmed), an int64
        // position, an int64 size and a 16-byte MD5, so it occupies 4 + nameLength + 32 bytes.
        int nameLength = src.ReadInt32(); Require(nameLength > 0 && nameLength <= 16384, "資源名稱錯誤。");
        string name = Utf.GetString(ReadExact(src, nameLength)).TrimEnd('\0');
        long position = src.ReadInt64(), size = src.ReadInt64();
        // The body must start at or after the table and end before the footer.
        Require(position >= tablePosition && size >= 0 && size <= int.MaxValue &&
          position <= input.Length - 12 - size && name.StartsWith("res://", StringComparison.Ordinal),
          "資源索引錯誤。");
        var a = new Asset { Name = name, Position = position, Size = (int)size,
          Md5 = ReadExact(src, 16) };
        // Dictionary.Add throws on a duplicate name, so a table that repeats a name is rejected.
        byName.Add(name, a); assets.Add(a);
      }
      long tableEnd = input.Position;
      Require(assets.All(x => x.Position >= tableEnd), "資源索引與內容重疊。");
      // changed collects original names accounted for by guard or edit rows; existing blocks a new
      // or alias name that clashes with any name.
      var changed = new HashSet<string>(StringComparer.Ordinal);
      var existing = new HashSet<string>(byName.Keys, StringComparer.Ordinal);
      string tsv = Utf.GetString(Member(z, "resources.tsv"));
      // Columns: op, target name, then for guard the body hash; otherwise source name, source
      // hash, final hash, final size, final MD5 hex and zip entry name.
      foreach (string line in tsv.Split('\n')) {
        var c = line.Split('\t');
        string op = c[0], name = c[1];
        // A guard asserts an original body is unchanged and marks it as handled without rewriting
        // it.
        if (op == "guard") {
          Asset a;
          Require(byName.TryGetValue(name, out a) && Sha(Body(src, a)) == c[2],
            "遊戲文字或資源已有更新，需要新版漢化包。 " + name);
          changed.Add(name); continue;
        }
        // For "new" rows the source stays empty and the source name and hash columns are not
        // checked.
        string originalName = c[2]; byte[] original = new byte[0];
        if (op != "new") {
          Asset a;
          Require(byName.TryGetValue(originalName, out a), "找不到原始資源。 " + originalName);
          original = Body(src, a);
          Require(Sha(original) == c[3], "原文或資源內容有變動。 " + originalName);
        }
        // "alias" reuses the source body under a new name, "new" takes the zip entry as is, and
        // "edit" treats the entry as a delta against the source.
        byte[] candidate = op == "alias" ? original : Member(z, c[7]);
        int finalSize = int.Parse(c[5], CultureInfo.InvariantCulture);
        if (op == "edit") candidate = ApplyDelta(original, candidate, finalSize);
        Require(candidate.Length == finalSize && Sha(candidate) == c[4], "繁中資源內容損毀。 " + name);
        // Thirty-two hex characters become 16 bytes, for example "0a" giving 0x0A.
        byte[] finalMd5 = Enumerable.Range(0, 16)
          .Select(i => Convert.ToByte(c[6].Substring(i * 2, 2), 16)).ToArray();
        var replacement = new Asset { Name = name, Size = finalSize, Md5 = finalMd5,
          Replacement = candidate };
        // An edit replaces the body of an existing entry in place, keeping its table order; other
        // ops append a new entry at the end.
        if (op == "edit") {
          byName[name].Replacement = candidate;
          changed.Add(name);
        } else {
          Require(existing.Add(name), "遊戲內已有同名資源。 " + name);
          assets.Add(replacement);
        }
      }
      // Every original resource must be guarded, edited or Opaque, so a pack with unknown extra
      // resources is refused.
      foreach (string name in byName.Keys) Require(changed.Contains(name) || Opaque(name),
        "發現新增的遊戲資源，需要確認新版漢化。 " + name);
      // CreateNew makes an existing stage file fail instead of being overwritten.
      using (var output = new FileStream(stage, FileMode.CreateNew, FileAccess.Write,
        FileShare.None, 1 << 20))
      using (var o = new BinaryWriter(output, Utf, true)) {
        o.Write(prefix); o.Write(header); o.Write(assets.Count);
        // Bodies start after prefix, header, count and every entry. Example: a 1000-byte prefix
        // and names of 10 and 12 bytes give 1000 + 88 + 46 + 48 = 1182.
        long position = prefix.Length + 88L + assets.Sum(x => 4L + Utf.GetByteCount(x.Name) + 32);
        foreach (var a in assets) {
          byte[] nameBytes = Utf.GetBytes(a.Name);
          o.Write(nameBytes.Length); o.Write(nameBytes); o.Write(position);
          // The MD5 is recomputed for replaced bodies, so the MD5 in the table always matches the
          // bytes written.
          int size = a.Replacement != null ? a.Replacement.Length : a.Size;
          o.Write((long)size);
          if (a.Replacement != null) using (var md5 = MD5.Create()) o.Write(md5.ComputeHash(a.Replacement));
          else o.Write(a.Md5);
          position += size;
        }
        // Bodies are written in the same order as the table, so the precomputed offsets line up.
        // Unchanged bodies are checked against their table MD5 as they are copied.
        using (var md5 = MD5.Create())
        foreach (var a in assets) {
          byte[] data = a.Replacement;
          if (data == null) {
            data = Body(src, a);
            Require(md5.ComputeHash(data).SequenceEqual(a.Md5), "原版資源校驗失敗。 " + a.Name);
          }
          o.Write(data);
        }
        // Confirms the written bytes end exactly where the offset arithmetic predicted.
        Require(output.Position == position, "封包長度不符。");
        // The footer length spans from the end of the prefix to the end of the bodies, matching
        // how the input's tablePosition was derived. Flush(true) reaches disk before Run hashes
        // the file.
        o.Write(position - prefix.LongLength); o.Write(Magic); o.Flush(); output.Flush(true);
      }
    }
  }
  /// <summary>
  /// Requires the folder to be library/common/installdir and reads the app manifest from the
  /// library folder. Fails unless the manifest is settled on a numeric build with StateFlags 4 and
  /// no different target build, and no game process is running. Returns a hash of the manifest text
  /// for later comparison.
  /// </summary>
  private static string SteamState(string directory) {
    var dir = new DirectoryInfo(directory);
    Require(dir.Parent != null && dir.Parent.Name.Equals("common", StringComparison.OrdinalIgnoreCase) &&
      dir.Parent.Parent != null, "請選擇 Steam 遊戲資料夾。");
    string manifestPath = Path.Combine(dir.Parent.Parent.FullName, "appmanifest_2159270.acf");
    string manifest = File.ReadAllText(manifestPath);
    // A missing key yields an empty string, because a failed Match has an empty group value.
    Func<string, string> value = key => Regex.Match(manifest, "\"" + key + "\"\\s+\"([^\"]*)\"",
      RegexOptions.IgnoreCase).Groups[1].Value;
    Require(value("appid") == "2159270" && value("installdir")
      .Equals(dir.Name, StringComparison.OrdinalIgnoreCase), "遊戲目錄與 Steam 紀錄不符。");
    string build = value("buildid"), target = value("TargetBuildID");
    Require(Regex.IsMatch(build, "^[0-9]+$") && value("StateFlags") == "4" &&
      (target == "" || target == "0" || target == build), "請先讓 Steam 完成遊戲更新。");
    foreach (var process in Process.GetProcessesByName("kingdoms_of_the_dump"))
      using (process) Require(process.HasExited, "請先關閉 Kingdoms of the Dump。");
    return Sha(Utf.GetBytes(manifest));
  }
  /// <summary>
  /// Existing paths that are reparse points such as symlinks or junctions are refused; paths that
  /// do not exist yet pass.
  /// </summary>
  private static void SafePath(string path) {
    if (File.Exists(path) || Directory.Exists(path))
      Require((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0,
        "此位置是連結，請選擇原始遊戲檔案。");
  }
  /// <summary>
  /// Copies to a temp file in the same folder, verifies it and then moves it, so the backup name
  /// never holds partial content; an existing backup is verified instead.
  /// </summary>
  private static void AtomicBackup(string source, string file, string expected) {
    SafePath(file);
    if (!File.Exists(file)) {
      string temp = Path.Combine(Path.GetDirectoryName(file), Guid.NewGuid().ToString("N") + ".tmp");
      try { File.Copy(source, temp); Require(Hash(temp) == expected, "原始備份驗證失敗。"); File.Move(temp, file); }
      finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    Require(Hash(file) == expected, "現有備份驗證失敗。");
  }
  /// <summary>
  /// The file name holds the patched executable's hash and the content holds its source hash, so
  /// later runs can find the original. An existing record must match exactly.
  /// </summary>
  private static void Record(string path, string value) {
    SafePath(path);
    if (File.Exists(path)) { Require(File.ReadAllText(path) == value, "復原紀錄與原版不同。"); return; }
    string temp = Path.Combine(Path.GetDirectoryName(path), Guid.NewGuid().ToString("N") + ".record");
    try {
      using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write)) {
        byte[] data = Utf.GetBytes(value); output.Write(data, 0, data.Length); output.Flush(true);
      }
      File.Move(temp, path);
    } finally { if (File.Exists(temp)) File.Delete(temp); }
  }
  private static void Run(string directory, bool disable) {
    string exe = Path.Combine(directory, GameExe);
    string data = Path.Combine(directory, ".KingdomsTC");
    string zip = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources.zip");
    SafePath(directory); SafePath(exe); SafePath(data);
    // Snapshot taken before any work, compared again right before and after the swap.
    string steamBefore = SteamState(directory);
    using (var input = File.OpenRead(zip))
    using (var sha = new SHA256Cng()) {
      Require(Hex(sha.ComputeHash(input)) == "1a85155393b16ca9022f20119c475e6b9d677195be2c7097c6f5f8c782609895",
        "請重新下載並完整解壓縮漢化包。");
      input.Position = 0; Directory.CreateDirectory(data);
      string marker = Path.Combine(data, "operation.lock"); SafePath(marker);
      // The lock stays open with FileShare.None until Run ends, so a second concurrent run fails
      // to open it.
      using (new FileStream(marker, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
      using (var z = new ZipArchive(input, ZipArchiveMode.Read)) {
      string current = Hash(exe), source = current, sourceExe = exe;
      string record = Path.Combine(data, current + ".v042.source"); SafePath(record);
      bool hasRecord = File.Exists(record);
      // A recognised patched state switches the source to the original executable it came from.
      if (hasRecord || current == Previous || current == V041 || current == Localized) {
        source = hasRecord ? File.ReadAllText(record) : Original;
        Require(Regex.IsMatch(source, "^[a-f0-9]{64}$"), "原版紀錄有誤。");
        sourceExe = Path.Combine(data, source + ".exe");
        if (!File.Exists(sourceExe) && source == Original) {
          if (current == Previous || current == V041 || current == Localized)
          sourceExe = Path.Combine(directory, "zh-TW-data", "backups", Original + ".exe");
        }
        SafePath(sourceExe);
        Require(File.Exists(sourceExe) && Hash(sourceExe) == source, "找不到符合版本的原版備份，請在 Steam 驗證遊戲檔案。");
        // Enabling an already-patched game does nothing, and so does disabling an unpatched one
        // (next line). Enabling an unpatched game falls through with the game's own executable as
        // source.
        if ((hasRecord || current == Localized) && !disable) { Console.WriteLine("繁體中文已啟用。"); return; }
      } else if (disable) { Console.WriteLine("目前未套用本包，遊戲檔案已保留。"); return; }
      string stage = Path.Combine(data, Guid.NewGuid().ToString("N") + ".stage");
      string receipt = Path.Combine(data, current.Substring(0, 16) + "." + Guid.NewGuid().ToString("N") + ".previous");
      try {
        if (disable) File.Copy(sourceExe, stage);
        else Build(sourceExe, stage, z);
        string result = Hash(stage);
        if (disable) Require(result == source, "復原檔驗證失敗。");
        else {
          // Only the Original source has a known expected output; other sources rely on Build's
          // checks.
          if (source == Original) Require(result == Localized, "漢化檔與已驗證版本不符。");
          // The source executable is backed up and the mapping recorded before the game file is
          // touched.
          AtomicBackup(sourceExe, Path.Combine(data, source + ".exe"), source);
          Record(Path.Combine(data, result + ".v042.source"), source);
        }
        Require(Hash(exe) == current && SteamState(directory) == steamBefore,
          "操作期間遊戲或 Steam 狀態改變。");
        // The stage file becomes the executable, and the previous executable is kept as the
        // receipt.
        File.Replace(stage, exe, receipt, true);
        try {
          Require(Hash(receipt) == current && SteamState(directory) == steamBefore,
            "操作期間發現其他更新，請待 Steam 更新完成後再試。");
          Require(Hash(exe) == result, "寫入後驗證失敗，已保留復原副本。");
        } catch {
          // Restores the receipt only if the executable still holds the file just written.
          if (File.Exists(exe) && Hash(exe) == result) File.Replace(receipt, exe, null, true);
          throw;
        }
        File.Delete(receipt);
        Console.WriteLine(disable ? "已停用繁中，遊戲已恢復原版文字。" : "繁中安裝完成。");
      } finally { if (File.Exists(stage)) File.Delete(stage); }
      }
    }
  }
  /// <summary>
  /// Expects a command and a folder; "enable" and "install" take the same path, and an empty folder
  /// argument prompts for one.
  /// </summary>
  public static int Main(string[] args) {
    try {
      Require(args.Length == 2 && (args[0] == "enable" || args[0] == "disable" || args[0] == "install"),
        "請使用一鍵安裝、停用或啟用。");
      string directory = args[1];
      if (string.IsNullOrWhiteSpace(directory)) {
        Console.WriteLine("請輸入含有 kingdoms_of_the_dump.exe 的 Steam 遊戲資料夾路徑：");
        directory = Console.ReadLine();
      }
      Require(!string.IsNullOrWhiteSpace(directory), "尚未選擇遊戲資料夾。");
      // Surrounding spaces and quotes are removed before the folder path is made absolute.
      Run(Path.GetFullPath(directory.Trim().Trim('"')), args[0] == "disable");
      return 0;
    } catch (Exception e) { Console.Error.WriteLine("操作未完成。" + e.Message); return 1; }
  }
}
