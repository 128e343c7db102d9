namespace Kernel.Plugins
{
    /// <summary>
    /// Información extendida del manifiesto del plugin
    /// </summary>
    internal record ManifestEx(string ManifestFileName, Manifest Manifest);
}
