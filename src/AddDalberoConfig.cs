using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace Melmedex.Artemis.Proxy.Dalbero
{
    // Note: Maintaining this for backwards compatability, but one could directly bind to DalberoOptions.ID configuration section
    internal class AddDalberoConfig : IConfigureOptions<DalberoOptions>
    {
        private IConfiguration _configuration;

        public AddDalberoConfig(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public void Configure(DalberoOptions options)
        {
            // If the section is absent, result keeps its defaults, so InstancePerSolve is
            // overwritten with false.
            var result = new DalberoOptions();
            _configuration.Bind(DalberoOptions.ID, result);

            // Only this property is copied; ShowUi and MinimumGridCoordinates keep values set
            // elsewhere.
            options.InstancePerSolve = result.InstancePerSolve;
        }
    }
}
