/*
 * Copies user data once from an old directory into a new one, file by file, never overwriting, and
 * collects I/O errors instead of throwing. MigrateIfNeeded checks the marker and whether the two
 * paths are the same, creates the target, and then filters the top-level entries. Directories go
 * to CopyDirectory, which recurses, and files go to CopyFileIfMissing. All three helpers append to
 * one shared error list. The marker is written only when that list stays empty, so a failed run is
 * retried in full on the next call.
 */
namespace FenvoLia.Core.Storage;

/// <summary>
/// 旧数据迁移：把旧版数据目录中的 user data 一次性拷贝进新的按用户数据目录。
/// 它是**纯文件操作**：路径由调用方显式传入，不依赖任何静态状态，也便于单测。
/// 契约：
/// <list type="number">
/// <item>拷贝以文件为粒度，只在目标侧"缺这个文件"时拷；已存在的文件一律跳过（绝不覆盖）。</item>
/// <item>目录级名单 <see cref="SkipDirs"/> 里的子树跳过；<see cref="SkipFiles"/>：旧安装器残留 / 下载缓存；
///  <see cref="SkipExtensions"/>：可执行文件、日志、临时文件等。</item>
/// <item>拷贝过程中的任何 <see cref="IOException"/> / <see cref="UnauthorizedAccessException"/>
///  被收集进返回值的 <see cref="Outcome.Errors"/>，但不中断。</item>
/// </list>
/// 幂等：成功后写一个 marker（<c>&lt;dataDir&gt;\legacy-migrated.txt</c>），下次调用直接返回
/// <see cref="MigrationResult.AlreadyDone"/>。
/// </summary>
public static class LegacyDataMigration
{
    public enum MigrationResult
    {
        /// marker 已存在，或旧目录与新目录是同一个位置。
        AlreadyDone,

        /// 旧目录根本不存在（新用户 / 首装 / 已清理旧数据）。
        NothingToMigrate,

        /// 本次完成了迁移扫描且没有错误。
        Migrated,

        /// 目标目录建不出来、旧目录列不出来、拷贝中有错误，或 marker 写不进去。
        Failed,
    }

    /// <param name="Result">迁移结果分类。</param>
    /// <param name="CopiedFiles">本次实际拷贝的文件数（含子目录）。</param>
    /// <param name="Errors">非致命错误清单（单个文件级），调用方一般只记日志。</param>
    public sealed record Outcome(MigrationResult Result, int CopiedFiles, IReadOnlyList<string> Errors);

    /// 幂等 marker：存在的话下次直接返回 <see cref="MigrationResult.AlreadyDone"/>。
    public const string MarkerFileName = "legacy-migrated.txt";

