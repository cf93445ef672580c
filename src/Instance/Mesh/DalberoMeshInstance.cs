namespace Melmedex.Artemis.Proxy.Dalbero.Instance.Mesh;

#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using Melmedex.Artemis.Common.Util;

#endregion

/// <inheritdoc />
internal class DalberoMeshInstance : IDalberoMeshInstance
{
    /// <inheritdoc />
    public Guid Id { get; }

    /// <inheritdoc />
    public Guid DalberoInstanceId { get; private set; }

    private readonly string _outputFolder;

    /// <summary>
    /// Initializes a new instance of the <see cref="DalberoMeshInstance"/> class.
    /// </summary>
    /// <param name="id">The unique identifier of this instance.</param>
    /// <param name="outputFolder">The folder path that the instance should read to/write from.</param>
    public DalberoMeshInstance(Guid id, string outputFolder)
    {
        Id = id;
        _outputFolder = outputFolder;

        // Parse out id for which dalbero instance this mesh is linked to (if specified)
        var metaFile = Path.Combine(_outputFolder, "mesh.ini");
        // Without mesh.ini or an "instance" key, DalberoInstanceId keeps its default value.
        if (File.Exists(metaFile) && IniUtil.ReadFile(metaFile).TryGetValue("instance", out var instanceId))
        {
            // Guid.Parse throws on a malformed value, so a corrupt meta file makes construction
            // fail.
            DalberoInstanceId = Guid.Parse(instanceId);
        }
    }

    /// <inheritdoc />
    public void LinkDalberoInstance(Guid instanceId)
    {
        // Set before the file is written; if the write throws, memory and disk disagree.
        DalberoInstanceId = instanceId;

        // Create meta file pointing to instance
        var metaFile = Path.Combine(_outputFolder, "mesh.ini");
        if (File.Exists(metaFile))
        {
            // Removed first so the rewritten file holds only the new link.
            File.Delete(metaFile);
        }

        // The "N" format writes 32 hex digits without hyphens, which Guid.Parse in the constructor
        // reads back.
        IniUtil.WriteFile(
            new Dictionary<string, string>() { { "instance", instanceId.ToString("N") } }, metaFile);
    }

    /// <inheritdoc />
    public void Dispose()
    {
    }
}
