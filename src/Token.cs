using System;

namespace V.DB
{
    // A value pushed by the DataHub: its factory runs once, on the first read of Value, and every copy shares that result.
    public readonly struct Token<T>
    {
        readonly Lazy<T> _value;

        public Token(TokenTypes type, string[] path, Func<T> value)
        {
            Type = type;
            Path = path;
            _value = value == null ? null : new Lazy<T>(value);
        }

        public TokenTypes Type { get; }

        public string[] Path { get; }

        public T Value => _value == null ? default(T) : _value.Value;
    }
}
