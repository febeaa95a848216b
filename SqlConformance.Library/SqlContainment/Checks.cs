/*
 * Finds style problems in a parsed script: keywords not written in upper case, and names created
 * by CREATE TABLE, VIEW, PROCEDURE or FUNCTION that are not Pascal case. keywordCase scans the
 * token stream; naming walks the syntax tree with a visitor to collect created names, then scans
 * the tokens for every identifier spelled the same, ignoring case. Every segment comes from
 * TextLines, so it carries lines and columns within the whole text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SqlConformance.Library.Names;
using SqlConformance.Library.SqlConformance;

namespace SqlConformance.Library.SqlContainment
{
    /// <summary>
    /// The KeywordCase and Naming checks over a parsed script.
    /// </summary>
    internal static class Checks
    {
        /// <summary>
        /// An ASCII capital, then only ASCII letters and digits: "OrderLine" passes; "orderLine",
        /// "Order_Line" and "Order Line" fail.
        /// </summary>
        static readonly Regex pascalCase = new Regex("^[A-Z][A-Za-z0-9]*$");

        /// <summary>
        /// Each keyword not written in upper case.
        /// </summary>
        public static IEnumerable<NonConformance> keywordCase(IList<TSqlParserToken> tokens, TextLines lines) =>
            from token in tokens
            where token.IsKeyword() && token.Text != token.Text.ToUpperInvariant()
            select new NonConformance(ConfigurationType.KeywordCase, $"Keyword '{token.Text}' is not upper case",
                lines.Segment(token.Offset, token.Text.Length));

        /// <summary>
        /// Each name given by CREATE TABLE, VIEW, PROCEDURE or FUNCTION that is not Pascal case, with
        /// every identifier of the script that has that name.
        /// </summary>
        public static IEnumerable<NonConformance> naming(TSqlFragment fragment, TextLines lines)
        {
            // naming is an iterator, so this visit runs only once the result is enumerated.
            var createdNames = new CreatedNames();
            fragment.Accept(createdNames);

            foreach (var identifier in createdNames.Identifiers.Where(i => !pascalCase.IsMatch(i.Value)))
            {
                // A quoted identifier's fragment includes its brackets or quotes; trimming one
                // character at each end covers only the name, so "[order]" at offset 10 with
                // length 7 gives index 11, length 5.
                var quoted = identifier.QuoteType != QuoteType.NotQuoted;
                var segment = quoted
                    ? lines.Segment(identifier.StartOffset + 1, identifier.FragmentLength - 2)
                    : lines.Segment(identifier.StartOffset, identifier.FragmentLength);
                // Value is the name without delimiters, and the scan finds the created name itself
                // among its occurrences.
                var objectName = new ObjectName(identifier.Value,
                    occurrences(identifier.Value, fragment.ScriptTokenStream, lines));

                yield return new NonConformance(ConfigurationType.Naming,
                    $"Name '{identifier.Value}' is not Pascal case", segment, objectName);
            }
        }

        /// <summary>
        /// The identifiers with the name, brackets or quotes aside and ignoring case; a quoted one's
        /// segment is the text inside the quotes.
        /// </summary>
        static IEnumerable<Segment> occurrences(string name, IList<TSqlParserToken> tokens, TextLines lines)
        {
            foreach (var token in tokens)
            {
                var text = token.Text;
                if (token.TokenType == TSqlTokenType.Identifier && sameName(text, name))
                {
                    yield return lines.Segment(token.Offset, text.Length);
                }
                else if (token.TokenType == TSqlTokenType.QuotedIdentifier && text.Length > 2 &&
                    sameName(unquoted(text), name))
                {
                    yield return lines.Segment(token.Offset + 1, text.Length - 2);
                }
            }
        }

        /// <summary>
        /// Drops the delimiters and undoes doubling inside them: "[a]]b]" gives a]b, and a
        /// double-quoted a""b gives a"b.
        /// </summary>
        static string unquoted(string text)
        {
            var inner = text.Substring(1, text.Length - 2);
            return text[0] == '[' ? inner.Replace("]]", "]") : inner.Replace("\"\"", "\"");
        }

        static bool sameName(string text, string name) => string.Equals(text, name, StringComparison.OrdinalIgnoreCase);

        class CreatedNames : TSqlFragmentVisitor
        {
            public List<Identifier> Identifiers { get; } = new List<Identifier>();

            /// <summary>
            /// Only the base part is checked, so in CREATE TABLE dbo.orders only "orders" is
            /// reported.
            /// </summary>
            public override void Visit(CreateTableStatement node) => add(node.SchemaObjectName?.BaseIdentifier);

            public override void Visit(CreateViewStatement node) => add(node.SchemaObjectName?.BaseIdentifier);

            public override void Visit(CreateProcedureStatement node) => add(node.ProcedureReference?.Name?.BaseIdentifier);

            public override void Visit(CreateFunctionStatement node) => add(node.Name?.BaseIdentifier);

            void add(Identifier identifier)
            {
                // Skips statements whose parsed name is missing, since the lookups above use ?.
                // and can yield null.
                if (identifier != null)
                {
                    Identifiers.Add(identifier);
                }
            }
        }
    }
}
