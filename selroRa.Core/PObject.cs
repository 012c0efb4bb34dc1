using System;
using System.Collections;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Text;
using Claunia.PropertyList;

namespace selroRa.Core
{
    public enum PropertyListFormat
    {
        Xml,
        Der
    }

    /// <summary>
    /// A property list value. XML and binary plists are read and written through plist-cil; the
    /// DER form of entitlements is written here.
    /// </summary>
    public abstract class PObject
    {
        /// <summary>
        /// Reads an XML or binary plist.
        /// </summary>
        public static PObject FromStream(Stream stream)
        {
            // PropertyListParser tells XML from binary input, so callers need not say which they
            // pass.
            return FromNSObject(PropertyListParser.Parse(stream));
        }

        public abstract PObject Clone();

        public string ToXml()
        {
            return ToNSObject().ToXmlPropertyList();
        }

        public byte[] ToByteArray(PropertyListFormat format)
        {
            if (format == PropertyListFormat.Der)
            {
                var writer = new AsnWriter(AsnEncodingRules.DER);
                // DER form: an [APPLICATION 16] sequence holding INTEGER 1 followed by the value.
                // An empty dictionary gives APPLICATION 16 { INTEGER 1, [CONTEXT 16] { } }.
                using (writer.PushSequence(new Asn1Tag(TagClass.Application, 16, true)))
                {
                    writer.WriteInteger(1);
                    WriteDer(writer);
                }
                return writer.Encode();
            }

            return Encoding.UTF8.GetBytes(ToXml());
        }

        /// <summary>
        /// True gives the XML form, false the binary one.
        /// </summary>
        public byte[] ToByteArray(bool xml)
        {
            // The DER form is not reachable through this overload.
            return xml ? ToByteArray(PropertyListFormat.Xml) : BinaryPropertyListWriter.WriteToArray(ToNSObject());
        }

        /// <summary>
        /// Atomic writes go to a temporary file beside the target first, then replace it.
        /// </summary>
        public void Save(string path, bool atomic, bool binary)
        {
            // A leftover .tmp file from an earlier run is overwritten. The Move with overwrite
            // true then replaces any existing target.
            var target = atomic ? path + ".tmp" : path;
            // The flag is inverted because ToByteArray(bool) takes "xml", not "binary".
            File.WriteAllBytes(target, ToByteArray(!binary));
            if (atomic)
            {
                File.Move(target, path, true);
            }
        }

        internal abstract NSObject ToNSObject();

        /// <summary>
        /// Only dictionaries, arrays, strings, booleans and integers override this. Data, real and
        /// date values throw, so entitlements holding them cannot be written as DER.
        /// </summary>
        internal virtual void WriteDer(AsnWriter writer)
        {
            throw new NotSupportedException(GetType().Name + " has no DER entitlements form");
        }

        internal static PObject FromNSObject(NSObject value)
        {
            switch (value)
            {
                case NSDictionary dictionary:
                    var result = new PDictionary();
                    foreach (var pair in dictionary)
                    {
                        result.Add(pair.Key, FromNSObject(pair.Value));
                    }
                    return result;
                case NSArray array:
                    var list = new PArray();
                    foreach (var item in array)
                    {
                        list.Add(FromNSObject(item));
                    }
                    return list;
                case NSString text:
                    return new PString(text.Content);
                case NSData data:
                    return new PData(data.Bytes);
                case NSDate date:
                    return new PDate(date.Date);
                // Case order matters. Booleans are tested before integers, and integers before
                // reals, so a boolean never becomes PNumber and whole numbers never become PReal.
                case NSNumber number when number.isBoolean():
                    return new PBoolean(number.ToBool());
                case NSNumber number when number.isInteger():
                    return new PNumber(number.ToLong());
                case NSNumber number:
                    return new PReal(number.ToDouble());
                default:
                    throw new NotSupportedException("Unsupported property list value: " + value?.GetType().Name);
            }
        }
    }

    /// <summary>
    /// A dictionary that keeps its keys in insertion order.
    /// </summary>
    public class PDictionary : PObject, IEnumerable<KeyValuePair<string, PObject>>
    {
        /// <summary>
        /// keys holds the order and values holds the lookup. Each key appears once in keys and once
        /// in values, and every change must keep the two in step.
        /// </summary>
        private readonly List<string> keys = new List<string>();
        private readonly Dictionary<string, PObject> values = new Dictionary<string, PObject>();

        public static PDictionary FromFile(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (PDictionary)FromStream(stream);
            }
        }

        /// <summary>
        /// Null for a missing key; setting a new key appends it.
        /// </summary>
        public PObject this[string key]
        {
            get { return values.TryGetValue(key, out var value) ? value : null; }
            // Overwriting an existing key keeps its original position.
            set
            {
                if (!values.ContainsKey(key))
                {
                    keys.Add(key);
                }
                values[key] = value;
            }
        }

        public int Count
        {
            get { return keys.Count; }
        }

