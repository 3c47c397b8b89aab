/*
 * Extends Atol with two commands that act only when HasFn is set. WriteAdditionalProp packs a
 * name/value pair into a nested tag-length payload and sends it as command 232. ReadProp requests
 * a tag with command 233 and decodes the reply into the requested .NET type. Both build their
 * request in a MemoryStream through a BinaryWriter, pass it to RunCommand, and check the reply
 * with IsCommandBad. A string value can span several reply blocks, so ReadProp asks for each later
 * block by index and joins the text.
 */
using System;
using System.IO;

namespace NordeTo
{
    public partial class Atol : SerialSocketPort
    {
        public void WriteAdditionalProp(bool Print, string NameProp, string Prop)
        {
            // A null value sends nothing, and when HasFn is false the method also returns without
            // sending.
            if (Prop == null)
            {
                return;
            }
            if (HasFn)
            {
                BinaryWriter writer;
                int nameLength, propLength;
                MemoryStream stream = new MemoryStream();
                writer = new BinaryWriter(stream);
                int totalLength;
                int printFlag = Print ? 1 : 0;
                // The name is cut to 64 characters and the value to 256, so both lengths fit the
                // two-byte length fields below.
                nameLength = NameProp.Length > 64 ? 64 : NameProp.Length;
                propLength = Prop.Length > 256 ? 256 : Prop.Length;
                // The outer length counts both inner entries, each with a two-byte tag and a
                // two-byte length, hence the extra 8. For example, a 3-character name and a
                // 10-character value give 3 + 10 + 8 = 21.
                totalLength = nameLength + propLength + 8;
                writer.Write((byte)printFlag);
                writer.Write((byte)1);
                writer.Write((byte)0);
                writer.Write((byte)60);
                writer.Write((byte)4);
                // Lengths are written low byte first. The tag bytes before them follow the same
                // two-byte layout.
                writer.Write((byte)(totalLength & 255));
                writer.Write((byte)(totalLength >> 8));
                writer.Write((byte)61);
                writer.Write((byte)4);
                writer.Write((byte)(nameLength & 255));
                writer.Write((byte)(nameLength >> 8));
                StringToStream(writer, NameProp, nameLength, -1);
                writer.Write((byte)62);
                writer.Write((byte)4);
                writer.Write((byte)(propLength & 255));
                writer.Write((byte)(propLength >> 8));
                StringToStream(writer, Prop, propLength, -1);
                byte[] answer = RunCommand(232, stream, true, 0, 1000);
                IsCommandBad(null, answer, false, false, StringTable.Get(-955237665), false);
                return;
            }
        }

        public object ReadProp(int Teg, Type Type)
        {
            if (HasFn)
            {
                MemoryStream stream = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(stream);
                // The request is the tag, low byte first, followed by block index 0 for the first
                // block.
                writer.Write((byte)(Teg & 255));
                writer.Write((byte)(Teg >> 8));
                writer.Write((byte)0);
                byte[] answer = RunCommand(233, stream, true, 0, 5000);
                if (IsCommandBad(null, answer, false, false, StringTable.Get(-955237730), false))
                {
                    return null;
                }
                // For the non-string types, both lengths are read high byte first from the reply
                // header, and the value bytes start at offset 7.
                int valueLength = (answer[5] << 8) + answer[6];
                int dataLength = (answer[3] << 8) + answer[4];
                if (Type == typeof(string))
                {
                    // For strings, the value length is read low byte first, and all bytes after
                    // the 7-byte header are taken as text.
                    valueLength = answer[5] + (answer[6] << 8);
                    dataLength = answer.Length - 7;
                    string text = StringFromStream(answer, 7, dataLength, false);
                    valueLength -= dataLength;
                    // answer[2] from the first reply gives the block count. Blocks 1 to count-1
                    // are requested with the same tag, and each later reply carries text after a
                    // 3-byte header. If any request fails, the method returns null and drops the
                    // text already read.
                    for (int blockCount = answer[2], block = 1; block < blockCount; block++)
                    {
                        stream = new MemoryStream();
                        BinaryWriter blockWriter = new BinaryWriter(stream);
                        blockWriter.Write((byte)(Teg & 255));
                        blockWriter.Write((byte)(Teg >> 8));
                        blockWriter.Write((byte)block);
                        answer = RunCommand(233, stream, true, 0, 5000);
                        if (IsCommandBad(null, answer, false, false, StringTable.Get(-955237730), false))
                        {
                            return null;
                        }
                        dataLength = answer.Length - 3;
                        text += StringFromStream(answer, 3, dataLength, false);
                    }
                    return text;
                }
                if (Type == typeof(byte))
                {
                    // A zero value length gives the type's zero value, or the epoch for DateTime,
                    // in place of reading the bytes.
                    if (valueLength == 0)
                    {
                        return (byte)0;
                    }
                    return answer[7];
                }
                if (Type == typeof(short))
                {
                    if (valueLength == 0)
                    {
                        return (short)0;
                    }
                    return (short)((answer[7] << 8) + answer[8]);
                }
                if (Type == typeof(int))
                {
                    if (valueLength == 0)
                    {
                        return 0;
                    }
                    // Bytes are combined high byte first. For example, 00 00 01 02 gives 258.
                    return (answer[7] << 24) + (answer[8] << 16) + (answer[9] << 8) + answer[10];
                }
                if (Type == typeof(long))
                {
                    if (valueLength == 0)
                    {
                        return 0L;
                    }
                    long value = 0L;
                    // Takes as many bytes as the reply's data length, high byte first, so a
                    // shorter field still decodes. For example, 01 00 gives 256.
                    for (int index = 0; index < dataLength; index++)
                    {
                        value = (value << 8) + answer[index + 7];
                    }
                    return value;
                }
                if (Type == typeof(DateTime))
                {
                    if (valueLength == 0)
                    {
                        return new DateTime(1970, 1, 1, 0, 0, 0, 0);
                    }
                    // The four bytes are a count of seconds since the start of 1970, added to an
                    // epoch of unspecified DateTimeKind. For example, 86400 gives one day after
                    // the epoch.
                    int seconds = (answer[7] << 24) + (answer[8] << 16) + (answer[9] << 8) + answer[10];
                    DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                    return epoch.AddSeconds((double)seconds);
                }
                if (Type == typeof(byte[]))
                {
                    // The raw value bytes are copied from offset 7, as many as the reply's data
                    // length field gives.
                    byte[] bytes = new byte[dataLength];
                    for (int index = 0; index < dataLength; index++)
                    {
                        bytes[index] = answer[index + 7];
                    }
                    return bytes;
                }
                // Any other requested type yields null, as does a device without HasFn.
                return null;
            }
            return null;
        }
    }
}
