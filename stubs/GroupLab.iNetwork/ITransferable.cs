// Stand-in for the networking library that the programs import: objects sent as a message field.
using System.Collections.Generic;
using System.IO;

namespace GroupLab.iNetwork
{
    /// <summary>
    /// An object that writes itself into a NetworkStreamInfo and is rebuilt by a constructor
    /// that takes one.
    /// </summary>
    public interface ITransferable
    {
        void GetStreamData(NetworkStreamInfo info);
    }

    /// <summary>
    /// The named string values of an ITransferable.
    /// </summary>
    public class NetworkStreamInfo
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public void AddValue(string name, string value)
        {
            _values[name] = value;
        }

        public string GetString(string name)
        {
            return _values[name];
        }

        internal void Write(BinaryWriter writer)
        {
            writer.Write(_values.Count);
            foreach (KeyValuePair<string, string> value in _values)
            {
                writer.Write(value.Key);
                Message.WriteText(writer, value.Value);
            }
        }

        internal static NetworkStreamInfo Read(BinaryReader reader)
        {
            NetworkStreamInfo info = new NetworkStreamInfo();
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                string name = reader.ReadString();
                info._values[name] = Message.ReadText(reader);
            }
            return info;
        }
    }
}
