/*
 * Writes one command as JSON to a fixed path only when no command is already waiting there. The
 * data goes to a temp file first and is then moved into place without overwrite.
 */
using System.Text.Json;

namespace DraveVan.PhoneTile;

internal sealed class BridgeCommandFileWriter
{
    private readonly string _path;
    public BridgeCommandFileWriter(string path) { _path = path; }

    public bool TryWrite(object command)
    {
        string? temporaryPath = null;
        try
        {
            if (File.Exists(_path)) return false;
            string? directory = Path.GetDirectoryName(_path);
            if (string.IsNullOrWhiteSpace(directory)) return false;
            Directory.CreateDirectory(directory);
            temporaryPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(command));
            // If another writer created the target after the Exists check, the move throws and the
            // method returns false.
            File.Move(temporaryPath, _path, overwrite: false);
            // Cleared after the move so the finally block does not delete a file that now sits at
            // the target.
            temporaryPath = null;
            return true;
        }
        catch { return false; }
        finally
        {
            if (temporaryPath is not null)
                try { File.Delete(temporaryPath); }
                catch { }
        }
    }
}
