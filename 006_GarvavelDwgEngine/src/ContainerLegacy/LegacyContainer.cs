namespace Garvavel.DwgEngine.ContainerLegacy {
/// <summary>Opens a legacy-format file with the container for its version.</summary>
internal sealed class LegacyContainer {
    public static IDwgContainer Open(string path) {
        string ver = DwgContainer.ReadVersion(path);
        // Only these two versions open here. Any other version, including AC1018, is refused.
        if (ver == "AC1015") return Ac15Container.Open(path);
        if (ver == "AC1021") return Ac21Container.Open(path);
        throw new DwgUnsupportedException("LegacyContainer does not handle " + ver);
    }
    }
}
