namespace Melmedex.Artemis.Proxy.Dalbero.Instance;

#region Using Directives

using System;
using System.Threading.Tasks;
using Melmedex.Artemis.Common.Attributes;
using Microsoft.Extensions.Logging;

#endregion

/// <inheritdoc cref="IDalberoInstanceFactory"/>
public class DalberoInstanceFactory : IDalberoInstanceFactory
{
    /// <inheritdoc/>
    public async Task<IDalberoInstance> Create(ILoggerFactory loggerFactory, Guid id, string persistedDirectory, string logdirectory, int numberOfCores, bool showUi = false) =>
        await DalberoInstance.Create(loggerFactory, id, persistedDirectory, logdirectory, numberOfCores, showUi);
}
