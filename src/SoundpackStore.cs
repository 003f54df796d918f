/*
 * Keeps sound packs as subfolders of a per-user application data folder, which the constructor
 * creates. Import checks an archive, extracts it to a fresh temp folder, validates its config.json
 * and moves that config's folder into place under the pack's Id. LoadAll reads every subfolder
 * back through Load, dropping those without a readable config, and Remove deletes a pack's folder.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Runtime.InteropServices;

namespace BooomKeys.Windows;

sealed class SoundpackStore
{
    public string Root { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BooomKeys", "Soundpacks");

    public SoundpackStore()
    {
        Directory.CreateDirectory(Root);
    }

    public List<InstalledPack> LoadAll() => Directory.EnumerateDirectories(Root)
        .Select(Load).Where(x => x is not null).Cast<InstalledPack>().ToList();

    public InstalledPack Import(string archive)
    {
        if (!archive.EndsWith(".booomkeys", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(Language.T("请选择 .booomkeys 音效包文件", "Please select a .booomkeys sound pack file", ".booomkeys 音效包ファイルを選択してください", ".booomkeys 사운드팩 파일을 선택하세요", "Seleccione un archivo de paquete de sonido .booomkeys", "Veuillez sélectionner un fichier de pack sonore .booomkeys", "Bitte wählen Sie eine .booomkeys-Soundpaket-Datei aus"));
        // This caps the compressed file at 500 × 1024 × 1024 = 524,288,000 bytes; SafeExtract
        // limits the unpacked size separately.
        if (new FileInfo(archive).Length > 500L * 1024L * 1024L)
            throw new InvalidDataException(Language.T("音效包超过 500 MB 限制", "Sound pack exceeds the 500 MB limit", "音效包が 500 MB の制限を超えています", "사운드팩이 500 MB 제한을 초과했습니다", "El paquete de sonido supera el límite de 500 MB", "Le pack sonore dépasse la limite de 500 Mo", "Das Soundpaket überschreitet das 500-MB-Limit"));

        var temp = Path.Combine(Path.GetTempPath(), "booomkeys-" + Guid.NewGuid());
        Directory.CreateDirectory(temp);
        try
        {
            SafeExtract(archive, temp);
            // The first config.json found at any depth decides which folder becomes the pack;
            // files outside that folder are discarded with the temp folder.
            var configPath = Directory.EnumerateFiles(temp, "config.json", SearchOption.AllDirectories).FirstOrDefault() ?? throw new InvalidDataException(Language.T("音效包缺少 config.json", "Sound pack is missing config.json", "音效包に config.json がありません", "사운드팩에 config.json이 없습니다", "El paquete de sonido no contiene config.json", "Le pack sonore ne contient pas de config.json", "Im Soundpaket fehlt die config.json"));
            var json = File.ReadAllText(configPath);
            var config = JsonSerializer.Deserialize<SoundpackConfig>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidDataException(Language.T("config.json 无效", "config.json is invalid", "config.json が無効です", "config.json이 유효하지 않습니다", "config.json no es válido", "config.json est invalide", "config.json ist ungültig"));
            // The Id becomes a folder name under Root, so separators, other invalid file-name
            // characters and ".." are refused; "a\b" and "x..y" both fail.
            if (string.IsNullOrWhiteSpace(config.Id) || config.Id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || config.Id.Contains(".."))
                throw new InvalidDataException(Language.T("音效包 ID 无效", "Sound pack ID is invalid", "音效包 ID が無効です", "사운드팩 ID가 유효하지 않습니다", "El ID del paquete de sonido no es válido", "L'ID du pack sonore est invalide", "Die Soundpaket-ID ist ungültig"));
            if (string.IsNullOrWhiteSpace(config.Metadata.Name)) config.Metadata.Name = config.Id;

            var destination = Path.Combine(Root, config.Id);
            var source = Path.GetDirectoryName(configPath)!;
            // New files are staged beside the destination first, so an existing pack with this Id
            // is deleted only after staging succeeds; a leftover .new folder is cleared so the
            // move cannot collide.
            var pending = destination + ".new";
            if (Directory.Exists(pending)) Directory.Delete(pending, true);
            Directory.Move(source, pending);
            if (Directory.Exists(destination)) Directory.Delete(destination, true);
            Directory.Move(pending, destination);
            return new InstalledPack(config, destination);
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the import's result or
            // exception.
            try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
        }
    }

    public void Remove(InstalledPack pack)
    {
        // A folder that is already gone is not an error.
        if (Directory.Exists(pack.Directory)) Directory.Delete(pack.Directory, true);
    }

    static InstalledPack? Load(string dir)
    {
        var configPath = Path.Combine(dir, "config.json");
        // Folders without a top-level config.json are skipped, and read or parse failures below
        // also yield null rather than throwing.
        if (!File.Exists(configPath)) return null;
        try
        {
            var config = JsonSerializer.Deserialize<SoundpackConfig>(File.ReadAllText(configPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
            return new InstalledPack(config, dir);
        }
        catch { return null; }
    }

    static void SafeExtract(string archive, string destination)
    {
        using var zip = ZipFile.OpenRead(archive);
        long total = 0;
        foreach (var entry in zip.Entries)
        {
            // Sums declared uncompressed lengths before writing each entry, so extraction stops at
            // the entry that pushes the total past 1,073,741,824 bytes.
            total += entry.Length;
            if (total > 1024L * 1024L * 1024L) throw new InvalidDataException(Language.T("音效包解压后超过 1 GB 限制", "Sound pack exceeds 1 GB when extracted", "音效包は解凍後に 1 GB の制限を超えます", "사운드팩이 압축 해제 시 1 GB 제한을 초과합니다", "El paquete de sonido supera 1 GB al descomprimirse", "Le pack sonore dépasse 1 Go une fois décompressé", "Das Soundpaket überschreitet 1 GB nach dem Entpacken"));
            var target = Path.GetFullPath(Path.Combine(destination, entry.FullName));
            // The trailing separator makes this a containment test: with destination C:\t, "../x"
            // resolves to C:\x and "../t2/x" to C:\t2\x, and both fail; case is ignored.
            if (!target.StartsWith(Path.GetFullPath(destination) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(Language.T("音效包包含不安全的文件路径", "Sound pack contains an unsafe file path", "音效包に安全でないファイルパスが含まれています", "사운드팩에 안전하지 않은 파일 경로가 포함되어 있습니다", "El paquete de sonido contiene una ruta de archivo no segura", "Le pack sonore contient un chemin de fichier non sécurisé", "Das Soundpaket enthält einen unsicheren Dateipfad"));
            // An empty Name marks a directory entry, whose full name ends in a slash.
            if (string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(target);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Overwrite is on, so a later entry with the same path replaces an earlier one.
                entry.ExtractToFile(target, true);
            }
        }
    }
}
