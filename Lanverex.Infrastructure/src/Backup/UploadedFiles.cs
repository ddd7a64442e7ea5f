using System.IO.Compression;

namespace Lanverex.Infrastructure.Backup;

/// <summary>
/// Archivos subidos que se guardan en la carpeta <c>files</c> de los datos de la aplicación, fuera de la base. El
/// respaldo los empaqueta aparte; al importarlo, la carpeta que existía se aparta a files_anterior y se sustituye por
/// la del paquete.
/// </summary>
public static class UploadedFiles
{
    public const string Folder = "files";
    public const string PreviousFolder = UploadedFiles.Folder + "_anterior";

    /// <summary>
    /// Empaqueta la carpeta files en el zip indicado; false si está vacía o no existe.
    /// </summary>
    public static bool Pack(string dataDirectory, string zipPath)
    {
        var folder = Path.Combine(dataDirectory, Folder);
        // Files in subfolders count too; a tree of empty folders still returns false.
        if (!Directory.Exists(folder) || !Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Any())
        {
            return false;
        }

        if (File.Exists(zipPath))
        {
            // CreateFromDirectory throws if the zip already exists.
            File.Delete(zipPath);
        }

        ZipFile.CreateFromDirectory(folder, zipPath, CompressionLevel.Fastest, includeBaseDirectory: false);
        return true;
    }

    /// <summary>
    /// Reemplaza la carpeta files por la que trae el archivo, apartando la de hoy como files_anterior.
    /// </summary>
    public static void Restore(string dataDirectory, string zipPath)
    {
        var destination = Path.Combine(dataDirectory, Folder);
        var previous = Path.Combine(dataDirectory, PreviousFolder);

        // Only one earlier copy is kept; the previous files_anterior is lost here.
        if (Directory.Exists(previous))
        {
            Directory.Delete(previous, recursive: true);
        }

        if (Directory.Exists(destination))
        {
            Directory.Move(destination, previous);
        }

        // Extraction goes into a new, empty folder.
        Directory.CreateDirectory(destination);
        ZipFile.ExtractToDirectory(zipPath, destination, overwriteFiles: true);
    }
}
