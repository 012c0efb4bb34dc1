/*
 * Immutable pairing of a symbol name with a 64-bit value, set only through the constructor.
 */
namespace selroRa.Core
{
    public struct Symbol
    {
        public string Name { get; private set; }
        public long Value { get; private set; }

        public Symbol(string name, long value)
            : this()
        {
            Name = name;
            Value = value;
        }
    }
}
