using System.Linq;
using System.Text;
using Xunit;

namespace LanlaTra.Product.Assess.Tests
{
    /// <summary>
    /// The character positions StringBuilder.Replace touches, found across the builder's chunks,
    /// which is what moves tags when tainted text is edited in a StringBuilder.
    /// </summary>
    public class StringBuilderTagHelperTests
    {
        [Fact]
        public void ReplacedCharactersAreFoundAcrossChunks()
        {
            var sb = new StringBuilder("a-b", 3);
            sb.Append(new string('x', 40));
            sb.Append("-c-");

            var indexes = StringBuilderTagHelper.ReplaceCharIndexes(sb, '-', 0, sb.Length).ToList();

            Assert.Equal(new[] { 1, 43, 45 }, indexes);
        }

        [Fact]
        public void AMatchStartingInsideAFailedPartialMatchIsFound()
        {
            var sb = new StringBuilder("aa", 2);
            sb.Append("ab");

            var indexes = StringBuilderTagHelper.ReplaceStringIndexes(sb, "aab", 0, sb.Length).ToList();

            Assert.Equal(new[] { 1 }, indexes);
        }
    }
}
