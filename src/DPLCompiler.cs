/*
 * Compiles DPL source text, one statement per line, into a flat list of two-string stack-machine
 * instructions and writes them to a binary file. Compile tokenizes each line with the Token regex
 * and recognizes if, while, else, end, assignment or a bare expression. Expression and Unary form
 * a recursive-descent parser that appends instructions in postfix order. Open blocks live on a
 * stack whose entries remember the index of a placeholder jump, and that jump gets its target once
 * the matching else or end is reached. Every failure is an Exception whose message starts with the
 * offending line number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Slyde
{
    public static class DPLCompiler
    {
        /// <summary>
        /// Group 1 is a # comment running to the end of the line and is dropped. Group 2 is a real
        /// token: a number, a name, a quoted string with no inner quotes, a two-character
        /// comparison or a single operator. Group 3 is any other visible character and is an error.
        /// A leftover carriage return counts as whitespace, so CRLF lines tokenize the same.
        /// </summary>
        private static readonly Regex Token = new Regex("\\s*(?:(#.*)|(\\d+(?:\\.\\d+)?|\\w+|\"[^\"]*\"|[=!<>]=|[-+*/%()<>=,])|(\\S))");
        /// <summary>
        /// Precedence tiers run from loosest to tightest, and Expression goes one tier deeper per
        /// index, so 1 + 2 * 3 emits num 1, num 2, num 3, bin *, bin +.
        /// </summary>
        private static readonly string[][] Levels =
        {
            new[] { "==", "!=", "<", ">", "<=", ">=" },
            new[] { "+", "-" },
            new[] { "*", "/", "%" }
        };

        public static void Compile(string source, string path)
        {
            List<string[]> code = new List<string[]>();
            // A block is { kind (0 if, 1 while, 2 else), its jump's index, its start, its line }.
            Stack<int[]> blocks = new Stack<int[]>();
            string[] lines = source.Split('\n');
            // n is 1-based so error messages and block records carry the human line number.
            for (int n = 1; n <= lines.Length; n++)
            {
                List<string> tokens = new List<string>();
                foreach (Match match in Token.Matches(lines[n - 1]))
                {
                    if (match.Groups[3].Success)
                    {
                        throw Error(n, "unknown character " + match.Groups[3].Value);
                    }
                    if (match.Groups[2].Success)
                    {
                        tokens.Add(match.Groups[2].Value);
                    }
                }
                Queue<string> t = new Queue<string>(tokens);
                string first = t.Count > 0 ? t.Peek() : null;
                if (first == "if" || first == "while")
                {
                    t.Dequeue();
                    // The block records where the condition's code begins so that a while can loop
                    // back to test it again.
                    blocks.Push(new[] { first == "if" ? 0 : 1, 0, code.Count, n });
                    Expression(t, code, n, 0);
                    // The conditional jump's target is not known yet, so an empty placeholder is
                    // emitted and its index kept for patching.
                    blocks.Peek()[1] = code.Count;
                    code.Add(new[] { "jumpf", "" });
                }
                else if (first == "else" || first == "end")
                {
                    t.Dequeue();
                    // else is allowed only directly after an open if, so an else block (kind 2)
                    // cannot take a second else.
                    if (blocks.Count == 0 || first == "else" && blocks.Peek()[0] != 0)
                    {
                        throw Error(n, first + " with no open block");
                    }
                    int[] block = blocks.Pop();
                    if (first == "else")
                    {
                        // The new else block inherits the if's line, so an unclosed else is
                        // reported where the if started. Its unconditional jump skips the else
                        // body after the if branch has run.
                        blocks.Push(new[] { 2, code.Count, 0, block[3] });
                        code.Add(new[] { "jump", "" });
                    }
                    else if (block[0] == 1)
                    {
                        // A while's end jumps back to where the condition starts; a condition at 0
                        // with its jumpf at 3 gives jump 0 here.
                        code.Add(new[] { "jump", block[2].ToString() });
                    }
                    // Patching after the added jump makes a false if land at the else body and a
                    // false while exit past the loop-back jump.
                    code[block[1]][1] = code.Count.ToString();
                }
                else if (tokens.Count > 1 && tokens[1] == "=" && IsName(first))
                {
                    t.Dequeue();
                    t.Dequeue();
                    Expression(t, code, n, 0);
                    code.Add(new[] { "store", first });
                }
                else if (first != null)
                {
                    Expression(t, code, n, 0);
                    // The value of a bare expression is discarded so the stack does not grow with
                    // each statement; empty or comment-only lines emit nothing.
                    code.Add(new[] { "pop", "" });
                }
                // Any token left over after a complete statement, as in x = 1 2, is an error.
                if (t.Count > 0)
                {
                    throw Error(n, "unexpected " + t.Peek());
                }
            }
            if (blocks.Count > 0)
            {
                // Reports the innermost unclosed block; an open else block is reported as an if.
                throw Error(blocks.Peek()[3], (blocks.Peek()[0] == 1 ? "while" : "if") + " with no end");
            }
            // The format is an Int32 instruction count, then each opcode and argument as
            // length-prefixed strings, which DPLVM.Load reads back.
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(code.Count);
                foreach (string[] instruction in code)
                {
                    writer.Write(instruction[0]);
                    writer.Write(instruction[1]);
                }
            }
        }

        /// <summary>
        /// Parses a left-associative chain at one precedence tier. For 10 - 4 - 5.5, the first
        /// subtraction is emitted before 5.5 is parsed, giving (10 - 4) - 5.5.
        /// </summary>
        private static void Expression(Queue<string> t, List<string[]> code, int n, int level)
        {
            if (level == Levels.Length)
            {
                Unary(t, code, n);
                return;
            }
            Expression(t, code, n, level + 1);
            while (t.Count > 0 && Array.IndexOf(Levels[level], t.Peek()) >= 0)
            {
                string op = t.Dequeue();
                Expression(t, code, n, level + 1);
                code.Add(new[] { "bin", op });
            }
        }

        private static void Unary(Queue<string> t, List<string[]> code, int n)
        {
            // An exhausted line yields "", which falls through to the missing expression error.
            string token = t.Count > 0 ? t.Dequeue() : "";
            if (token == "-")
            {
                // Negation binds tighter than every binary tier, so -2 * 3 is (-2) * 3.
                Unary(t, code, n);
                code.Add(new[] { "neg", "" });
            }
            else if (token == "(")
            {
                Expression(t, code, n, 0);
                Expect(t, n, ")");
            }
            else if (token.StartsWith("\""))
            {
                // The regex rules out quotes inside a string, so trimming removes only the
                // delimiters.
                code.Add(new[] { "str", token.Trim('"') });
            }
            else if (token != "" && char.IsDigit(token[0]))
            {
                code.Add(new[] { "num", token });
            }
            else if (IsName(token))
            {
                if (t.Count == 0 || t.Peek() != "(")
                {
                    code.Add(new[] { "load", token });
                    return;
                }
                int count = 0;
                // Dequeues the opening parenthesis, then parses comma-separated arguments until
                // ")"; f() gives a count of zero.
                for (t.Dequeue(); t.Count > 0 && t.Peek() != ")"; count++)
                {
                    if (count > 0)
                    {
                        Expect(t, n, ",");
                    }
                    Expression(t, code, n, 0);
                }
                Expect(t, n, ")");
                // The arguments stay on the stack in order, with the count pushed last, so f(1, 2)
                // emits num 1, num 2, num 2, call f.
                code.Add(new[] { "num", count.ToString() });
                code.Add(new[] { "call", token });
            }
            else
            {
                throw Error(n, token == "" ? "missing expression" : "unexpected " + token);
            }
        }

        private static void Expect(Queue<string> t, int n, string token)
        {
            if (t.Count == 0 || t.Dequeue() != token)
            {
                throw Error(n, "missing " + token);
            }
        }

        private static bool IsName(string token) => token != "" && (char.IsLetter(token[0]) || token[0] == '_');

        /// <summary>
        /// Tests depend on the "line N: " prefix.
        /// </summary>
        private static Exception Error(int n, string message) => new Exception("line " + n + ": " + message);
    }
}
