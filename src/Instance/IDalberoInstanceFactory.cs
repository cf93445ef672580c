/*
 * Declares an asynchronous factory that creates a dalbero instance from an id, persisted and log
 * directories, a core count and an optional UI flag that defaults to false.
 */
using Melmedex.Artemis.Module.Contracts.Instances;
using Microsoft.Extensions.Logging;

using System;
using System.Threading.Tasks;

namespace Melmedex.Artemis.Proxy.Dalbero.Instance
{
    public interface IDalberoInstanceFactory
    {
        Task<IDalberoInstance> Create(ILoggerFactory loggerFactory, Guid id, string persistedDirectory, string logdirectory, int numberOfCores, bool showUi = false);
    }
}
