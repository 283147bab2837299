using System.Collections.Generic;
using System.Linq;
using LanlaTra.Product.Shared.BodyParsing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LanlaTra.Product.Protect.Tests
{
    public class BodyParsingTests
    {
        [Fact]
        public void Json_property_names_from_the_body_are_inputs()
        {
            var body = JObject.Parse("{\"nickNameOfUser\":\"ann\"}");
            var result = new List<BodyParsingInput>();

            Assert.True(JTokenReflection.ProcessJsonToken(body, result, false));

            Assert.Contains(result, i => i.Name == "Property" && i.Value == "nickNameOfUser");
        }

        public class Comment
        {
            public object Text { get; set; }
        }

        [Fact]
        public void A_string_held_by_a_property_declared_as_object_is_an_input()
        {
            using var reflection = new TypeReflection(new PropAndFieldInfoCache(), LanlaTra.Product.Assess.Tests.AssessTestConfig.Create(), false);

            var result = reflection.ProcessModelObject(new Comment { Text = "hello" }, false, "comment");

            Assert.Contains(result, i => i.Name == "Text" && i.Value == "hello");
        }

        public record Address(string Street);

        public class Order
        {
            public Address Billing { get; set; }
            public Address Shipping { get; set; }
        }

        [Fact]
        public void Two_equal_but_distinct_objects_are_both_walked()
        {
            using var reflection = new TypeReflection(new PropAndFieldInfoCache(), LanlaTra.Product.Assess.Tests.AssessTestConfig.Create(), false);

            var result = reflection.ProcessModelObject(new Order { Billing = new Address("Main St"), Shipping = new Address("Main St") }, false, "order");

            Assert.Contains(result, i => i.ObjectGraphPath == "Order/Billing/Street");
            Assert.Contains(result, i => i.ObjectGraphPath == "Order/Shipping/Street");
        }
    }
}
