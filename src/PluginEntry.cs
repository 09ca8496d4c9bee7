/*
 * On AutoCAD load, hashes the plugin's own assembly file with SHA-256 and starts a named-pipe
 * endpoint built from that digest. On unload, it stops, disposes and clears the endpoint.
 */
using System;
using System.Security.Cryptography;
using Autodesk.AutoCAD.Runtime;

namespace CalbeZa.AutoCAD2025;

public sealed class PluginEntry : IExtensionApplication
{
    private NamedPipeEndpoint? _endpoint;

    public void Initialize()
    {
        _endpoint = new NamedPipeEndpoint(GetLoadedAssemblySha256());
        _endpoint.Start();
    }

    private static string GetLoadedAssemblySha256()
    {
        string location = typeof(PluginEntry).Assembly.Location;
        if (string.IsNullOrWhiteSpace(location) || !File.Exists(location))
            throw new InvalidOperationException("The loaded AutoCAD plugin assembly path is unavailable.");
        using FileStream stream = File.OpenRead(location);
        // Yields 64 lowercase hex characters for the 32-byte digest.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    public void Terminate()
    {
        _endpoint?.Stop();
        _endpoint?.Dispose();
        _endpoint = null;
    }
}
