using DotNetUtils;
using Xunit;

namespace Tests.DotNetUtils
{
    public class ParenthesesValidatorTests
    {
        [Theory]
        [InlineData("=SUM(A1,(B2*3))", true)]
        [InlineData("=SUM((A1)", false)]
        [InlineData("=A1)+(B1", false)]
        public void ValidatesBalance(string text, bool balanced)
        {
            Assert.Equal(balanced, new ParenthesesValidator().ValidateParenthesesBalanced(text));
        }

        [Theory]
        [InlineData("=DR(A(1),2)+X(3)", 3, 10)]
        [InlineData("=DR(A(1),2", 3, -1)]
        public void FindsClosingOfCall(string formula, int start, int expected)
        {
            Assert.Equal(expected, ParenthesesValidator.GetFirstBalancedPosition(formula, start));
        }
    }
}
