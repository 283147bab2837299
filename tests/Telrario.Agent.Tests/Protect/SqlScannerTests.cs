using System.Collections.Generic;
using System.Globalization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Product.Protect.Rules.SqlInjection;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.FlowControls;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings;
using LanlaTra.Product.Shared.Antlr;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using Xunit;

namespace LanlaTra.Product.Protect.Tests
{
    /// <summary>
    /// The SQL injection rule's query scanner (used when the native rules library is off): an input
    /// that leaves the token it starts in is an injection, one that stays inside is not.
    /// </summary>
    public class SqlScannerTests
    {
        [Fact]
        public void InputLeavingItsTokenIsReported()
        {
            const string query = "SELECT * FROM users WHERE id = 1 OR 1=1";
            var input = new UserInputDTM { Type = UserInputType.PARAMETER_VALUE, Name = "id", Value = "1 OR 1=1" };

            var injection = Assert.Single(new SqlServerScanner().FindInjections(query, new List<UserInputDTM> { input }));

            Assert.Equal(query.IndexOf("1 OR"), injection.Start);
            Assert.Equal(query.Length, injection.End);
            Assert.Same(input, injection.Input);
            Assert.True(input.Effective);
        }

        [Fact]
        public void HarmlessInputPasses()
        {
            var input = new UserInputDTM { Type = UserInputType.PARAMETER_VALUE, Name = "name", Value = "smith" };

            var found = new SqlServerScanner().FindInjections("SELECT * FROM users WHERE name = 'smith'", new List<UserInputDTM> { input });

            Assert.Empty(found);
            Assert.False(input.Effective);
        }

        [Fact]
        public void InputStartingInsideALongTokenIsReported()
        {
            const string query = "SELECT * FROM users WHERE id = 100000000 OR 1=1";
            var input = new UserInputDTM { Type = UserInputType.PARAMETER_VALUE, Name = "id", Value = "0 OR 1=1" };

            var injection = Assert.Single(new SqlServerScanner().FindInjections(query, new List<UserInputDTM> { input }));

            Assert.Equal(query.IndexOf("0 OR"), injection.Start);
        }

        [Fact]
        public void EmptyInputPasses()
        {
            var input = new UserInputDTM { Type = UserInputType.PARAMETER_VALUE, Name = "name", Value = "" };

            var found = new SqlServerScanner().FindInjections("SELECT * FROM users WHERE name = ''", new List<UserInputDTM> { input });

            Assert.Empty(found);
        }

        [Fact]
        public void BackslashBeforeAQuoteDoesNotHideAnInjection()
        {
            const string query = "SELECT * FROM files WHERE dir = 'C:\\' AND id = 1 OR 1=1";
            var input = new UserInputDTM { Type = UserInputType.PARAMETER_VALUE, Name = "id", Value = "1 OR 1=1" };

            var injection = Assert.Single(new SqlServerScanner().FindInjections(query, new List<UserInputDTM> { input }));

            Assert.Equal(query.IndexOf("1 OR"), injection.Start);
        }

        [Fact]
        public void BackslashDoesNotEscapeAQuoteForPostgres()
        {
            const string query = "SELECT * FROM files WHERE dir = 'C:\\' AND id = 1 OR 2";
            var input = new UserInputDTM { Type = UserInputType.PARAMETER_VALUE, Name = "id", Value = "1 OR 2" };

            var injection = Assert.Single(new PostgresScanner().FindInjections(query, new List<UserInputDTM> { input }));

            Assert.Equal(query.IndexOf("1 OR"), injection.Start);
        }

        [Fact]
        public void InListWithAMatchBeforeAColumnIsTrue()
        {
            var list = new ContainerSqlExpression();
            list.AddExpression(new IntegerConstantSqlExpression { Value = 1 });
            list.AddExpression(new UnknownSqlExpression());
            var condition = new InCondition();
            condition.AddExpression(new IntegerConstantSqlExpression { Value = 1 });
            condition.AddExpression(list);

            Assert.True(Assert.IsType<BooleanConstantSqlExpression>(condition.Reduce()).Value);
        }

        [Fact]
        public void SearchedCaseFallingToAnUnknownElseIsUnknown()
        {
            var when = new WhenControl();
            when.AddExpression(new BooleanConstantSqlExpression { Value = false });
            when.AddExpression(new IntegerConstantSqlExpression { Value = 1 });
            var caseControl = new CaseControl();
            caseControl.AddExpression(when);
            caseControl.AddExpression(new UnknownSqlExpression());

            Assert.IsType<UnknownSqlExpression>(caseControl.Reduce());
        }

        [Fact]
        public void HexLongerThanSixteenDigitsKeepsItsLastEightBytes()
        {
            Assert.Equal(1m, new BinaryConstantSqlExpression { Value = "0x0100000000000000001" }.CoerceToDecimal());
        }

        [Fact]
        public void DateAddPastTheLastYearIsUnknown()
        {
            var dateAdd = new DateAddFunction();
            dateAdd.AddExpression(new IdentifierConstantSqlExpression { Value = "year" });
            dateAdd.AddExpression(new IntegerConstantSqlExpression { Value = 9000 });
            dateAdd.AddExpression(new StringConstantSqlExpression { Value = "2020-01-01" });

            Assert.IsType<UnknownSqlExpression>(dateAdd.Reduce());
        }

        [Fact]
        public void IsNullOfASingleNullIsUnknown()
        {
            var function = new IsNullFunction();
            function.AddExpression(new NullConstantSqlExpression());

            Assert.IsType<UnknownSqlExpression>(function.Reduce());
        }

        [Fact]
        public void UpperAndLowerOfAStringChangeItsCase()
        {
            var upper = new UpperFunction();
            upper.AddExpression(new StringConstantSqlExpression { Value = "abc" });
            var lower = new LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings.LowerFunction();
            lower.AddExpression(new StringConstantSqlExpression { Value = "ABC" });

            Assert.Equal("ABC", Assert.IsType<StringConstantSqlExpression>(upper.Reduce()).Value);
            Assert.Equal("abc", Assert.IsType<StringConstantSqlExpression>(lower.Reduce()).Value);
        }

        [Fact]
        public void QueryIsUppercasedForTheGrammarWhateverTheCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
                Assert.Equal("SELECT ID FROM T WHERE ID = 1", new CaseInsensitiveAntlrInputStream("select id from t where id = 1").ToString());
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
