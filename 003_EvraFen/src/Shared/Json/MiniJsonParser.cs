/*
 * A strict JSON reader (RFC 8259) that keeps the position of every node and property name.
 */
using System.Globalization;
using System.Text;

namespace EvraFen.Shared.Json;

internal sealed class MiniJsonParser
{
    private readonly string _text;
    private int _offset;
    private int _line = 1;
    private int _lineStart;

    private MiniJsonParser(string text) => _text = text;

    /// <summary>Parses one value; anything but whitespace after it is an error.</summary>
    public static JsonNode Parse(string text)
    {
        var parser = new MiniJsonParser(text);
        var root = parser.ReadValue();
        parser.SkipWhitespace();
        if (parser._offset < text.Length)
            throw parser.Error("Unexpected text after the JSON value.");
        return root;
    }

    private JsonPosition Here => new(_offset, _line, _offset - _lineStart + 1);

    private JsonParseException Error(string message) =>
        new($"{message} (line {_line.ToString(CultureInfo.InvariantCulture)}, column {(_offset - _lineStart + 1).ToString(CultureInfo.InvariantCulture)})", Here);

    private void SkipWhitespace()
    {
        while (_offset < _text.Length)
        {
            var c = _text[_offset];
            if (c == '\n')
            {
                _offset++;
                _line++;
                _lineStart = _offset;
            }
            else if (c is ' ' or '\t' or '\r')
                _offset++;
            else
                break;
        }
    }

    private JsonNode ReadValue()
    {
        SkipWhitespace();
        if (_offset >= _text.Length)
            throw Error("Unexpected end of text.");

        var start = Here;
        switch (_text[_offset])
        {
            case '{':
                return ReadObject(start);
            case '[':
                return ReadArray(start);
            case '"':
                var value = ReadString();
                return new JsonString(value, start, _offset - start.Offset);
            case 't':
                return ReadLiteral("true", JsonKind.True, start);
            case 'f':
                return ReadLiteral("false", JsonKind.False, start);
            case 'n':
                return ReadLiteral("null", JsonKind.Null, start);
            case '-' or (>= '0' and <= '9'):
                return ReadNumber(start);
            default:
                throw Error($"Unexpected character '{_text[_offset]}'.");
        }
    }

    private JsonObject ReadObject(JsonPosition start)
    {
        _offset++;
        var properties = new List<JsonProperty>();
        SkipWhitespace();
        if (Peek() == '}')
        {
            _offset++;
            return new JsonObject(properties, start, _offset - start.Offset);
        }

        while (true)
        {
            SkipWhitespace();
            if (Peek() != '"')
                throw Error("Expected a property name.");
            var nameStart = Here;
            var name = ReadString();
            var nameEnd = _offset;
            SkipWhitespace();
            if (Peek() != ':')
                throw Error("Expected ':' after the property name.");
            _offset++;
            properties.Add(new JsonProperty(name, nameStart, nameEnd, ReadValue()));
            SkipWhitespace();
            var next = Peek();
            _offset++;
            if (next == '}')
                return new JsonObject(properties, start, _offset - start.Offset);
            if (next != ',')
            {
                _offset--;
                throw Error("Expected ',' or '}'.");
            }
        }
    }

    private JsonArray ReadArray(JsonPosition start)
    {
        _offset++;
        var items = new List<JsonNode>();
        SkipWhitespace();
        if (Peek() == ']')
        {
            _offset++;
            return new JsonArray(items, start, _offset - start.Offset);
        }

        while (true)
        {
            items.Add(ReadValue());
            SkipWhitespace();
            var next = Peek();
            _offset++;
            if (next == ']')
                return new JsonArray(items, start, _offset - start.Offset);
            if (next != ',')
            {
                _offset--;
                throw Error("Expected ',' or ']'.");
            }
        }
    }

    private string ReadString()
    {
        _offset++;
        var builder = new StringBuilder();
        while (true)
        {
            if (_offset >= _text.Length)
                throw Error("Unterminated string.");
            var c = _text[_offset++];
            if (c == '"')
                return builder.ToString();
            if (c < ' ')
            {
                _offset--;
                throw Error("Control character in string.");
            }

            if (c != '\\')
            {
                builder.Append(c);
                continue;
            }

            if (_offset >= _text.Length)
                throw Error("Unterminated string.");
            var escape = _text[_offset++];
            switch (escape)
            {
                case '"' or '\\' or '/': builder.Append(escape); break;
                case 'b': builder.Append('\b'); break;
                case 'f': builder.Append('\f'); break;
                case 'n': builder.Append('\n'); break;
                case 'r': builder.Append('\r'); break;
                case 't': builder.Append('\t'); break;
                case 'u':
                    if (_offset + 4 > _text.Length
                        || !ushort.TryParse(_text.AsSpan(_offset, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var code))
                        throw Error("Invalid \\u escape.");
                    builder.Append((char)code);
                    _offset += 4;
                    break;
                default:
                    _offset--;
                    throw Error($"Invalid escape '\\{escape}'.");
            }
        }
    }

    private JsonLiteral ReadLiteral(string word, JsonKind kind, JsonPosition start)
    {
        if (string.CompareOrdinal(_text, _offset, word, 0, word.Length) != 0)
            throw Error($"Unexpected character '{_text[_offset]}'.");
        _offset += word.Length;
        return new JsonLiteral(kind, start, word.Length);
    }

    private JsonNumber ReadNumber(JsonPosition start)
    {
        if (Peek() == '-')
            _offset++;
        if (Peek() == '0')
            _offset++;
        else if (!ReadDigits())
            throw Error("Invalid number.");
        if (Peek() == '.')
        {
            _offset++;
            if (!ReadDigits())
                throw Error("Invalid number.");
        }

        if (Peek() is 'e' or 'E')
        {
            _offset++;
            if (Peek() is '+' or '-')
                _offset++;
            if (!ReadDigits())
                throw Error("Invalid number.");
        }

        return new JsonNumber(_text[start.Offset.._offset], start, _offset - start.Offset);
    }

    private bool ReadDigits()
    {
        var from = _offset;
        while (Peek() is >= '0' and <= '9')
            _offset++;
        return _offset > from;
    }

    private char Peek() => _offset < _text.Length ? _text[_offset] : '\0';
}
