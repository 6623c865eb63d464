using System.Diagnostics;
using System.IO;

namespace RAMDash.Services;

/// <summary>
/// キャッシュフォルダをディレクトリジャンクション（mklink /J）に置き換える・戻す。
/// </summary>
public class JunctionService
{
    /// <summary>
    /// A junction whose target is gone still counts, so a broken redirect can be found and repaired.
    /// </summary>
    public bool IsJunction(string path) => new DirectoryInfo(path).LinkTarget != null;

    public bool IsTargetAccessible(string path) =>
        new DirectoryInfo(path).ResolveLinkTarget(returnFinalTarget: false)?.Exists == true;

    /// <summary>
    /// フォルダをキャッシュごと削除し、同じパスに target へのジャンクションを作る。target は呼び出し側が作成する。
    /// </summary>
    public void ReplaceDirectoryWithJunction(string path, string target)
    {
        if (Directory.Exists(path))
            Directory.Delete(path, recursive: true);
        CreateJunction(path, target);
    }

    /// <summary>
    /// 破損したジャンクションを削除し、ターゲットを作り直してから再作成する。
    /// </summary>
    public void RepairJunction(string path, string target)
    {
        DeleteJunction(path);
        Directory.CreateDirectory(target);
        CreateJunction(path, target);
    }

    /// <summary>
    /// ジャンクションだけを削除する（ターゲットの中身には触れない）。
    /// </summary>
    public void DeleteJunction(string path)
    {
        // Where a link is followed, a broken one fails Directory.Exists and is removed as a file.
        if (Directory.Exists(path))
            Directory.Delete(path, recursive: false);
        else
            File.Delete(path);
    }

    private static void CreateJunction(string path, string target)
    {
        var psi = new ProcessStartInfo("cmd.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in new[] { "/c", "mklink", "/J", path, target })
            psi.ArgumentList.Add(arg);

        using var p = Process.Start(psi) ?? throw new IOException("cmd.exe を起動できません。");
        p.WaitForExit();
        if (p.ExitCode != 0)
            throw new IOException($"ジャンクションの作成に失敗しました (exit={p.ExitCode}): {path} → {target}");
    }
}