        public void Add(string key, PObject value)
        {
            // values.Add throws on a duplicate key before keys is touched, so a failed Add leaves
            // both collections unchanged.
            values.Add(key, value);
            keys.Add(key);
        }

        public bool ContainsKey(string key)
        {
            return values.ContainsKey(key);
        }

        public bool TryGetValue<T>(string key, out T value) where T : PObject
        {
            // A value of another type also yields false, just as a missing key does.
            value = this[key] as T;
            return value != null;
        }

        public string GetString(string key)
        {
            return (this[key] as PString)?.Value;
        }

        /// <summary>
        /// An empty array when the key is missing or holds something else.
        /// </summary>
        public PArray GetArray(string key)
        {
            return this[key] as PArray ?? new PArray();
        }

        public IEnumerator<KeyValuePair<string, PObject>> GetEnumerator()
        {
            // Enumeration follows insertion order, not the sorted order used for DER.
            return keys.Select(key => new KeyValuePair<string, PObject>(key, values[key])).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override PObject Clone()
        {
            var clone = new PDictionary();
            foreach (var pair in this)
            {
                clone.Add(pair.Key, pair.Value.Clone());
            }
            return clone;
        }

        internal override NSObject ToNSObject()
        {
            var dictionary = new NSDictionary();
            foreach (var pair in this)
            {
                dictionary.Add(pair.Key, pair.Value.ToNSObject());
            }
            return dictionary;
        }

        /// <summary>
        /// [CONTEXT 16] holding one SEQUENCE { key, value } per entry, sorted by key.
        /// </summary>
        internal override void WriteDer(AsnWriter writer)
        {
            using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 16, true)))
            {
                // Ordinal sorting makes DER output independent of insertion order. Keys "b", "a",
                // "B" are written as "B", "a", "b", because uppercase sorts first.
                foreach (var key in keys.OrderBy(k => k, StringComparer.Ordinal))
                {
                    using (writer.PushSequence())
                    {
                        writer.WriteCharacterString(UniversalTagNumber.UTF8String, key);
                        values[key].WriteDer(writer);
                    }
                }
            }
        }
    }

    public class PArray : PObject, IEnumerable<PObject>
    {
        private readonly List<PObject> items = new List<PObject>();

        public void Add(PObject item)
        {
            items.Add(item);
        }

        public IEnumerator<PObject> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override PObject Clone()
        {
            var clone = new PArray();
            foreach (var item in items)
            {
                clone.Add(item.Clone());
            }
            return clone;
        }

        internal override NSObject ToNSObject()
        {
            return new NSArray(items.Select(item => item.ToNSObject()).ToArray());
        }

        internal override void WriteDer(AsnWriter writer)
        {
            // A plain SEQUENCE with the elements in stored order, unlike dictionaries.
            using (writer.PushSequence())
            {
                foreach (var item in items)
                {
                    item.WriteDer(writer);
                }
            }
        }
    }

    public class PString : PObject
    {
        public PString(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override PObject Clone()
        {
            return new PString(Value);
        }

        internal override NSObject ToNSObject()
        {
            return new NSString(Value);
        }

        internal override void WriteDer(AsnWriter writer)
        {
            writer.WriteCharacterString(UniversalTagNumber.UTF8String, Value);
        }
    }

    public class PData : PObject
    {
        public PData(byte[] value)
        {
            Value = value;
        }

        public byte[] Value { get; }

        public override PObject Clone()
        {
            // The byte array is copied, so the clone and the original never share a buffer.
            return new PData((byte[])Value.Clone());
        }

        internal override NSObject ToNSObject()
        {
            return new NSData(Value);
        }
    }

    public class PBoolean : PObject
    {
        public PBoolean(bool value)
        {
            Value = value;
        }

        public bool Value { get; }

        public static implicit operator bool(PBoolean value)
        {
            // A null PBoolean converts to false.
            return value != null && value.Value;
        }

        public override PObject Clone()
        {
            return new PBoolean(Value);
        }

        internal override NSObject ToNSObject()
        {
            return new NSNumber(Value);
        }

        internal override void WriteDer(AsnWriter writer)
        {
            writer.WriteBoolean(Value);
        }
    }

    public class PNumber : PObject
    {
        public PNumber(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public override PObject Clone()
        {
            return new PNumber(Value);
        }

        internal override NSObject ToNSObject()
        {
            return new NSNumber(Value);
        }

        internal override void WriteDer(AsnWriter writer)
        {
            writer.WriteInteger(Value);
        }
    }

    public class PReal : PObject
    {
        public PReal(double value)
        {
            Value = value;
        }

        public double Value { get; }

        public override PObject Clone()
        {
            return new PReal(Value);
        }

        internal override NSObject ToNSObject()
        {
            return new NSNumber(Value);
        }
    }

    public class PDate : PObject
    {
        public PDate(DateTime value)
        {
            Value = value;
        }

        public DateTime Value { get; }

        public override PObject Clone()
        {
            return new PDate(Value);
        }

        internal override NSObject ToNSObject()
        {
            return new NSDate(Value);
        }
    }
}