    /// 目录级跳过名单（不拷贝子树）。
    private static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "current", "packages", "Assets", "Props", "Clips",
        "runtimes",
    };

    /// 单文件级跳过名单：旧安装器残留 / 下载包缓存，跨版本迁了也没用还占地方。
    private static readonly HashSet<string> SkipFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "Update.exe", "velopack.log", "dev.cmd", ".portable", "sq.version",
    };

    /// 可执行文件 / 日志 / 临时文件 / 安装包不进迁移清单。
    private static readonly HashSet<string> SkipExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".pdb", ".log", ".tmp", ".nupkg",
    };

    /// <summary>
    /// 把 <paramref name="legacyDir"/>（旧数据目录）的 user data 拷进 <paramref name="dataDir"/>
    /// （新的按用户数据目录）。
    /// 幂等；本方法**不抛**（所有 I/O 异常进 <see cref="Outcome.Errors"/>）以免阻塞启动流程。
    /// </summary>
    public static Outcome MigrateIfNeeded(string legacyDir, string dataDir)
    {
        // Passed by reference into every helper; its count at the end decides whether the marker
        // is written.
        var errors = new List<string>();
        var marker = Path.Combine(dataDir, MarkerFileName);
        if (File.Exists(marker))
        {
            return new Outcome(MigrationResult.AlreadyDone, 0, errors);
        }

        // 两条路径等同时不算"旧数据"：自己拷给自己没有意义。
        if (string.Equals(
            Path.GetFullPath(legacyDir).TrimEnd('\\', '/'),
            Path.GetFullPath(dataDir).TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase))
        {
            // No marker is written on this path, so the full-path comparison runs again on every
            // call.
            return new Outcome(MigrationResult.AlreadyDone, 0, errors);
        }

        try
        {
            // Succeeds without change if the directory already exists.
            Directory.CreateDirectory(dataDir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            errors.Add($"create {dataDir}: {ex.Message}");
            return new Outcome(MigrationResult.Failed, 0, errors);
        }

        // The check runs only after dataDir exists, so the marker below has a directory to land
        // in.
        if (!Directory.Exists(legacyDir))
        {
            // 新用户 / 首装 / 根本没旧数据：也落 marker，下次启动直接走 AlreadyDone，免得反复扫描。
            if (!TryWriteMarker(marker, "fresh", errors))
            {
                return new Outcome(MigrationResult.Failed, 0, errors);
            }

            return new Outcome(MigrationResult.NothingToMigrate, 0, errors);
        }

        var copied = 0;
        IEnumerable<string> entries;
        try
        {
            // 先把顶层条目名单物化，再逐个处理：让行为不受文件系统枚举时序影响。
            entries = Directory.EnumerateFileSystemEntries(legacyDir).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            errors.Add($"list {legacyDir}: {ex.Message}");
            return new Outcome(MigrationResult.Failed, 0, errors);
        }

        // The skip sets are checked only here, for direct children of legacyDir; CopyDirectory
        // copies everything beneath a kept subdirectory without filtering.
        foreach (var path in entries)
        {
            var name = Path.GetFileName(path);
            if (Directory.Exists(path))
            {
                if (SkipDirs.Contains(name))
                {
                    continue;
                }

                copied += CopyDirectory(path, Path.Combine(dataDir, name), errors);
            }
            else
            {
                // GetExtension keeps the leading dot, so "app.exe" yields ".exe" and matches
                // SkipExtensions; names such as "dev.cmd" are caught only by SkipFiles.
                if (SkipFiles.Contains(name) || SkipExtensions.Contains(Path.GetExtension(name)))
                {
                    continue;
                }

                // True only for an actual copy, so files already present in dataDir add nothing to
                // the count.
                if (CopyFileIfMissing(path, Path.Combine(dataDir, name), errors))
                {
                    copied++;
                }
            }
        }

        // 有错误就不落 marker，下次启动再试一次。
        if (errors.Count > 0)
        {
            // A retry is harmless, because files copied this time already exist next time and are
            // skipped rather than duplicated.
            return new Outcome(MigrationResult.Failed, copied, errors);
        }

        if (!TryWriteMarker(marker, $"from {legacyDir}, {copied} files", errors))
        {
            return new Outcome(MigrationResult.Failed, copied, errors);
        }

        // Errors is empty on this path.
        return new Outcome(
            MigrationResult.Migrated,
            copied,
            errors);
    }

    /// <summary>递归拷贝一个目录；返回本次拷贝的<b>文件数</b>。非致命错误进 errors、不中断。</summary>
    private static int CopyDirectory(string src, string dst, List<string> errors)
    {
        // One try covers the whole directory, so a failure while creating dst or enumerating src
        // stops the rest of that directory. The files counted so far are still returned, and a
        // nested call's failure is caught inside that call.
        var copied = 0;
        try
        {
            Directory.CreateDirectory(dst);
            foreach (var filePath in Directory.EnumerateFiles(src))
            {
                if (CopyFileIfMissing(filePath, Path.Combine(dst, Path.GetFileName(filePath)), errors))
                {
                    copied++;
                }
            }

            // Files are copied before subdirectories; each child gets its own recursive call, and
            // that call's count is added here.
            foreach (var childDir in Directory.EnumerateDirectories(src))
            {
                copied += CopyDirectory(childDir, Path.Combine(dst, Path.GetFileName(childDir)), errors);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            errors.Add($"dir {src}: {ex.Message}");
        }

        return copied;
    }

    /// <summary>
    /// 单文件拷贝。**只在目标侧缺这个文件时拷**（绝不覆盖）；返回 true 表示本次真拷了。
    /// 目标已存在 -> false；拷失败 -> false 且错误进 errors（不抛）。
    /// 与 <see cref="CopyDirectory"/> 是共享 helper，供两处的递归拷贝复用。
    /// </summary>
    private static bool CopyFileIfMissing(string src, string dst, List<string> errors)
    {
        // Checked first, so an existing target costs no copy attempt and is not an error.
        if (File.Exists(dst))
        {
            return false;
        }

        try
        {
            // overwrite=false：万一目标恰好被其它路径抢先建出来了也不会被新拷的盖掉。
            File.Copy(src, dst, overwrite: false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If the copy failed but the target now exists, another writer created it in the
            // meantime; this counts as a skip, not a failure.
            if (File.Exists(dst))
            {
                return false; // 抢建竞争：后写的也是 user data，不视为失败
            }

            errors.Add($"file {src}: {ex.Message}");
            return false;
        }
    }

    private static bool TryWriteMarker(string marker, string note, List<string> errors)
    {
        try
        {
            // The content is a UTC round-trip timestamp plus the note, for example "from C:\old,
            // 12 files"; MigrateIfNeeded only checks that the file exists.
            File.WriteAllText(marker, $"{DateTimeOffset.UtcNow:O} {note}\n");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed marker write makes the caller return Failed even if every file was copied.
            errors.Add($"marker: {ex.Message}");
            return false;
        }
    }
}
