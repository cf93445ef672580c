/*
 * Sends one port to the FDTD service by creating it, applying its excitation, then writing the
 * port face's vertices, facets and the vertex indices nominated for its two edges. The constructor
 * resolves the face from the port's second location and builds one EdgeObserver for each of the
 * first two edges of its first location, all bound to that face's reference id. Send awaits each
 * service call in turn so that later steps can use the created port.
 */
using Melmedex.Api.Fdtd.V0;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Proxy.Dalbero.Grpc;
using Melmedex.Artemis.Proxy.Module.Contracts.Contexts;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions.Specialized;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Melmedex.Artemis.Proxy.Dalbero.Mapping.Ports
{
    internal class PortWriter
    {
        private readonly Port _dto;
        private readonly ILogger _logger;

        private readonly ITessellationObserver _edgeObserver1;
        private readonly ITessellationObserver _edgeObserver2;

        private readonly IFaceView _portFaceTessView;

        public PortWriter(SolveContext context, Port dto, ILogger logger)
        {
            _dto = dto;
            _logger = logger;

            // The face must be resolved first because both edge observers are given its reference
            // id.
            _portFaceTessView = dto.FindFaceTessellation(context.Geometry);
            (_edgeObserver1, _edgeObserver2) = MakeObservers(context.Geometry, dto, _portFaceTessView);
        }

        /// <summary>
        /// Yields the first edge observer, then the second, which is the same order used for the
        /// nominated chunk.
        /// </summary>
        public IEnumerable<ITessellationObserver> Observers
        {
            get
            {
                yield return _edgeObserver1;
                yield return _edgeObserver2;
            }
        }

        public async Task Send(Project project, FdtdService.FdtdServiceClient client, SimulationEntityMap map)
        {
            // create the port
            var request = PortDataMapper.Map(_dto, project);
            // The service-assigned name is stored against the port's object id. The returned port,
            // not the request, feeds every later step.
            var createdPort = await client.CreateFdtdPortAsync(request);
            map.Set(_dto.ObjectId, createdPort.Name);

            // update the port
            var mappedPort = PortExcitationDataMapper.Map(createdPort, _dto);
            await client.UpdateFdtdPortAsync(mappedPort);

            // set the vertex
            var vertexChunk = GeometryConverter.MakeVerticesChunk(createdPort, _portFaceTessView, Observers);
            await client.WriteTripletChunkAsync(vertexChunk, _logger);

            // set the facets
            var facetsChunk = GeometryConverter.MakeFacetChunk(createdPort, _portFaceTessView);
            await client.WriteChunkAsync(facetsChunk, _logger);

            // set the nominated verts
            var edge1MappedVertIDs = _edgeObserver1.MappedCoords.Select(t => t.index).ToList();
            var edge2MappedVertIDs = _edgeObserver2.MappedCoords.Select(t => t.index).ToList();
            var nominatedChunk = GeometryConverter.MakeNominatedChunk(createdPort, edge1MappedVertIDs, edge2MappedVertIDs);
            await client.WriteChunkAsync(nominatedChunk, _logger);
        }

        private static (ITessellationObserver, ITessellationObserver) MakeObservers(IGeometryView geometry, Port port, IFaceView face)
        {
            // Only the first two edges are used: with fewer than two, the list indexer throws
            // ArgumentOutOfRangeException, and any extra edges are ignored.
            var edges = geometry.GetLocationView(port.Location).OfType<IEdgeView>().ToList();

            // watch the first edge
            var edgeObserver1 = new EdgeObserver(
                edges[0],
                face.Reference.Id);

            // watch the seecond edge
            var edgeObserver2 = new EdgeObserver(
                edges[1],
                face.Reference.Id);

            return (edgeObserver1, edgeObserver2);
        }
    }
}
