/*
 * Uploads the chosen bodies of a topology as geometry primitives over gRPC, then streams their
 * vertex and facet data. Send runs these steps in a fixed order. The mapper picks bodies and
 * builds requests, CreatePrimitives streams the requests and collects the created primitives, and
 * bodies are paired with the responses by position. Vertex chunks and then facet chunks are
 * written for each pair. Primitives must exist before their chunks are written, because each chunk
 * is built from the returned primitive.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Api.Fdtd.V0;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using static Melmedex.Artemis.Proxy.Dalbero.Grpc.FdtdServiceClientExtensions;

namespace Melmedex.Artemis.Proxy.Dalbero.Mapping.Primitive
{
    internal class GeometryPrimitiveWriter
    {
        private readonly ISet<ITopologyView> _topology;
        private readonly IMaterialTrackingUtils _utils;
        private readonly ILogger _logger;

        public GeometryPrimitiveWriter(ISet<ITopologyView> topology,
                                       IMaterialTrackingUtils utils,
                                       ILogger logger)
        {
            _topology = topology;
            _utils = utils;
            _logger = logger;
        }

        public async Task<IEnumerable<(IBodyView View, GeometryPrimitive Primitive)>> Send(FdtdService.FdtdServiceClient client, Project project)
        {
            var mapper = new GeometryPrimitiveMapper(_utils);
            var (bodies3d, primitiveRequests) = mapper.Map(_topology, project);

            var dalberoPrimitives = await CreatePrimitives(client, primitiveRequests);

            // Pairing is by position, so it holds only if the server answers each request once and
            // in request order. Zip stops at the shorter list, dropping any unmatched bodies or
            // primitives.
            var zipped = bodies3d.Zip(dalberoPrimitives, (View, Primitive) => (View, Primitive)).ToList();

            // All vertex chunks are written before any facet chunk.
            await SendVertices(client, zipped);
            await SendIndices(client, zipped);

            return zipped;
        }

        private static async Task<List<GeometryPrimitive>> CreatePrimitives(FdtdService.FdtdServiceClient client,
                                                                            IEnumerable<CreateGeometryPrimitiveRequest> primitiveRequests)
        {
            var dalberoPrimitives = new List<GeometryPrimitive>();
            // The using block disposes the gRPC call once all responses have been read.
            using (var stream = client.CreateGeometryPrimitives())
            {
                foreach (var p in primitiveRequests)
                {
                    await stream.RequestStream.WriteAsync(p);
                }

                // All requests are written and the request side is completed before any response
                // is read, so responses are collected only after the whole batch is sent.
                await stream.RequestStream.CompleteAsync();

                while (await stream.ResponseStream.MoveNext())
                {
                    var created = stream.ResponseStream.Current;
                    dalberoPrimitives.Add(created);
                }
            }

            return dalberoPrimitives;
        }

        private async Task SendVertices(FdtdService.FdtdServiceClient client, IEnumerable<(IBodyView View, GeometryPrimitive Primitive)> zipped)
        {
            // Vertex chunks are built with an empty set of tessellation observers.
            var pointChunkMatrixes = zipped.Select(p => GeometryConverter.MakeVerticesChunk(p.Primitive, p.View, Enumerable.Empty<ITessellationObserver>()));
            foreach (var pointChunkMatrix in pointChunkMatrixes)
            {
                await client.WriteTripletChunkAsync(pointChunkMatrix, _logger);
            }
        }

        private async Task SendIndices(FdtdService.FdtdServiceClient client, IEnumerable<(IBodyView View, GeometryPrimitive Primitive)> zipped)
        {
            // Every paired body must implement ITopologyView.WithFaces; otherwise the explicit
            // cast throws InvalidCastException.
            var facetChunkMatrixes = zipped.Select(p => GeometryConverter.MakeFacetChunk(p.Primitive, ((ITopologyView.WithFaces)p.View).Faces));
            foreach (var facetChunkMatrix in facetChunkMatrixes)
            {
                await client.WriteChunkAsync(facetChunkMatrix, _logger);
            }
        }
    }
}
