/*
 * Translates a service task's SetValues into a jsonb document string and its Where into a
 * PostgreSQL filter over rows that keep their data in a "Document" column and their key in "Id".
 * Both paths read the definition JSON into a map of lower-cased field types. They resolve
 * @references against a dictionary of condition JSON texts, and, for array inserts, against the
 * current element of the array being inserted. SetValues pairs are applied in order onto a new or
 * parsed object. Where text goes through the recursive-descent FilterParser, which writes nested
 * parenthesized AND/OR SQL with each value as a quoted literal cast by the field's type.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Castle.Core.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Bpm.Npgsql
{
    /// <summary>
    /// Turns a service task's SetValues and Where into jsonb documents and SQL filters.
    /// SetValues: <c>field=value</c> pairs separated by <c>,</c> <c>;</c> or new lines; a value is a
    /// JSON literal or <c>@name</c> from the conditions (<c>@name[]</c> and <c>@name[].prop</c>
    /// for the element of an array insert). Where: comparisons (<c>= != &gt; &gt;= &lt; &lt;=</c>)
    /// of a field with a literal or <c>@name</c> (<c>@name[]</c>: any element of the array), joined
    /// by <c>&amp;&amp;</c> and <c>||</c> with parentheses; <c>id</c> is the row id. The definition
    /// (a JSON object of field names and types: string, number, boolean, date) decides the casts.
    /// Values enter the SQL as escaped literals.
    /// </summary>
    public static class JsonCrudParser
    {
        /// <summary>
        /// A letter or underscore followed by word characters or dots, e.g. order.total. A dotted
        /// name is one property key in the document, not a nested path, both when setting it and
        /// when filtering on it.
        /// </summary>
        private static readonly Regex FieldName = new Regex(@"^[A-Za-z_][\w.]*$");

        public static string ConvertFilterExpression(string where, string jsonDefinition, IDictionary<string, string> conditions, ILogger logger = null)
        {
            return new FilterParser(where, ReadDefinition(jsonDefinition), conditions, null).Parse();
        }

        public static string ConvertBatchInsertFilterExpression(string where, string jsonDefinition, string value, IDictionary<string, string> conditions, ILogger logger = null)
        {
            return new FilterParser(where, ReadDefinition(jsonDefinition), conditions, ParseJson(value)).Parse();
        }

        /// <summary>
        /// Counts any "[]" in the text, including one inside a quoted literal.
        /// </summary>
        public static bool ContainsArrayFilter(string where)
        {
            return where != null && where.Contains("[]");
        }

        /// <summary>
        /// Builds a new document from SetValues alone. Here a reference with [] throws because
        /// there is no element.
        /// </summary>
        public static string JsonbInsertion(string setValues, IDictionary<string, string> conditions, string jsonDefinition, ILogger logger = null)
        {
            return Apply(new JObject(), setValues, conditions, null, jsonDefinition);
        }

        public static string JsonbBulkInsertion(string setValues, IDictionary<string, string> conditions, IDictionary<string, object> row, string jsonDefinition, ILogger logger = null)
        {
            return Apply(new JObject(), setValues, conditions, JObject.FromObject(row), jsonDefinition);
        }

        public static string JsonbBulkInsertionFromString(string setValues, IDictionary<string, string> conditions, string value, string jsonDefinition, ILogger logger = null)
        {
            return Apply(new JObject(), setValues, conditions, new JValue(value), jsonDefinition);
        }

        /// <summary>
        /// The stored document is parsed and changed in place: fields not named in SetValues keep
        /// their values. Blank text starts from an empty object.
        /// </summary>
        public static string JsonbUpdating(string setValues, string document, IDictionary<string, string> conditions, string jsonDefinition, ILogger logger = null)
        {
            var target = string.IsNullOrWhiteSpace(document) ? new JObject() : JObject.Parse(document);
            return Apply(target, setValues, conditions, null, jsonDefinition);
        }

        private static IDictionary<string, string> ReadDefinition(string jsonDefinition)
        {
            if (string.IsNullOrWhiteSpace(jsonDefinition)) return new Dictionary<string, string>();
            // A null type becomes "string", and types are lower-cased, so
            // {"amount":"Number","note":null} gives amount → number and note → string.
            return JObject.Parse(jsonDefinition).Properties().ToDictionary(p => p.Name, p => ((string)p.Value ?? "string").ToLowerInvariant());
        }

        private static string Apply(JObject target, string setValues, IDictionary<string, string> conditions, JToken element, string jsonDefinition)
        {
            var definition = ReadDefinition(jsonDefinition);
            // Carriage returns become line breaks, then commas, semicolons and line breaks split
            // the pairs and empty pieces are dropped. A value therefore cannot contain any of
            // these. Example: "a=1;b=@x" gives "a=1" and "b=@x".
            var pairs = (setValues ?? string.Empty).Replace("\r", "\n").Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var pair in pairs)
            {
                var separator = pair.IndexOf('=');
                // A piece with no '=' or a leading '=' throws, and so does a whitespace-only
                // piece. Only the first '=' splits, so note=a=b sets note to the text "a=b".
                if (separator <= 0) throw new FormatException($"'{pair.Trim()}' is not a field=value pair.");
                var field = pair.Substring(0, separator).Trim();
                if (!FieldName.IsMatch(field)) throw new FormatException($"'{field}' is not a field name.");
                var value = ResolveValue(pair.Substring(separator + 1).Trim(), conditions, element);
                // A field missing from the definition gets a null type, and Cast then keeps the
                // resolved value unchanged.
                definition.TryGetValue(field, out var type);
                // Assigning by key replaces any existing property, so the last pair for a field
                // wins.
                target[field] = Cast(value, type);
            }
            return target.ToString(Formatting.None);
        }

        /// <summary>
        /// A literal, <c>@name</c>, <c>@name[]</c> or <c>@name[].prop</c> as a JSON value.
        /// </summary>
        private static JToken ResolveValue(string text, IDictionary<string, string> conditions, JToken element)
        {
            // Text without @ is a literal: valid JSON keeps its type (42, true, "x"), and any
            // other text becomes a string through ParseJson.
            if (!text.StartsWith("@")) return ParseJson(text);
            var reference = text.Substring(1);
            // With [] the element, or its named property (JSON null when absent), is used; the
            // name before the brackets is not looked up.
            var arrayIndex = reference.IndexOf("[]", StringComparison.Ordinal);
            if (arrayIndex >= 0)
            {
                if (element == null) throw new FormatException($"'{text}' can only be used in an array insert.");
                var rest = reference.Substring(arrayIndex + 2);
                return rest.StartsWith(".") ? element[rest.Substring(1)] ?? JValue.CreateNull() : element;
            }
            // A plain @name must exist in the conditions. Its text is parsed as JSON, so a stored
            // "5" gives the number 5 and a null entry gives JSON null.
            if (conditions == null || !conditions.TryGetValue(reference, out var condition))
                throw new KeyNotFoundException($"The condition '{reference}' is not set.");
            return condition == null ? JValue.CreateNull() : ParseJson(condition);
        }

        private static JToken ParseJson(string text)
        {
            try
            {
                return JToken.Parse(text);
            }
            catch (JsonReaderException)
            {
                // Text that fails as JSON is kept as a string with leading and trailing single
                // quotes trimmed, e.g. an unterminated 'a b becomes a b.
                return new JValue(text.Trim('\''));
            }
        }

        private static JToken Cast(JToken value, string type)
        {
            // A missing or null value stays JSON null whatever the type.
            if (value == null || value.Type == JTokenType.Null) return JValue.CreateNull();
            switch (type)
            {
                case "number":
                    // JSON numbers pass through. Any other value is read as text with the
                    // invariant culture, so the string "12.5" becomes 12.5; text that is not a
                    // number throws FormatException.
                    return value.Type == JTokenType.Integer || value.Type == JTokenType.Float
                        ? value
                        : new JValue(decimal.Parse(value.ToString(), CultureInfo.InvariantCulture));
                case "boolean":
                    // bool.Parse ignores case, so "TRUE" becomes true; other text, including a
                    // number, throws FormatException.
                    return value.Type == JTokenType.Boolean ? value : new JValue(bool.Parse(value.ToString()));
                case "string":
                case "date":
                    // Objects and arrays are stored as compact JSON text, and other values as
                    // their plain text, so 5 becomes "5" and true becomes "True".
                    return value.Type == JTokenType.Object || value.Type == JTokenType.Array ? new JValue(value.ToString(Formatting.None)) : new JValue(value.ToString());
                default:
                    // An unknown or missing type keeps the resolved JSON value as it is.
                    return value;
            }
        }

        /// <summary>
        /// A recursive-descent reader of a Where expression that writes the SQL filter.
        /// </summary>
        private class FilterParser
        {
            /// <summary>
            /// Two-character operators come first, so "&gt;=" is not read as "&gt;" followed by
            /// "=".
            /// </summary>
            private static readonly string[] Operators = { "!=", ">=", "<=", "==", "=", ">", "<" };

            private readonly string _text;
            private readonly IDictionary<string, string> _definition;
            private readonly IDictionary<string, string> _conditions;
            private readonly JToken _element;
            /// <summary>
            /// The read position in _text; it only ever moves forward.
            /// </summary>
            private int _position;

            public FilterParser(string text, IDictionary<string, string> definition, IDictionary<string, string> conditions, JToken element)
            {
                // A null Where is read as empty text, which then fails with "a field name is
                // expected".
                _text = text ?? string.Empty;
                _definition = definition;
                _conditions = conditions ?? new Dictionary<string, string>();
                _element = element;
            }

            public string Parse()
            {
                var sql = ParseOr();
                SkipSpaces();
                // Text left over after a complete expression, such as an extra ")", throws instead
                // of being ignored.
                if (_position < _text.Length) throw Error("unexpected text");
                return sql;
            }

            private FormatException Error(string what)
            {
                // The position is the zero-based index in the Where text where reading stopped.
                return new FormatException($"Where expression '{_text}': {what} at position {_position}.");
            }

            private void SkipSpaces()
            {
                while (_position < _text.Length && char.IsWhiteSpace(_text[_position])) _position++;
            }

            private bool Accept(string token)
            {
                SkipSpaces();
                // An ordinal, case-sensitive match after skipping spaces. On a miss only the
                // spaces are consumed.
                if (string.CompareOrdinal(_text, _position, token, 0, token.Length) != 0) return false;
                _position += token.Length;
                return true;
            }

            private string ParseOr()
            {
                // || binds looser than && and chains to the left. For untyped fields, a=1 || b=2
                // && c=3 gives (("Document"->>'a') = '1' OR (("Document"->>'b') = '2' AND
                // ("Document"->>'c') = '3')).
                var sql = ParseAnd();
                while (Accept("||")) sql = $"({sql} OR {ParseAnd()})";
                return sql;
            }

            private string ParseAnd()
            {
                var sql = ParseFactor();
                while (Accept("&&")) sql = $"({sql} AND {ParseFactor()})";
                return sql;
            }

            private string ParseFactor()
            {
                // A parenthesized group is read again from ParseOr and kept in parentheses.
                if (Accept("("))
                {
                    var inner = ParseOr();
                    if (!Accept(")")) throw Error("missing )");
                    return $"({inner})";
                }
                SkipSpaces();
                // Field names follow the same pattern as in SetValues.
                var match = Regex.Match(_text.Substring(_position), @"^[A-Za-z_][\w.]*");
                if (!match.Success) throw Error("a field name is expected");
                _position += match.Length;
                var field = match.Value;
                // Each operator is tried in order, and a failed try consumes only spaces.
                var op = Operators.FirstOrDefault(Accept) ?? throw Error("an operator is expected");
                if (op == "==") op = "=";
                var values = ReadOperand();
                return Compare(field, op, values);
            }

            /// <summary>
            /// The operand's values: one, or each element of an array.
            /// </summary>
            private IList<JToken> ReadOperand()
            {
                SkipSpaces();
                // After @ comes a condition name of word characters, optionally followed by [] and
                // [].prop.
                if (Accept("@"))
                {
                    var match = Regex.Match(_text.Substring(_position), @"^\w+(\[\](\.\w+)?)?");
                    if (!match.Success) throw Error("a condition name is expected");
                    _position += match.Length;
                    var name = match.Value;
                    var arrayIndex = name.IndexOf("[]", StringComparison.Ordinal);
                    // In a batch filter, [] refers to the current element or its property; a
                    // missing property is null and later turns into IS NULL. Without an element,
                    // the condition named before the brackets is used.
                    if (arrayIndex >= 0 && _element != null)
                    {
                        var property = name.Substring(arrayIndex + 2).TrimStart('.');
                        return new[] { property.Length > 0 ? _element[property] : _element };
                    }
                    var conditionName = arrayIndex >= 0 ? name.Substring(0, arrayIndex) : name;
                    if (!_conditions.TryGetValue(conditionName, out var text))
                        throw new KeyNotFoundException($"The condition '{conditionName}' is not set.");
                    var value = text == null ? JValue.CreateNull() : ParseJson(text);
                    // An array condition yields each of its elements, with or without [], so @ids
                    // holding [1,2] compares against 1 and 2; an empty array yields nothing.
                    return value is JArray array ? array.ToList() : new List<JToken> { value };
                }
                // A literal is a double-quoted string with backslash escapes, a single-quoted
                // string, or a run up to whitespace, &, | or a parenthesis; in a>5&&b<2 the value
                // is 5.
                var literal = Regex.Match(_text.Substring(_position), "^(\"(?:[^\"\\\\]|\\\\.)*\"|'[^']*'|[^\\s&|()]+)");
                if (!literal.Success) throw Error("a value is expected");
                _position += literal.Length;
                // Parsed as JSON, so an unquoted word such as open becomes the string open.
                return new List<JToken> { ParseJson(literal.Value) };
            }

            private string Compare(string field, string op, IList<JToken> values)
            {
                // Any casing of id compares the "Id" column as bigint. Other fields take the
                // field's text from Document with ->> and cast it by type, e.g. a number field
                // amount gives ("Document"->>'amount')::numeric.
                var isId = field.Equals("id", StringComparison.OrdinalIgnoreCase);
                _definition.TryGetValue(field, out var type);
                if (isId) type = "id";
                var column = isId ? "\"Id\"" : Cast(type, $"(\"Document\"->>{Literal(field)})");
                // An empty value list makes != TRUE and every other operator FALSE.
                if (values.Count == 0) return op == "!=" ? "TRUE" : "FALSE";
                // When every value is null the result is IS NULL, or IS NOT NULL for !=; the
                // ordering operators also give IS NULL.
                if (values.All(v => v == null || v.Type == JTokenType.Null))
                {
                    return op == "!=" ? $"{column} IS NOT NULL" : $"{column} IS NULL";
                }
                // Each value becomes a quoted literal with the column's cast: strings without
                // their JSON quotes, other values as compact JSON, e.g. 5 on a number field gives
                // '5'::numeric.
                var sqlValues = values.Select(v => Cast(type, Literal(v.Type == JTokenType.String ? v.Value<string>() : v.ToString(Formatting.None)))).ToList();
                // One value compares directly. Several give IN for =, NOT IN for !=, and an OR of
                // single comparisons otherwise, e.g. id > @ids with [1,2] gives ("Id" >
                // '1'::bigint OR "Id" > '2'::bigint).
                if (sqlValues.Count == 1) return $"{column} {op} {sqlValues[0]}";
                if (op == "=") return $"{column} IN ({string.Join(", ", sqlValues)})";
                if (op == "!=") return $"{column} NOT IN ({string.Join(", ", sqlValues)})";
                return "(" + string.Join(" OR ", sqlValues.Select(v => $"{column} {op} {v}")) + ")";
            }

            /// <summary>
            /// Any other type, string included, leaves the text uncast, so such fields compare as
            /// text.
            /// </summary>
            private static string Cast(string type, string sql)
            {
                switch (type)
                {
                    case "id":
                        return $"{sql}::bigint";
                    case "number":
                        return $"{sql}::numeric";
                    case "boolean":
                        return $"{sql}::boolean";
                    case "date":
                        return $"{sql}::timestamptz";
                    default:
                        return sql;
                }
            }

            /// <summary>
            /// Wraps the text in single quotes and doubles each quote inside, so O'Brien becomes
            /// 'O''Brien'; field names inside -&gt;&gt; pass through here too.
            /// </summary>
            private static string Literal(string text)
            {
                var builder = new StringBuilder("'");
                builder.Append(text.Replace("'", "''"));
                return builder.Append('\'').ToString();
            }
        }
    }
}
