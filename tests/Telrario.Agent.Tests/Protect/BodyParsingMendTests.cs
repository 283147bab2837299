using System.Collections.Generic;
using System.Linq;
using LanlaTra.Product.Shared.BodyParsing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LanlaTra.Product.Protect.Tests
{
    public class BodyParsingMendTests
    {
        [Fact]
        public void Json_property_names_from_the_body_are_inputs()
        {
            var body = JObject.Parse("{\"nickNameOfUser\":\"ann\"}");
            var result = new List<BodyParsingInput>();

            Assert.True(JTokenReflection.ProcessJsonToken(body, result, false));

            Assert.Contains(result, i => i.Name == "Property" && i.Value == "nickNameOfUser");
        }
    }
}
