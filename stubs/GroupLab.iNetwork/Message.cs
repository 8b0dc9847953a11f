// Stand-in for the networking library that the programs import: a named message of typed fields.
using System;
using System.Collections.Generic;
using System.IO;

namespace GroupLab.iNetwork
{
    /// <summary>
    /// A named message carrying int, double, string and ITransferable fields.
    /// </summary>
    public class Message
    {
        private const byte IntField = 1, DoubleField = 2, StringField = 3, StreamField = 4;

        private readonly Dictionary<string, object> _fields = new Dictionary<string, object>();

        public Message(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public void AddField(string name, int value)
        {
            _fields[name] = value;
        }

        public void AddField(string name, double value)
        {
            _fields[name] = value;
        }

        public void AddField(string name, string value)
        {
            _fields[name] = value;
        }

        /// <summary>
        /// Adds an ITransferable, kept as the NetworkStreamInfo its GetStreamData fills, so that
        /// a relay that does not know its type sends it on intact.
        /// </summary>
        public void AddField(string name, object value)
        {
            NetworkStreamInfo info = new NetworkStreamInfo();
            ((ITransferable)value).GetStreamData(info);
            _fields[name] = info;
        }

        public int GetIntField(string name)
        {
            return (int)_fields[name];
        }

        public double GetDoubleField(string name)
        {
            return (double)_fields[name];
        }

        public string GetStringField(string name)
        {
            return (string)_fields[name];
        }

        /// <summary>
        /// Returns the field, rebuilding an ITransferable through the type's constructor that
        /// takes a NetworkStreamInfo.
        /// </summary>
        public object GetField(string name, Type type)
        {
            object value = _fields[name];
            return value is NetworkStreamInfo ? Activator.CreateInstance(type, value) : value;
        }

        internal void Write(BinaryWriter writer)
        {
            writer.Write(Name);
            writer.Write(_fields.Count);
            foreach (KeyValuePair<string, object> field in _fields)
            {
                writer.Write(field.Key);
                if (field.Value is int)
                {
                    writer.Write(IntField);
                    writer.Write((int)field.Value);
                }
                else if (field.Value is double)
                {
                    writer.Write(DoubleField);
                    writer.Write((double)field.Value);
                }
                else if (field.Value is NetworkStreamInfo)
                {
                    writer.Write(StreamField);
                    ((NetworkStreamInfo)field.Value).Write(writer);
                }
                else
                {
                    writer.Write(StringField);
                    WriteText(writer, (string)field.Value);
                }
            }
        }

        internal static Message Read(BinaryReader reader)
        {
            Message msg = new Message(reader.ReadString());
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                string name = reader.ReadString();
                switch (reader.ReadByte())
                {
                    case IntField:
                        msg._fields[name] = reader.ReadInt32();
                        break;
                    case DoubleField:
                        msg._fields[name] = reader.ReadDouble();
                        break;
                    case StreamField:
                        msg._fields[name] = NetworkStreamInfo.Read(reader);
                        break;
                    default:
                        msg._fields[name] = ReadText(reader);
                        break;
                }
            }
            return msg;
        }

        /// <summary>
        /// Writes a string that may be null, as a user name is before it is entered.
        /// </summary>
        internal static void WriteText(BinaryWriter writer, string text)
        {
            writer.Write(text != null);
            if (text != null)
            {
                writer.Write(text);
            }
        }

        internal static string ReadText(BinaryReader reader)
        {
            return reader.ReadBoolean() ? reader.ReadString() : null;
        }
    }
}
