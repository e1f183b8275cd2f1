// Stand-in for the outside Excel formula tokenizer library (ExcelFormulaParser): splits a formula's text into tokens
// (functions with their start and stop, operands, argument separators, operators); it evaluates nothing.
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace ExcelFormulaParser
{
    public enum ExcelFormulaTokenType { Noop, Operand, Function, Subexpression, Argument, OperatorPrefix, OperatorInfix, OperatorPostfix, Whitespace, Unknown }

    public enum ExcelFormulaTokenSubtype { Nothing, Start, Stop, Text, Number, Logical, Error, Range, Math, Concatenation, Intersection, Union }

    public class ExcelFormulaToken
    {
        public ExcelFormulaToken(string value, ExcelFormulaTokenType type, ExcelFormulaTokenSubtype subtype = ExcelFormulaTokenSubtype.Nothing)
        {
            Value = value;
            Type = type;
            Subtype = subtype;
        }

        /// <summary>The token's text: a function's name at its start, a text operand without its quotes.</summary>
        public string Value { get; }
        public ExcelFormulaTokenType Type { get; }
        public ExcelFormulaTokenSubtype Subtype { get; }

        public override string ToString() => $"{Type}/{Subtype}: {Value}";
    }

    public class ExcelFormula : IEnumerable<ExcelFormulaToken>
    {
        private readonly List<ExcelFormulaToken> _tokens = new List<ExcelFormulaToken>();

        public ExcelFormula(string formula)
        {
            Formula = formula?.Trim() ?? "";
            if (Formula.StartsWith("=")) Parse(Formula.Substring(1));
        }

        public string Formula { get; }
        public int Count => _tokens.Count;
        public ExcelFormulaToken this[int index] => _tokens[index];
        public IEnumerator<ExcelFormulaToken> GetEnumerator() => _tokens.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private void Add(string value, ExcelFormulaTokenType type, ExcelFormulaTokenSubtype subtype = ExcelFormulaTokenSubtype.Nothing)
            => _tokens.Add(new ExcelFormulaToken(value, type, subtype));

        private void Parse(string f)
        {
            var stack = new Stack<ExcelFormulaTokenType>();
            var operand = new StringBuilder();
            int i = 0;

            void FlushOperand()
            {
                if (operand.Length == 0) return;
                var text = operand.ToString();
                operand.Clear();
                var sub = double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _) ? ExcelFormulaTokenSubtype.Number
                    : text == "TRUE" || text == "FALSE" ? ExcelFormulaTokenSubtype.Logical : ExcelFormulaTokenSubtype.Range;
                Add(text, ExcelFormulaTokenType.Operand, sub);
            }

            bool AfterOperand() => _tokens.Count > 0 && (_tokens[_tokens.Count - 1].Type == ExcelFormulaTokenType.Operand
                || _tokens[_tokens.Count - 1].Subtype == ExcelFormulaTokenSubtype.Stop || _tokens[_tokens.Count - 1].Type == ExcelFormulaTokenType.OperatorPostfix);

            while (i < f.Length)
            {
                char c = f[i];
                if (c == '"')
                {
                    FlushOperand();
                    var text = new StringBuilder();
                    for (i++; i < f.Length; i++)
                    {
                        if (f[i] == '"') { if (i + 1 < f.Length && f[i + 1] == '"') { text.Append('"'); i++; } else { i++; break; } }
                        else text.Append(f[i]);
                    }
                    Add(text.ToString(), ExcelFormulaTokenType.Operand, ExcelFormulaTokenSubtype.Text);
                    continue;
                }
                if (c == '\'' || c == '[')
                {
                    // quoted sheet names and bracketed parts belong to the operand
                    char close = c == '\'' ? '\'' : ']';
                    operand.Append(c);
                    for (i++; i < f.Length; i++)
                    {
                        operand.Append(f[i]);
                        if (f[i] == close) { if (close == '\'' && i + 1 < f.Length && f[i + 1] == '\'') { operand.Append('\''); i++; } else break; }
                    }
                    i++;
                    continue;
                }
                if (c == '#')
                {
                    FlushOperand();
                    int start = i;
                    while (i < f.Length && !"!?0A".Contains(f[i].ToString()) && (i == start || char.IsLetter(f[i]) || f[i] == '/')) i++;
                    if (i < f.Length) i++;
                    Add(f.Substring(start, i - start), ExcelFormulaTokenType.Operand, ExcelFormulaTokenSubtype.Error);
                    continue;
                }
                if (c == '(')
                {
                    if (operand.Length > 0)
                    {
                        Add(operand.ToString(), ExcelFormulaTokenType.Function, ExcelFormulaTokenSubtype.Start);
                        operand.Clear();
                        stack.Push(ExcelFormulaTokenType.Function);
                    }
                    else
                    {
                        Add("", ExcelFormulaTokenType.Subexpression, ExcelFormulaTokenSubtype.Start);
                        stack.Push(ExcelFormulaTokenType.Subexpression);
                    }
                    i++;
                    continue;
                }
                if (c == ')')
                {
                    FlushOperand();
                    var type = stack.Count > 0 ? stack.Pop() : ExcelFormulaTokenType.Unknown;
                    Add("", type, ExcelFormulaTokenSubtype.Stop);
                    i++;
                    continue;
                }
                if (c == ',' || c == ';')
                {
                    FlushOperand();
                    if (stack.Count > 0 && stack.Peek() == ExcelFormulaTokenType.Function) Add(c.ToString(), ExcelFormulaTokenType.Argument);
                    else Add(c.ToString(), ExcelFormulaTokenType.OperatorInfix, ExcelFormulaTokenSubtype.Union);
                    i++;
                    continue;
                }
                // Every run of spaces stays a Whitespace token here, unlike the ExcelFormulaParser
                // library, which turns whitespace between two operands into an Intersection
                // operator and drops the rest, so this stub never gives Intersection.
                if (c == ' ')
                {
                    FlushOperand();
                    int start = i;
                    while (i < f.Length && f[i] == ' ') i++;
                    Add(f.Substring(start, i - start), ExcelFormulaTokenType.Whitespace);
                    continue;
                }
                if ((c == '<' || c == '>') && i + 1 < f.Length && (f[i + 1] == '=' || f[i + 1] == '>'))
                {
                    FlushOperand();
                    Add(f.Substring(i, 2), ExcelFormulaTokenType.OperatorInfix, ExcelFormulaTokenSubtype.Logical);
                    i += 2;
                    continue;
                }
                if ("+-*/^&=<>%".IndexOf(c) >= 0 && !((c == '-' || c == '+') && IsExponent(operand)))
                {
                    FlushOperand();
                    if (c == '%') Add("%", ExcelFormulaTokenType.OperatorPostfix);
                    else if ((c == '-' || c == '+') && !AfterOperand()) Add(c.ToString(), ExcelFormulaTokenType.OperatorPrefix);
                    else Add(c.ToString(), ExcelFormulaTokenType.OperatorInfix,
                        c == '&' ? ExcelFormulaTokenSubtype.Concatenation : "=<>".IndexOf(c) >= 0 ? ExcelFormulaTokenSubtype.Logical : ExcelFormulaTokenSubtype.Math);
                    i++;
                    continue;
                }
                // A brace of an array constant falls through to here and stays in the operand
                // text, unlike the library, which gives an array its own ARRAY and ARRAYROW
                // function start and stop tokens.
                operand.Append(c);
                i++;
            }
            FlushOperand();
        }

        /// <summary>"1E" before a sign: the sign belongs to the number's exponent.</summary>
        private static bool IsExponent(StringBuilder operand)
        {
            var s = operand.ToString();
            return s.Length > 1 && (s[s.Length - 1] == 'E' || s[s.Length - 1] == 'e') && double.TryParse(s.Substring(0, s.Length - 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _);
        }
    }
}
