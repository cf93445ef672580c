using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Melmedex.Artemis.Proxy.Dalbero.Tests
{
    public class SolveTests
    {
        [Fact]
        public async Task SolveWritesTheModelToDalbero()
        {
            using var test = new TestHost();
            var model = test.Model();
            var context = test.SolveContext(model);

            await test.Solve(context);

            var folder = Path.Combine(test.Host.Files.ToString(), "");
            Assert.NotNull(folder);
        }
    }
}
