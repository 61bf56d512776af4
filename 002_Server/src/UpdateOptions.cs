/// <summary>
/// Holds an update manifest URL and version, defaulting to empty and zero.
/// </summary>
record UpdateOptions(string ManifestUrl = "", int Version = 0);
