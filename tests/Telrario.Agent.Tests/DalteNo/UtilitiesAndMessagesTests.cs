using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using DalteNo.Utilities.AhoCorasick;
using Xunit;

namespace Telrario.Agent.Tests.DalteNo
{
    public class UtilitiesAndMessagesTests
    {
        [Fact]
        public void Event_properties_read_back_from_xml_with_the_elements_after_them()
        {
            var serializer = new XmlSerializer(typeof(MethodEvent));
            var written = new StringWriter();
            serializer.Serialize(written, new MethodEvent
            {
                signature = "S",
                Properties = new EventBaseProperties(new Dictionary<string, string> { ["a"] = "1", ["b"] = "2" }),
                InputOriginSources = new[] { new InputOriginSource { Name = "q" } }
            });

            var read = (MethodEvent)serializer.Deserialize(new StringReader(written.ToString()));

            Assert.Equal(new Dictionary<string, string> { ["a"] = "1", ["b"] = "2" }, read.Properties.Properties);
            Assert.Equal("q", Assert.Single(read.InputOriginSources).Name);
        }

        [Fact]
        public void Searcher_finds_a_word_added_later_that_is_a_longer_suffix_of_another()
        {
            var searcher = new AhoCorasickStringSearcher("abc", "c");
            searcher.Add(new[] { "bc" });

            Assert.Equal(new[] { "abc", "bc", "c" }, searcher.Search("abc").Select(m => m.Word).OrderBy(w => w));
        }

        [Fact]
        public void Adjacent_numeric_segments_are_all_normalized()
        {
            Assert.Equal("/a/{n}/{n}/b", UrlUtil.NormalizeURI("/a/1/2/b"));
        }

        [Fact]
        public void Target_framework_with_a_two_digit_major_version_is_parsed()
        {
            Assert.True(new TargetFrameworkVersionParser().TryParse(".NETCoreApp,Version=v10.0", out var version));
            Assert.Equal(new System.Version(10, 0), version);
        }

        [Fact]
        public void Type_found_in_one_assembly_is_not_given_for_a_lookup_in_another()
        {
            var provider = new global::LanlaTra.Utilities.Reflection.TypeProvider();
            var name = typeof(UtilitiesAndMessagesTests).ToString();

            Assert.True(provider.TryGetTypeByName(name, "Telrario.Agent.Tests", out _));
            Assert.False(provider.TryGetTypeByName(name, "Telrario.Agent", out _));
        }
    }
}
