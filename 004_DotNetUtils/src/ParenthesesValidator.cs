/*
 * Checks round-bracket nesting in text. A static method finds where the bracket group starting at
 * or after a position closes, and an instance method reports whether all brackets in a string
 * balance. Both push openers on a stack and pop on the matching closer, using opener, closer and
 * lookup sets built from the pair table at the top.
 */
using System.Collections.Generic;
using System.Linq;

namespace DotNetUtils
{
    public class ParenthesesValidator
    {
        private static readonly IEnumerable<(char open, char close)> Parentheses = new[] { ('(', ')') };
        private static readonly ISet<char> OpeningParentheses = new HashSet<char>(Parentheses.Select(p => p.open));
        private static readonly ISet<char> ClosingParentheses = new HashSet<char>(Parentheses.Select(p => p.close));
        private static readonly ISet<char> AllParentheses = new HashSet<char>(OpeningParentheses.Concat(ClosingParentheses));
        /// <summary>
        /// Maps each opener to its closer. Only openers are keys, so lookups must pass an opener.
        /// </summary>
        private static readonly IDictionary<char, char> ParenthesesMap = Parentheses.ToDictionary(p => p.open, p => p.close);


		// returns index in text array of first closing parentheses
		// result is inclusive, so text[start..result]
		// returns -1 if parentehses not found
		public static int GetFirstBalancedPosition(string text, int start) {
				var stack = new Stack<char>();
				// Characters before the first opener are skipped. For "a(b(c)d)e" from 0, it
				// pushes at 1 and 3, pops at 5 and 7, and returns 7.
				for (var index = start; index < text.Length; index++) {
						var symbol = text[index];
						if (OpeningParentheses.Contains(symbol)) {
								stack.Push(symbol);
						} else if (stack.Count > 0) {
								if (IsCorrectClosingParenthese(stack.Peek(), symbol)) {
										stack.Pop();
								}

								if (stack.Count == 0) {
										return index;
								}
						}
				}

				return -1; 
		}

        public bool ValidateParenthesesBalanced(string text)
        {
            var stack = new Stack<char>();

			// Only bracket characters are examined; all other text is ignored.
			foreach (var symbol in text.Where(IsParentheses))
				{
                if (OpeningParentheses.Contains(symbol))
                {
                    stack.Push(symbol);
                }
                else if (stack.Count > 0)
                {
                    if (!IsCorrectClosingParenthese(stack.Peek(), symbol))
                    {
                        return false;
                    }

                    stack.Pop();
                }
                else
                {
                    // A closer with nothing open fails at once, so ")(" is false even though the
                    // counts match.
                    return false;
                }
            }

            return stack.Count == 0;
        }
        
        private static bool IsParentheses(char letter)
        {
            return AllParentheses.Contains(letter);
        }

        private static bool IsCorrectClosingParenthese(char openingParenthese, char closingParenthese)
        {
            return ParenthesesMap[openingParenthese] == closingParenthese;
        }

        /// <summary>
        /// Drops each double-quoted span, quotes included; an unclosed quote drops everything after
        /// it.
        /// </summary>
        private static IEnumerable<char> SkipQuoted(IEnumerable<char> chars)
        {
            var escapeMode = false;
            foreach (var symbol in chars)
            {
                if (symbol == '"' && !escapeMode)
                {
                    escapeMode = true;
                }
                else if (escapeMode)
                {
                    if (symbol == '"')
                    {
                        escapeMode = false;
                    }
                }
                else
                {
                    yield return symbol;
                }
            }
        }
    }

}
