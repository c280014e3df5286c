/*
 * Exercises the installer against a throwaway Steam library built in the temp folder for each
 * test. Some tests call Main with the console swapped; others reach private static Installer
 * methods by reflection. The constructor writes an app manifest and a game executable holding
 * known text, so later asserts can prove the game file was left untouched.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

// One class, so that the tests that swap the console never run side by side.
public class InstallerTests : IDisposable {
  /// <summary>
  /// Each instance gets its own random folder, which Dispose deletes, so no test sees another's
  /// files.
  /// </summary>
  private readonly string library = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
  private readonly string game, exe;

  public InstallerTests() {
    game = Path.Combine(library, "steamapps", "common", "KingdomsOfTheDump");
    exe = Path.Combine(game, "kingdoms_of_the_dump.exe");
    Directory.CreateDirectory(game);
    Manifest("4", "");
    File.WriteAllText(exe, "original game");
    // Not the released pack, so every job stops at the pack check.
    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources.zip"), "not the pack");
  }
  public void Dispose() { Directory.Delete(library, true); }

  /// <summary>
  /// Rewrites the manifest with the given StateFlags and TargetBuildID while buildid stays "100"; a
  /// TargetBuildID of "100" therefore matches the installed build and "101" does not.
  /// </summary>
  private void Manifest(string stateFlags, string targetBuild) {
    File.WriteAllText(Path.Combine(library, "steamapps", "appmanifest_2159270.acf"),
      "\"AppState\"\n{\n\t\"appid\"\t\t\"2159270\"\n\t\"StateFlags\"\t\t\"" + stateFlags +
      "\"\n\t\"installdir\"\t\t\"KingdomsOfTheDump\"\n\t\"buildid\"\t\t\"100\"\n\t\"TargetBuildID\"\t\t\"" +
      targetBuild + "\"\n}\n");
  }
  /// <summary>
  /// Rethrowing the inner exception lets Assert.Throws see the installer's own exception instead of
  /// the reflection wrapper.
  /// </summary>
  private static object Call(string name, params object[] args) {
    try { return typeof(Installer).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
    catch (TargetInvocationException e) { throw e.InnerException; }
  }
  /// <summary>
  /// Passes only if the call throws an IOException whose message contains the given text.
  /// </summary>
  private static void Refused(string message, string name, params object[] args) {
    Assert.Contains(message, Assert.Throws<IOException>(() => Call(name, args)).Message);
  }
  /// <summary>
  /// Returns Main's exit code with stdout and stderr joined into one string; the finally block
  /// restores the real console even when Main throws.
  /// </summary>
  private static Tuple<int, string> Main(string answer, params string[] args) {
    TextWriter output = Console.Out, error = Console.Error; TextReader input = Console.In;
    var text = new StringWriter();
    Console.SetOut(text); Console.SetError(text); Console.SetIn(new StringReader(answer));
    try { return Tuple.Create(Installer.Main(args), text.ToString()); }
    finally { Console.SetOut(output); Console.SetError(error); Console.SetIn(input); }
  }
  /// <summary>
  /// Returns 0 on success, so the backup test needs a platform where libc resolves.
  /// </summary>
  [DllImport("libc")] private static extern int symlink(string target, string link);

  [Fact]
  public void EnableStopsAtAPackThatIsNotTheReleasedOne() {
    var run = Main("", "install", game);
    Assert.Equal(1, run.Item1);
    Assert.Contains("請重新下載並完整解壓縮漢化包。", run.Item2);
    Assert.Equal("original game", File.ReadAllText(exe));
  }

  [Fact]
  public void ArgumentsNeedAVerbAndAFolder() {
    foreach (var args in new[] { new[] { "remove", game }, new[] { "install" } }) {
      var run = Main("", args);
      Assert.Equal(1, run.Item1);
      Assert.Contains("請使用一鍵安裝、停用或啟用。", run.Item2);
    }
  }

  [Fact]
  public void BlankFolderIsAskedForOnTheConsole() {
    // With a blank folder argument, Main prompts on the console; an empty answer then ends the run
    // with code 1.
    var empty = Main("\n", "enable", " ");
    Assert.Equal(1, empty.Item1);
    Assert.Contains("請輸入含有 kingdoms_of_the_dump.exe 的 Steam 遊戲資料夾路徑：", empty.Item2);
    Assert.Contains("尚未選擇遊戲資料夾。", empty.Item2);
    // The quotes of a pasted path are dropped, so the run reaches the pack check in that folder.
    var quoted = Main("\"" + game + "\"\n", "disable", "");
    Assert.Equal(1, quoted.Item1);
    Assert.Contains("請重新下載並完整解壓縮漢化包。", quoted.Item2);
  }

  [Fact]
  public void SteamStateFollowsTheManifest() {
    var before = (string)Call("SteamState", game);
    // An unchanged manifest yields the same state string, and the next line shows a new
    // TargetBuildID changes it.
    Assert.Equal(before, Call("SteamState", game));
    Manifest("4", "100");
    Assert.NotEqual(before, Call("SteamState", game));
    // The library root and a folder the manifest does not name are both refused.
    Refused("請選擇 Steam 遊戲資料夾。", "SteamState", library);
    string other = Path.Combine(library, "steamapps", "common", "Other");
    Directory.CreateDirectory(other);
    Refused("遊戲目錄與 Steam 紀錄不符。", "SteamState", other);
    Manifest("6", "");
    Refused("請先讓 Steam 完成遊戲更新。", "SteamState", game);
    Manifest("4", "101");
    Refused("請先讓 Steam 完成遊戲更新。", "SteamState", game);
  }

  [Fact]
  public void BackupAndRecordKeepOnlyVerifiedContent() {
    string link = Path.Combine(game, "link.exe");
    Assert.Equal(0, symlink(exe, link));
    Refused("此位置是連結", "SafePath", link);
    File.Delete(link);

    string backup = Path.Combine(library, "backup.exe");
    // A hash that does not match is refused, and the next line checks that nothing was left beside
    // steamapps.
    Refused("原始備份驗證失敗。", "AtomicBackup", exe, backup, new string('0', 64));
    Assert.Equal(new[] { "steamapps" }, Directory.GetFileSystemEntries(library).Select(Path.GetFileName));
    Call("AtomicBackup", exe, backup, Call("Hash", exe));
    Assert.Equal("original game", File.ReadAllText(backup));

    string record = Path.Combine(library, "game.v042.source");
    // Writing identical content twice is accepted and keeps the file as is; different content is
    // refused.
    Call("Record", record, "first");
    Call("Record", record, "first");
    Assert.Equal("first", File.ReadAllText(record));
    Refused("復原紀錄與原版不同。", "Record", record, "second");
  }

  [Fact]
  public void BuildRefusesUnknownFormatsAndOtherEngines() {
    string file = Path.Combine(library, "game.pck");
    File.WriteAllBytes(file, new byte[100]);
    Refused("無法識別遊戲資源格式。", "Build", file, file + ".stage", null);
    // Writes 16 bytes, 100 bytes, the length 100 as a long, then a four-byte value, giving a
    // 128-byte file that passes the format check but not the engine check.
    using (var w = new BinaryWriter(File.Create(file))) {
      w.Write(new byte[16]); w.Write(new byte[100]); w.Write(100L); w.Write(0x43504447u);
    }
    Refused("此版本的遊戲引擎需要新版漢化包。", "Build", file, file + ".stage", null);
  }

  [Fact]
  public void DeltaTargetIsCheckedAndCopiedOut() {
    // Each patch byte is XORed with the matching source byte, so 1^(1^10) gives 10; the extra byte
    // 40 is copied as is. A target length of 3 against this result is refused, and so is an empty
    // patch.
    byte[] source = { 1, 2, 3 }, patch = { 1 ^ 10, 2 ^ 20, 3 ^ 30, 40 };
    Assert.Equal(new byte[] { 10, 20, 30, 40 }, Call("ApplyDelta", source, patch, 4));
    Refused("資源長度不符。", "ApplyDelta", source, patch, 3);
    Refused("無法讀取資源差分。", "ApplyDelta", source, new byte[0], 0);
  }
}
