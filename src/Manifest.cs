namespace EvroNex;

// manifest.json del servidor: {"version": "1.2", "files": [{"path": "Data/common.dat", "size": 123, "sha256": "…"}]}
public class Manifest
{
    public string Version { get; set; } = "";
    public List<ManifestFile> Files { get; set; } = new();
}

public class ManifestFile
{
    public string Path { get; set; } = "";    // relativa a la carpeta del juego, separada por '/'
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";  // hex
}
