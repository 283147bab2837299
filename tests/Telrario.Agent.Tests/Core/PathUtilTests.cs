using LanlaTra.Utilities;
using Xunit;

namespace Telrario.Agent.Tests.Core
{
    public class PathUtilTests
    {
        [Fact]
        public void File_extension_of_a_url_with_a_query_is_taken_after_the_host()
        {
            Assert.Equal(".aspx", PathUtil.GetFileExtension("http://www.example.com/page.aspx?id=1"));
        }

        [Fact]
        public void File_extension_with_a_query_is_taken_from_the_last_period_of_the_path()
        {
            Assert.Equal(".js", PathUtil.GetFileExtension("/lib.v1/app.js?v=2"));
        }

        [Fact]
        public void A_trailing_parent_component_is_resolved()
        {
            Assert.Equal("/var/www/", PathUtil.ResolveCurrentAndParentComponents("/var/www/app/..", '/'));
        }
    }
}
