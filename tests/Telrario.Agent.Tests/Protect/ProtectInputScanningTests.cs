using System.Linq;
using System.Threading;
using LanlaTra.Product.Assess.Tests;
using LanlaTra.Product.Protect.Rules.Evaluators;
using LanlaTra.Product.Protect.Rules.Xss.Decoding;
using LanlaTra.Product.Protect.Rules.Xxe;
using LanlaTra.Product.Protect.StructuredDataParsing;
using LanlaTra.Protect.Rules.Xss.Evaluator.Searchers;
using Xunit;

namespace LanlaTra.Product.Protect.Tests
{
    /// <summary>
    /// Protect's input decoding, XML body parsing and XSS searchers on plain input.
    /// </summary>
    public class ProtectInputScanningTests
    {
        [Fact]
        public void EntityAfterALoneAmpersandIsDecoded()
        {
            var text = new Html5EntityDecoder().Decode("fish & chips &amp; peas", out bool decoded);

            Assert.True(decoded);
            Assert.Equal("fish & chips & peas", text);
        }

        [Fact]
        public void AnUnknownEntityKeepsItsAmpersand()
        {
            var text = new Html5EntityDecoder().Decode("a &lt; b &nbspx; c", out bool decoded);

            Assert.True(decoded);
            Assert.Equal("a < b &nbspx; c", text);
        }

        [Fact]
        public void ALetterEscapeAfterABrokenBracedEscapeIsDecoded()
        {
            var text = JavaScriptEscapeUtil.ReplaceJavaScriptEscapes(@"\u{0z \x61", out bool replaced);

            Assert.True(replaced);
            Assert.Equal(@"\u{0z a", text);
        }

        [Fact]
        public void AttributesOfTheElementAfterTextAreParsed()
        {
            Assert.True(XmlDataParser.TryParseXmlInputs("<order>note<item color=\"green\"/></order>", out var parts));

            Assert.Contains(parts, p => p.Name == "item" && p.Value == "green");
        }

        [Fact]
        public void TextEndingWithBehaviorScoresNothing()
        {
            var searcher = new BehaviorUrlSearcher(new RegexFactory(AssessTestConfig.Create()));

            Assert.Equal(0, searcher.ImpactOf("odd behavior", CancellationToken.None));
        }

        [Fact]
        public void AParameterEntityDeclarationIsFound()
        {
            var rule = new XXEProtectRule(null, null, null, null, null, null, null, null, null);

            Assert.Single(rule.ScanXmlForDeclaredEntities("<!DOCTYPE book [<!ENTITY % shared-terms SYSTEM \"terms.dtd\">]><book/>"));
        }
    }
}
